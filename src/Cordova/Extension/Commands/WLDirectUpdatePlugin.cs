/*
 * Exposes the direct update download to Cordova JavaScript. start parses the update descriptor and
 * hands it to the WLDirectUpdateManager singleton, along with a
 * WLDirectUpdatePluginDefaultListener that carries the current callback id back to this object.
 * The manager then calls onStart, onProgress and onFinish. Each of these sends a JSON object to
 * that same callback with KeepCallback set, so one JavaScript callback receives the whole sequence
 * of events. The three progress dialog commands drive the single WLDirectUpdateProgressDialog
 * owned by this plugin instance and send no result back.
 */
using WPCordovaClassLib.Cordova;
using WPCordovaClassLib.Cordova.JSON;
using WPCordovaClassLib.Cordova.Commands;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;

namespace Cordova.Extension.Commands
{
    public class WLDirectUpdatePlugin : BaseCommand, IBM.Fenmeto.DirectUpdate.WLDirectUpdatePluginListener
    {
        /// <summary>
        /// Shared by all plugin instances; supplies the message texts, looked up by key, used in
        /// log lines and error results.
        /// </summary>
        private static IBM.Fenmeto.WLMessages messages = IBM.Fenmeto.WLMessages.getInstance();
        /// <summary>
        /// Created together with the plugin object, so the dialog's constructor, which also dims
        /// the application's root visual, runs when this plugin is constructed rather than when
        /// show is first called.
        /// </summary>
        private IBM.Fenmeto.DirectUpdate.WLDirectUpdateProgressDialog progressDialog = new IBM.Fenmeto.DirectUpdate.WLDirectUpdateProgressDialog();

