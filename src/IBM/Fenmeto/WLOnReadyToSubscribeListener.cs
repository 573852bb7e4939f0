namespace IBM.Fenmeto
{
    /// <summary>
    /// Callback method called when the client is ready to subscribe.
    /// </summary>
    public interface WLOnReadyToSubscribeListener
    {
        /// <summary>
        /// Called when the client is ready to subscribe.
        /// </summary>
        void onReadyToSubscribe();
    }
}
