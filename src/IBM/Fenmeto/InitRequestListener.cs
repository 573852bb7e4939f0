/*
 * Handles the reply to the init request that connect sends. On success it starts the shared
 * heartbeat timer on the UI dispatcher, but only when the interval is positive and no timer exists
 * yet. It then clears the client's connect-in-progress flag and passes the response to the
 * caller's listener, if one was given. On failure it clears the flag and forwards the failure the
 * same way.
 */
namespace IBM.Fenmeto
{
  using System.Windows;
  using System.Windows.Threading;

  internal class InitRequestListener : WLRequestListener
  {

    public void onSuccess(WLResponse response)
    {
      Deployment.Current.Dispatcher.BeginInvoke(delegate()
      {
        if (WLClient.HEARTBEAT_INTERVAL > 0)
        {
          // The null check keeps repeated successful connects from stacking extra timers, each of
          // which would send its own heartbeat.
          if (WLClient.heartBeatTimer == null)
          {
            WLClient.heartBeatTimer = new DispatcherTimer();
            WLClient.heartBeatTimer.Interval = System.TimeSpan.FromSeconds(WLClient.HEARTBEAT_INTERVAL);
            WLClient.heartBeatTimer.Tick += new System.EventHandler(WLClient.getInstance().sendHeartBeat);
            WLClient.heartBeatTimer.Start();
          }
        }
      });

      // Cleared before the listener runs, so a connect started from inside onSuccess is sent, and
      // a listener that throws leaves no connect in progress.
      WLClient.getInstance().connectInProgress = false;

      WLResponseListener responseListener = response.getOptions().getResponseListener();
      if(responseListener!=null)
      {
        responseListener.onSuccess(response);
      }
    }

    public void onFailure(WLFailResponse response)
    {
      // Cleared on failure too, so a later connect is not refused as still in progress.
      WLClient.getInstance().connectInProgress = false;

      WLResponseListener responseListener = response.getOptions().getResponseListener();
      if(responseListener!=null)
      {
        responseListener.onFailure(response);
      }
    }
  }
}
