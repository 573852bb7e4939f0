/*
 * Adapts the plugin's callback-id based listener to the WLDirectUpdateListener that the manager
 * calls. It binds one callback id at construction and adds it to every onStart, onFinish and
 * onProgress call it forwards.
 */
using Cordova.Extension.Commands;

namespace IBM.Fenmeto.DirectUpdate
{
    public class WLDirectUpdatePluginDefaultListener : WLDirectUpdateListener
    {
        private WLDirectUpdatePluginListener listener;
        private string callbackid;

        public WLDirectUpdatePluginDefaultListener(string callbackid, WLDirectUpdatePluginListener listener)
        {
            this.callbackid = callbackid;
            this.listener = listener;
        }

        public void onStart(long totalSize)
        {
            listener.onStart(callbackid, totalSize);
        }

        public void onFinish(WLDirectUpdateStatus status)
        {
            listener.onFinish(callbackid, status);
        }

        public void onProgress(WLDirectUpdateStatus status, long totalSize, long completedSize)
        {
            listener.onProgress(callbackid, status, totalSize, completedSize);
        }
    }
}