        public WLDirectUpdatePlugin()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void start(string options)
        {
            IBM.Fenmeto.WLUtils.LOG("start (CurrentCommandCallbackId) " + this.CurrentCommandCallbackId);
            // options is a JSON array of strings in the order checksum, packed size, unpacked
            // size, relative URL, e.g. ["123","2048","8192","updates/app.zip"].
            string[] jsonArgs = JsonHelper.Deserialize<string[]>(options);
           
            try
            {
                // Only overflow and format failures of these conversions are caught; either sends
                // an ERROR result to the caller, and the download is not started.
                long checkSum = Convert.ToInt64(jsonArgs[0]);
                long packedSize = Convert.ToInt64(jsonArgs[1]);
                long unpackedSize = Convert.ToInt64(jsonArgs[2]);
                string relativeUrl = jsonArgs[3];
                // The listener keeps the current callback id, so every later event from the
                // manager is routed to this command's callback. The manager itself may also answer
                // immediately with a failure finish, for example when a download is already
                // running or space is short.
                IBM.Fenmeto.DirectUpdate.WLDirectUpdateManager.getInstance().start(relativeUrl, checkSum, packedSize, unpackedSize, new IBM.Fenmeto.DirectUpdate.WLDirectUpdatePluginDefaultListener(this.CurrentCommandCallbackId, this));
            }
            catch (OverflowException e)
            {
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.OUTOFRANGE_EXCEPTION"), e);
                DispatchCommandResult(new PluginResult(PluginResult.Status.ERROR, messages.getMessage("WLDirectUpdate.OUTOFRANGE_EXCEPTION")));
            }
            catch (FormatException e)
            {
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.FORMAT_EXCEPTION"), e);
                DispatchCommandResult(new PluginResult(PluginResult.Status.ERROR, messages.getMessage("WLDirectUpdate.FORMAT_EXCEPTION")));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void stop()
        {
            // Sends no result of its own; a running download reports its end, normally CANCELLED,
            // through the callback given to start.
            IBM.Fenmeto.DirectUpdate.WLDirectUpdateManager.getInstance().stop();
        }

        public void showProgressDialog(string options)
        {
            string[] jsonArgs = JsonHelper.Deserialize<string[]>(options);
            progressDialog.show();
        }

        public void hideProgressDialog(string options)
        {
                progressDialog.hide();
        }

        public void updateProgressDialog(string options)
        {
            string[] jsonArgs = JsonHelper.Deserialize<string[]>(options);
            try
            {
                // Index 1 is bytes received and index 2 the total; update takes them in the
                // opposite order, total first. Conversion failures are only logged and no result
                // is sent.
                long totalReceived = Convert.ToInt64(jsonArgs[1]);
                long total = Convert.ToInt64(jsonArgs[2]);
                progressDialog.update( total, totalReceived );
            }
            catch (OverflowException e)
            {
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.OUTOFRANGE_EXCEPTION"), e);
            }
            catch (FormatException e)
            {
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.FORMAT_EXCEPTION"), e);
            }
        }

        public void onStart(string callbackid, long totalSize)
        {
            IBM.Fenmeto.WLUtils.LOG("onStart");

            // Sends {"operation":"start","totalSize":N} as an OK result; KeepCallback leaves the
            // callback open for the progress and finish events that follow.
            JObject jsonObject = new JObject();
            PluginResult result = null;
            try
            {
                jsonObject.Add("operation", "start");
                jsonObject.Add("totalSize", totalSize);
            }
            catch (JsonReaderException ex)
            {
                System.Diagnostics.Debugger.Log(0, null, messages.getMessage("WLDirectUpdate.JSON_READ_PROB" + ex.StackTrace));
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.JSON_READ_PROB"), ex);
                result = new PluginResult(PluginResult.Status.OK, jsonObject.ToString());
                result.KeepCallback = true;
                DispatchCommandResult(result, callbackid);
            }
            result = new PluginResult(PluginResult.Status.OK, jsonObject.ToString());
            result.KeepCallback = true;
            DispatchCommandResult(result, callbackid);
        }

        public void onFinish(string callbackid, IBM.Fenmeto.DirectUpdate.WLDirectUpdateStatus status)
        {
            IBM.Fenmeto.WLUtils.LOG("onFinish " + status);
            PluginResult result = null;
            JObject jsonObject = new JObject();
            try
            {
                // The status enum is sent by its name, e.g.
                // {"operation":"finish","status":"SUCCESS"}.
                jsonObject.Add("operation", "finish");
                jsonObject.Add("status", "" + status);
            }
            catch (JsonReaderException ex)
            {
                System.Diagnostics.Debugger.Log(0, null, messages.getMessage("WLDirectUpdate.JSON_READ_PROB" + ex.StackTrace));
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.JSON_READ_PROB"), ex);
                result = new PluginResult(PluginResult.Status.ERROR, ex.Message);
                result.KeepCallback = true;
                DispatchCommandResult(result, callbackid);
            }
            result = new PluginResult(PluginResult.Status.OK, jsonObject.ToString());
            result.KeepCallback = true;
            DispatchCommandResult(result, callbackid);
        }

        public void onProgress(string callbackid, IBM.Fenmeto.DirectUpdate.WLDirectUpdateStatus status, long totalSize, long completedSize)
        {
            IBM.Fenmeto.WLUtils.LOG("onProgress " + status);
            JObject jsonObject = new JObject();
            PluginResult result = null;
            try
            {
                // Both sizes are in bytes. totalSize is the packed size, and completedSize is the
                // absolute position including any resumed bytes, so JavaScript can divide them
                // directly. During unzipping both equal the packed size.
                jsonObject.Add("operation", "progress");
                jsonObject.Add("status", "" + status);
                jsonObject.Add("totalSize", totalSize);
                jsonObject.Add("completedSize", completedSize);
                IBM.Fenmeto.WLUtils.LOG("onProgress totalSize " + totalSize);
                IBM.Fenmeto.WLUtils.LOG("onProgress completedSize " + completedSize);
            }
            catch (JsonReaderException ex)
            {
                System.Diagnostics.Debugger.Log(0, null, messages.getMessage("WLDirectUpdate.JSON_READ_PROB" + ex.StackTrace));
                IBM.Fenmeto.WLUtils.LOG(messages.getMessage("WLDirectUpdate.JSON_READ_PROB"), ex);
                result = new PluginResult(PluginResult.Status.OK, jsonObject.ToString());
                result.KeepCallback = true;
                DispatchCommandResult(result, callbackid);
            }
            result = new PluginResult(PluginResult.Status.OK, jsonObject.ToString());
            result.KeepCallback = true;
            DispatchCommandResult(result, callbackid);
        }
    }
}
