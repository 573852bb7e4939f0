/*
 * Logs whether a logActivity request succeeded or failed, prefixing a localized message to the
 * error text or to the response's string form.
 */
namespace IBM.Fenmeto
{
  internal class LogActivityListener : WLRequestListener
  {
    public void onFailure(WLFailResponse failResponse)
    {
      WLUtils.LOG(WLMessages.getInstance().getMessage("WLClient.LOG_ACTIVITY_FAIL") + failResponse.getErrorMsg());
    }

    public void onSuccess(WLResponse response)
    {
      WLUtils.LOG(WLMessages.getInstance().getMessage("WLClient.LOG_ACTIVITY_SUCCESS") + response.ToString());
    }
  }
}
