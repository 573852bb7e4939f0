using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// method called after an http post has been called
    /// </summary>
    public interface HttpPostListener
    {
        /// <summary>
        /// callback method after http post is done
        /// </summary>
        /// <param name="statusCode">http response code</param>
        /// <param name="statusText">text indicating the status</param>
        /// <param name="responseText">body response</param>
        /// <param name="header">header of the response</param>
        /// <param name="callbackid">callback id used.</param>
        void onResponse(int statusCode, String statusText, String responseText, WebHeaderCollection header, String callbackid);
    }
}
