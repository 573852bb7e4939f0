using System;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace IBM.Fenmeto
{
    /// <summary>
    /// WLActionSenderPluginListner is an interface used by action sender to send result to calling javascript functions
    /// </summary>
    public interface WLActionSenderPluginListner
    {
        /// <summary>
        /// Method is Invoked on onActionReceived event and the data is sent to the calling javascript function after wrapping it into a jsonobject
        /// </summary>
        /// <param name="callbackid">callback id registerd against the javascript method</param>
        /// <param name="action">string that contains action result</param>
        /// <param name="data">data returned from the action</param>
        void onActionReceived(String callbackid, String action, JObject data);
    }
}
