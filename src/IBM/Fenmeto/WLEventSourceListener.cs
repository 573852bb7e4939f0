using System;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Defines an interface to receive events from the event source.
    /// </summary>
    public interface WLEventSourceListener
    {
        /// <summary>
        /// Callback method which is called after an event has been received.
        /// </summary>
        /// <param name="properties">The properties of the event.</param>
        /// <param name="payload">The payload of the event.</param>
        void onReceive(String properties, String payload);
    }
}
