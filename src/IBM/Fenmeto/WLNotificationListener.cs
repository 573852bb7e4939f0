using System;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Callback method after notification received
    /// </summary>
    public interface WLNotificationListener
    {
        /// <summary>
        /// Called when a notification message is received
        /// </summary>
        /// <param name="properties">The properties of the message</param>
        /// <param name="payload">The payload of the message</param>
        void onMessage(String properties, String payload);
    }
}
