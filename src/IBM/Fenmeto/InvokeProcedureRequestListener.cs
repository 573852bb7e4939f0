/*
 * Turns raw procedure replies into procedure results before they reach the caller's listener. A
 * reply that arrives but whose result reports itself unsuccessful is rewritten as a failure with
 * PROCEDURE_ERROR. A reply that never arrives is wrapped as a procedure failure.
 */
namespace IBM.Fenmeto
{
  internal class InvokeProcedureRequestListener : WLRequestListener
  {
    public void onSuccess(WLResponse response)
    {
      WLProcedureInvocationResult invocationResult = new WLProcedureInvocationResult(response);
      if (invocationResult.isSuccessful())
      {
        invocationResult.getOptions().getResponseListener().onSuccess(invocationResult);
      }
      else
      {
        WLProcedureInvocationFailResponse failResponse = new WLProcedureInvocationFailResponse(response);
        failResponse.setErrorCode(WLErrorCode.PROCEDURE_ERROR);
        failResponse.getOptions().getResponseListener().onFailure(failResponse);
      }
    }

    public void onFailure(WLFailResponse response)
    {
      WLProcedureInvocationFailResponse failResponse = new WLProcedureInvocationFailResponse(response);
      response.getOptions().getResponseListener().onFailure(failResponse);
    }
  }
}
