using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace IBM.Fenmeto
{    
    /// <summary>
    /// One pending request, with its listener, body and the callback id its response returns to.
    /// The callback id defaults to empty.
    /// </summary>
    class WebRequestInfo
    {
        public HttpWebRequest request;
        public HttpPostListener postListener;
        public String body;
        public String callbackid = "";
    }
}
