/*
 * Logs the outcome of each heartbeat request sent on the timer tick, with the server's response
 * text on failure.
 */
namespace IBM.Fenmeto
{
  internal class HeartBeatListener : WLRequestListener
  {
    public void onSuccess(WLResponse response)
    {
      WLUtils.LOG("HeartBeat Success");
    }

    public void onFailure(WLFailResponse response)
    {
      WLUtils.LOG("HeartBeat Failure.Reason is " + response.getResponseText());
    }
  }
}
