using System;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// callback method after action is called
    /// </summary>
    public interface WLActionReceiver
    {
        /// <summary>
        /// call back method after action is sent
        /// </summary>
        /// <param name="action">The action element</param>
        /// <param name="data">the json data returned by the action</param>
        void onActionReceived(String action, JObject data);
    }
}
