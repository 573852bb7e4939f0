/*
 * Exposes WLActionSender's action bus to JavaScript through Cordova. Each JavaScript receiver id
 * maps to a WLActionReceiverWithCallbackcontext, which holds the callback id of its
 * addActionReceiver call and is registered as a web receiver. Actions sent to JS therefore come
 * back through onActionReceived to that callback. sendActionToNative goes the other way, turning
 * the JSON arguments into a WLAction for native receivers.
 */
using IBM.Fenmeto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using WPCordovaClassLib.Cordova;
using WPCordovaClassLib.Cordova.Commands;
using WPCordovaClassLib.Cordova.JSON;

namespace Cordova.Extension.Commands
{
    public class WLActionSenderPlugin : BaseCommand
    {
        /// <summary>
        /// Maps each receiver id from JavaScript to its registered wrapper, so removal can hand
        /// WLActionSender the same instance it was given.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, WLActionReceiverWithCallbackcontext> actionReceivers;

        public WLActionSenderPlugin()
        {
            actionReceivers = new System.Collections.Generic.Dictionary<string, WLActionReceiverWithCallbackcontext>();
        }

        /**
         * Registers a receiver bound to the current callbackid, so subsequent actions
         * will trigger the associated javascript callback
         */
        public void addActionReceiver(string args)
        {
            string[] arr = JsonHelper.Deserialize<string[]>(args);
            string receiverId = arr[0];
            string tag = arr[1];

            // Remove existing receiver with the same receiverId 
            removeActionReceiverIfExists(receiverId);
            WLUtils.LOG("Adding receiver :: " + receiverId + ", tag :: " + tag);

            WLActionReceiverWithCallbackcontext listner = new WLActionReceiverWithCallbackcontext(this.CurrentCommandCallbackId, this);
            // Registering may at once deliver cached web actions with a matching tag, so the JS
            // callback can fire before the id is stored below. Dictionary.Add throws on a
            // duplicate key, and the removal above keeps each id unique.
            WLActionSender.getInstance().addActionReceiver(listner, true, tag);

            actionReceivers.Add(receiverId, listner);
        }

        public void removeActionReceiver(string args)
        {

            WLUtils.LOG("doRemoveActionReceiver");
            string[] arr = JsonHelper.Deserialize<string[]>(args);

            string receiverId = arr[0];

            removeActionReceiverIfExists(receiverId);
        }

        public void removeActionReceiverIfExists(string receiverId)
        {
            if (actionReceivers.ContainsKey(receiverId))
            {
                WLUtils.LOG("Receiver :: " + receiverId + " found. Removing.");
                WLActionReceiverWithCallbackcontext listner;
                actionReceivers.TryGetValue(receiverId, out listner);
                // WLActionSender removes by receiver instance, so every registration of this
                // wrapper goes, whatever its tag.
                WLActionSender.getInstance().removeActionReceiver(listner, true);
                actionReceivers.Remove(receiverId);
            }
            else
            {
                WLUtils.LOG("Receiver :: " + receiverId + " not found. Nothing to remove.");
            }
        }

        public void sendActionToNative(string args)
        {
            string[] arr = JsonHelper.Deserialize<string[]>(args);

            // arr[0] is the action name, arr[1] the data as JSON text or null, and arr[2] the tag.
            // A null tag reaches only native receivers registered with a null tag, and an action
            // no receiver matches is cached.
            JObject dataObject = arr[1] == null ? null : WLUtils.parseResponseTextToJSON(arr[1]);
            string tag = arr[2];
            
            WLAction wlAction = new WLAction(arr[0], dataObject, tag);

            WLActionSender.getInstance().sendActionToNative(wlAction);
        }

        /**
         * Passes the received action and its data to the javascript callback identified by callbackid.
         * The callback is kept so that further actions can be delivered through the same callbackid.
         */
        public void onActionReceived(string action, JObject data, string callbackid)
        {
            JObject json = new JObject();
            try
            {
                // If building the object throws, the partly filled object is still dispatched
                // below.
                json.Add("action", action);
                json.Add("data", data);
            }
            catch (System.Exception)
            {
                WLUtils.LOG("onActionReceived :: failed to generate JSON response");
            }

            WPCordovaClassLib.Cordova.PluginResult result = new WPCordovaClassLib.Cordova.PluginResult(PluginResult.Status.OK, json.ToString());
            result.KeepCallback = true;
            DispatchCommandResult(result, callbackid);
        }
    }
}
