// Stand-in for Cordova's Windows Phone 8 bridge (WPCordovaClassLib): the command base class, its
// results and the JSON helper. The host (examples/PhoneApp) listens to OnCommandResult the way
// Cordova's web view hands results back to the page.
using System;
using Newtonsoft.Json;

namespace WPCordovaClassLib.Cordova
{
    public class PluginResult
    {
        public enum Status { OK, ERROR }

        public PluginResult(Status status) : this(status, "")
        {
        }

        public PluginResult(Status status, string message)
        {
            Result = status;
            Message = message;
        }

        public Status Result { get; }
        public string Message { get; }
        public bool KeepCallback { get; set; }
        public string CallbackId { get; set; }
    }
}

namespace WPCordovaClassLib.Cordova.Commands
{
    public abstract class BaseCommand
    {
        /// <summary>The callback id of the call being run; the bridge sets it before each call.</summary>
        public string CurrentCommandCallbackId { get; set; }

        public event EventHandler<PluginResult> OnCommandResult;

        public void DispatchCommandResult(PluginResult result)
        {
            DispatchCommandResult(result, "");
        }

        /// <summary>An empty callback id answers the current one.</summary>
        public void DispatchCommandResult(PluginResult result, string callbackId)
        {
            result.CallbackId = string.IsNullOrEmpty(callbackId) ? CurrentCommandCallbackId : callbackId;
            OnCommandResult?.Invoke(this, result);
        }
    }
}

namespace WPCordovaClassLib.Cordova.JSON
{
    public static class JsonHelper
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
