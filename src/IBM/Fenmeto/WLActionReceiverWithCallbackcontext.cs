/*
 * Adapts a WLActionReceiver to a Cordova callback. Each received action is forwarded to the
 * plugin's onActionReceived with the callback id stored at construction, then logged. One instance
 * is made per JavaScript receiver id.
 */
using Cordova.Extension.Commands;
using Newtonsoft.Json.Linq;
using System;
using WPCordovaClassLib.Cordova;

namespace IBM.Fenmeto
{
    public class WLActionReceiverWithCallbackcontext : WLActionReceiver
    {

        private String callbackContext;
        private WLActionSenderPlugin listner;

        public WLActionReceiverWithCallbackcontext(String callbackid, WLActionSenderPlugin wlActionSenderPluginlistener)
        {
            this.callbackContext = callbackid;
            this.listner = wlActionSenderPluginlistener;
        }

        public void onActionReceived(String action, JObject data)
        {
            listner.onActionReceived(action, data, callbackContext);
            WLUtils.LOG("onActionReceived :: action :: " + action + ", data :: " + data);
        }
    }
}
