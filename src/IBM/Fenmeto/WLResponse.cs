using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net;

namespace IBM.Fenmeto
{
    /// <summary>
    /// A response object for Web Resource Requests.
    /// Depending on the WLRequestOptions, the response can be parsed as JSON.
    /// 
    /// The WLResponse class defines properties and methods for abstracting the response from a Web Resource Request.
    /// </summary>
    public class WLResponse
    {
        protected HttpStatusCode status;
        protected WLRequestOptions requestOptions;
        protected string responseText;
        protected JObject responseJSON;
        protected WebHeaderCollection headers;
        internal HttpWebResponse httpWebResponse;

        /// <summary>
        /// Create a copy of the WLResponse object from the given wlResponse.
        /// </summary>
        /// <param name="response">WLResponse response object to be copied.</param>
        public WLResponse(WLResponse response)
        {
            status = response.status;
            requestOptions = response.requestOptions;
            responseText = response.responseText;
            responseJSON = response.responseJSON;
            httpWebResponse = response.httpWebResponse;
            headers = response.headers;
        }

        /// <summary>
        /// Creates a WLResponse object based on the provided parameters. 
        /// </summary>
        /// <param name="status">The HTTP status code of the response.</param>
        /// <param name="responseText">The raw text response received.</param>
        /// <param name="requestOptions">The Fenmeto request options used to generate the response.</param>
        public WLResponse(HttpStatusCode status, string responseText, WLRequestOptions requestOptions)
        {

            this.status = status;
            this.requestOptions = requestOptions;
            this.responseText = responseText;

        }

        /// <summary>
        /// Creates a WLResponse object from the provided parameters, automatically converting the
        /// WebResponse to text based on its native encoding.
        /// </summary>
        /// <param name="webResponse">Response object returned from HTTP request.</param>
        /// <param name="options">Request options set up in the WLResourceRequest object sent.</param>
        public WLResponse(HttpWebResponse webResponse, WLRequestOptions options)
        {
            // Reads the whole body once and closes the stream here, so the text is the only copy
            // of the body afterward and a later read of the same response gets nothing.
            status = webResponse.StatusCode;

            var stream = webResponse.GetResponseStream();
            responseText = new System.IO.StreamReader(stream).ReadToEnd();
            stream.Close();

            headers = webResponse.Headers;

            httpWebResponse = webResponse;
            // Parsed after the text is set, so getResponseJSON reflects this body; it stays null
            // when the body holds no JSON object.
            responseTextToJSON(responseText);
            requestOptions = options;
        }


        /// <summary>
        /// Creates a WLResponse object from the provided parameters, using the static text passed in
        /// as well as the HttpWebResponse. The WebResponse must be readable and will be closed.
        /// </summary>
        /// <param name="webResponse">Response object from HTTP request.</param>
        /// <param name="options">Request Options set up in the WLResourceRequest object sent.</param>
        /// <param name="responseTxt">Text of the response received from http.</param>
        public WLResponse(HttpWebResponse webResponse, WLRequestOptions options, string responseTxt)
        {
            // The given text is used as the body and the response stream is never read here, so a
            // caller that already consumed the stream can still build a response.
            status = webResponse.StatusCode;
            responseText = responseTxt;
            headers = webResponse.Headers;

            httpWebResponse = webResponse;
            responseTextToJSON(responseText);
            requestOptions = options;
        }


        /// <summary>
        /// Creates a WLResponse object based on the provided parameters. 
        /// </summary>
        /// <param name="status">The HTTP status code of the response.</param>
        /// <param name="responseText">The raw text response received.</param>
        /// <param name="requestOptions">The Fenmeto request options used to generate the response.</param>
        /// <param name="headers">The HTTP headers of the response</param>
        public WLResponse(HttpStatusCode status, string responseText, WLRequestOptions requestOptions, WebHeaderCollection headers)
        {
            this.status = status;
            this.requestOptions = requestOptions;
            this.responseText = responseText;
            this.headers = headers;
        }
        /// <summary>
        /// Creates a WLResponse object based on the provided parameters.
        /// </summary>
        /// <param name="status">The HTTP status code of the response.</param>
        /// <param name="responseText">The raw text response received.</param>
        /// <param name="responseJSON">JSON object version of the response text for easier parsing.</param>
        /// <param name="requestOptions">The Fenmeto request options used to generate the response.</param>
        public WLResponse(HttpStatusCode status, string responseText, JObject responseJSON, WLRequestOptions requestOptions)
        {
            this.status = status;
            this.requestOptions = requestOptions;
            this.responseText = responseText;
            this.responseJSON = responseJSON;
        }

