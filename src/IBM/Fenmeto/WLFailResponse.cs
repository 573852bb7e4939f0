using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net;

namespace IBM.Fenmeto
{
    /// <summary>
    /// A response object for Web Resource Requests that have failed.
    /// Extends WLResponse, and provided methods for parsing server errors that have
    /// occurred.
    /// </summary>
    public class WLFailResponse : WLResponse
    {
        protected WLErrorCode errorCode;
        protected String errorMsg;
        private JObject jsonResponse;

        /// <summary>
        /// Creates a WLFailResponse object based on the provided parameters and will
        /// parse the message and errorCode from the responseText.
        /// </summary>
        /// <param name="wlResponse">Response object returned from HTTP request.</param>
        public WLFailResponse(WLResponse wlResponse) : base(wlResponse)
        {
            parseErrorFromResponse();
        }

        /// <summary>
        /// Creates a WLFailResponse object based on the provided parameters and will
        /// parse the message and errorCode from the responseText.
        /// </summary>
        /// <param name="webResponse">Response object from HTTP request.</param>
        /// <param name="options">Request options set up in the WLResourceRequest object sent.</param>
        public WLFailResponse(HttpWebResponse webResponse, WLRequestOptions options) : base(webResponse, options)
        {
            // The base constructor already read and closed the response stream and set these
            // fields; repeating them here and reparsing leaves the same values.
            status = webResponse.StatusCode;
            headers = webResponse.Headers;
            httpWebResponse = webResponse;

            // Parsing runs again before parseErrorFromResponse, which reads responseJSON, so the
            // error fields follow the current body.
            responseTextToJSON(responseText);
            requestOptions = options;
            parseErrorFromResponse();
        }

        /// <summary>
        /// Creates a WLFailResponse object based on the provided parameters and will
        /// parse the message and errorCode from the responseText.
        /// </summary>
        /// <param name="response">Response object from HTTP request.</param>
        /// <param name="options">Request options set up in the WLResourceRequest object sent.</param>
        public WLFailResponse(WLResponse response, WLRequestOptions options) : base(response)
        {
            // Requires a response built from an HttpWebResponse; the field is dereferenced here
            // and throws otherwise. Obtaining the stream does not read it, so the body comes from
            // the text already held.
            status = response.getStatus();
            var stream = response.httpWebResponse.GetResponseStream();
            responseText = response.getResponseText();
            headers = response.httpWebResponse.Headers;
            httpWebResponse = response.httpWebResponse;

            responseTextToJSON(responseText);
            requestOptions = options;
            parseErrorFromResponse();
        }

        /// <summary>
        /// Creates a WLFailResponse object based on the provided parameters and will
        /// parse the message and errorCode from the responseText.
        /// </summary>
        /// <param name="webResponse">Response object from HTTP request.</param>
        /// <param name="options">Request options set up in the WLResourceRequest object sent.</param>
        /// <param name="responseTxt">Text of the response received from http.</param>
        public WLFailResponse(HttpWebResponse webResponse, WLRequestOptions options, string responseTxt) : base(webResponse, options, responseTxt)
        {

            // The base constructor has already stored this text and parsed it; the repeats leave
            // it unchanged before the error is parsed.
            status = webResponse.StatusCode;
            responseText = responseTxt;
            headers = webResponse.Headers;
            httpWebResponse = webResponse;

            responseTextToJSON(responseText);
            requestOptions = options;
            parseErrorFromResponse();
        }

        /// <summary>
        /// Creates a customized error response log when the SDK cannot reach the Fenmeto server for an
        /// unexpected reason.
        /// </summary>
        /// <param name="errorCode">Error code for the discovered error.</param>
        /// <param name="errorMsg">Message to log.</param>
        /// <param name="requestOptions">Request Options set up in the WLResourceRequest object sent.</param>
        public WLFailResponse(WLErrorCode errorCode, String errorMsg, WLRequestOptions requestOptions) : base(HttpStatusCode.InternalServerError, "", requestOptions)
        {
            // No body is parsed for this locally built failure, so the given code and message are
            // the only error data; the status is fixed at InternalServerError.
            setErrorCode(errorCode);
            setErrorMsg(errorMsg);
        }

        /// <summary>
        /// Returns the the error code from the server. This is WLErrorCode.Unexpected_Error if the
        /// intended responseText is not valid JSON format.
        /// </summary>
        /// <returns>The error code returned by the server.</returns>
        public WLErrorCode getErrorCode()
        {
            return errorCode;
        }

        /// <summary>
        /// Sets the error code.
        /// </summary>
        /// <param name="errorCode">Error code to set for the fail response.</param>
        public void setErrorCode(WLErrorCode errorCode)
        {
            this.errorCode = errorCode;
        }

        /// <summary>
        /// Returns the the error message from the server. This is generic message from ErrorCode if the
        /// intended responseText is not a valid JSON format or errorMsg is not found from JSON.
        /// </summary>
        /// <returns>The error message returned by the server.</returns>
        public string getErrorMsg()
        {
            // A null message falls back to the code's own description, so callers always get text
            // when the code has one.
            if (errorMsg == null)
            {
                return errorCode.getDescription();
            }
            else
            {
                return errorMsg;
            }
        }

        /// <summary>
        /// Sets the error message.
        /// </summary>
        /// <param name="errorMsg">Error message to set for the fail response.</param>
        public void setErrorMsg(string errorMsg)
        {
            this.errorMsg = errorMsg;
        }

        /// <summary>
        /// Parse the error code and message from the responseText and populate the error code and message
        /// to print to the FailResponse.
        /// </summary>
        private void parseErrorFromResponse()
        {
            // The default holds for an empty body, a body without JSON, or JSON without an error
            // code key.
            this.errorCode = WLErrorCode.UNEXPECTED_ERROR;

            if ((this.getResponseText() != null) && (this.getResponseText().Length > 0))
            {
                try
                {
                    this.jsonResponse = getResponseJSON();

                    // The message is taken only when an error code key is present; a body with a
                    // message but no code keeps the default code and a null message.
                    if ((jsonResponse != null) && (jsonResponse[WLConsts.JSON_KEY_ERROR_CODE] != null))
                    {
                        this.errorCode = WLErrorCode.valueOf(jsonResponse.Value<string>(WLConsts.JSON_KEY_ERROR_CODE));
                        this.errorMsg = jsonResponse.Value<string>(WLConsts.JSON_KEY_ERROR_MSG);
                    }
                }
                catch (Newtonsoft.Json.JsonReaderException ex)
                {
                    this.errorCode = WLErrorCode.UNEXPECTED_ERROR;

                    // Status checks go from highest to lowest because both are lower bounds: 500
                    // and above maps to an unresponsive host, 408 to 499 to a timeout, and
                    // anything lower stays unexpected.
                    if (this.getStatus() >= HttpStatusCode.InternalServerError)
                    {
                        this.errorCode = WLErrorCode.UNRESPONSIVE_HOST;
                    }
                    else if (this.getStatus() >= HttpStatusCode.RequestTimeout)
                    {
                        this.errorCode = WLErrorCode.REQUEST_TIMEOUT;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        /// <returns>String representation of a WLFailResponse object.</returns>
        public override string ToString()
        {
            return base.ToString() + " WLFailResponse [errorMsg=" + errorMsg
                + ", errorCode=" + errorCode.toString() + "]";
        }
    }

}
