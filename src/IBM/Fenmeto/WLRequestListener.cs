using System;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Provides callback methods for onSuccess and onFailure.
    /// </summary>
    public interface WLRequestListener
    {
        /// <summary>
        /// Called when a successful response is received.
        /// </summary>
        /// <param name="response">WLResponse Object</param>
        void onSuccess(WLResponse response);


        /// <summary>
        /// Called if an error response is received.
        /// </summary>
        /// <param name="response">WLFailResponse Object</param>
        void onFailure(WLFailResponse response);
    }
}