        /// <summary>
        /// Returns the HTTP status code of the response. 
        /// </summary>
        /// <returns>HTTP code.</returns>
        public HttpStatusCode getStatus()
        {
            return status;
        }

        /// <summary> 
        /// Returns the string version of the responseJSON from the call.
        /// </summary>
        /// <returns>Raw text of responseJSON.</returns>
        public string getResponseText()
        {
            return responseText;
        }

        /// <summary>
        /// Get the invocation context object uses when initiating the request to this response.
        /// </summary>
        /// <returns>The invocation context object set on the initiating request.</returns>
        public object getInvocationContext()
        {
            return requestOptions.getInvocationContext();
        }

        /// <summary>
        /// Stores a reference to an arbitrary context object along with this instance of a
        /// request.
        /// 
        /// You can later use this invocation context to distinguish between different
        /// server queries whose results are handled by the same callback.
        /// </summary>
        /// <param name="invocationContext">Stores a reference to an arbitrary context object with this request.</param>
        public void setInvocationContext(object invocationContext)
        {
            requestOptions.setInvocationContext(invocationContext);
        }

        /// <summary>
        /// Returns the JSONObject version of the response, if given a JSON response.
        /// </summary>
        /// <returns>A JSON version of the response.</returns>
        public JObject getResponseJSON()
        {
            return responseJSON;
        }

        /// <summary>
        /// Returns the request options object used by this request.
        /// </summary>
        /// <returns>The Fenmeto request options used to generate the response.</returns>
        public WLRequestOptions getOptions()
        {
            return requestOptions;
        }

        /// <summary>
        /// Sets the options of WLRequestOptions object.
        /// </summary>
        /// <param name="wlOptions">The Fenmeto request options used to generate the response.</param>
        private void setOptions(WLRequestOptions wlOptions)
        {
            requestOptions = wlOptions;
        }

        /// <summary>
        /// Returns the value of a response header, as supplied by the server with the response.
        /// </summary>
        /// <param name="headerName">The header to search for from the response.</param>
        /// <returns>The value of the header if it exists.</returns>
        public string getHeaderValue(string headerName)
        {
            // The lookup ignores case, as the header collection does. Headers are null for the
            // status-and-text constructors, so this call needs a response built from an
            // HttpWebResponse or given headers.
            String[] headerKeys = headers.AllKeys;
            bool headerContainsKey = headerKeys.Contains(headerName, StringComparer.OrdinalIgnoreCase);

            if (!headerContainsKey)
            {
                return null;
            }

            return headers[headerName];
        }

        /// <summary>
        /// Checks to see if the responseText is a parseable JSON message, and if so,
        /// the JSON object is then created and populated.
        /// </summary>
        /// <param name="responseText">The raw text response received.</param>
        protected void responseTextToJSON(String responseText)
        {
            int start = responseText.IndexOf('{');
            int end = responseText.LastIndexOf('}') + 1;

            // No '{', or a last '}' before the first '{', leaves responseJSON null rather than
            // letting Substring fail on a negative length.
            if (start == -1 || end <= start)
            {
                this.responseJSON = null;
                return;
            }
            string subString = responseText.Substring(start, end - start);

            WLUtils.LOG(subString);

            // Parse failures are logged and swallowed, so a malformed body gives a null
            // responseJSON instead of an exception from the constructor.
            try
            {
                this.responseJSON = JObject.Parse(subString);
            }
            catch (Exception e)
            {
                WLUtils.LOG("Response from IBM MobileFirst Platform server failed because could not read JSON from response with text " + subString + " . Error is " + e.Message);
                this.responseJSON = null;
            }
        }

        /// <summary>
        ///  Returns a string representation of the WLResponse object.
        /// </summary>
        /// <returns>String representation of the object.</returns>
        public override string ToString()
        {
            // Reads the invocation context through requestOptions, so this throws when the
            // response was built without request options.
            return "WLResponse [invocationContext=" + requestOptions.getInvocationContext() +
                ", responseText=" + responseText + ", responseJSON=" + responseJSON
                + ", status=" + status + "]";
        }
    }
}
