using System;
using System.Collections.Generic;

using System.Net;

using System.Text;



using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// This is the base class for all challenge handlers.
    /// Custom challenge handlers that inherit from this class typically override the inherited handleChallenge
    /// method so as to handle their specific type of challenge.
    /// </summary>
    public abstract class ChallengeHandler : BaseChallengeHandler<JObject>, WLResponseListener
    {
        /// <summary>
        /// The result of attempting to submit pending HTTP requests.
        /// </summary>
        /// <param name="response">
        /// The response object contains a list of WLResponse objects, one for each pending HTTP request.
        /// </param>
        public abstract bool isCustomResponse(WLResponse response);

        /// <summary>
        /// A challenge submission has succeeded.
        /// </summary>
        /// <param name="response">
        /// The successful submission response object.
        /// </param>
        public abstract void onSuccess(WLResponse response);


        /// <summary>
        /// A challenge submission has failed.
        /// </summary>
        /// <param name="failResponse">
        /// The failed submission response object.
        /// </param>
        public abstract void onFailure(WLFailResponse failResponse);

        /// <summary>
        /// Constructor - creates a custom challenge handler bound to the specific realm supplied as an argument.
        /// </summary>
        /// <param name="realm">
        /// The name of the realm to be bound to this handler.
        /// </param>
        public ChallengeHandler(String realmName) : base(realmName)
        {
        }

        /// <summary>
        /// Internal callback for the framework after submission succeeded. 
        /// No need to send more answers.
        /// </summary>
        protected void submitSuccess(WLResponse response)
        {
            // activeRequest must be set here. Calling this without an active request throws
            // NullReferenceException.
            lock (this)
            {
                activeRequest.removeExpectedAnswer(getRealm());
                activeRequest = null;
                releaseWaitingList();
            }
        }

        /// <summary>
        /// This method is called by supplying a URL, request parameters , timeout, and challenge handler to the authentication client API method login.
        /// </summary>
        /// <param name="requestURL">
        /// The URL of the authentication Web service or Java Servlet
        /// </param>
        /// <param name="requestParameters">
        /// The response message as a string array
        /// </param>
        /// <param name="requestHeaders">
        /// The headers for the request
        /// </param>
        /// <param name="requestTimeoutInMs">
        /// The timeout for the login() method.
        /// </param>
        /// <param name="requestMethod">
        /// The HTTP request method one of: GET/POST
        /// </param>
        protected void submitLoginForm(string requestURL, Dictionary<string, string> requestParameters,
            Dictionary<string, string> requestHeaders, int requestTimeoutInMs, String requestMethod)
        {

            string fullUrl;

            /*
            * See if the URL has a host and a protocol in it. If so, just use it. 
            */
            if (requestURL.IndexOf("http") == 0 && requestURL.IndexOf(":") > 0)
            {
                // A URL that starts with "http" and contains a colon is used as it is. Anything
                // else is appended to the app URL.
                fullUrl = requestURL;
            }
            else
            {
                string wlServerUrl = WLConfig.getWLConfig().getAppURL();
                // One leading slash is dropped when the app URL already ends with one. For
                // example, "/auth" after ".../app/" gives ".../app/auth".
                if (wlServerUrl.EndsWith("/") && requestURL.StartsWith("/"))
                {
                    requestURL = requestURL.Substring(1);
                }
                fullUrl = wlServerUrl + requestURL;
            }

            /*
             * Compose a URL for the authentication service,
             * adding the credentials as URL query parameters.
             */
            try
            {
                // The builder is created only to validate the URL. A malformed URL throws
                // UriFormatException, which is rethrown below as FenmetoException.
                new UriBuilder(fullUrl);

                string encoded = WLUtils.UrlEncode(requestParameters);
                // Parameters always go in the query string, for POST as well as GET.
                fullUrl = fullUrl + "?" + encoded;

                /*
                * Create an HttpWebRequest to handle the authentication.
                */
                HttpWebRequest authRequest = WebRequest.CreateHttp(fullUrl);

                authRequest.CookieContainer = WLCookieManager.cookieContainer;
                // Cookies are read for the app URL, not for fullUrl, so an absolute URL on another
                // host still receives the app's cookies in the Cookie header.
                CookieCollection cookies = WLCookieManager.cookieContainer.GetCookies(new Uri(WLConfig.getWLConfig().getAppURL()));
                String cookiesStr = "";
                foreach (Cookie cookie in cookies)
                {
                    cookiesStr += cookie.Name + "=" + cookie.Value + ";";
                }
                if (cookiesStr.Length > 0)
                {
                    authRequest.Headers[WLConsts.COOKIE] = cookiesStr;
                    cookiesStr = cookiesStr.Substring(0, cookiesStr.Length - 1);
                }
                // The method is compared case-insensitively. Any value other than POST or GET
                // throws FenmetoException, which is not caught below, and a null method throws
                // NullReferenceException.
                if (requestMethod.ToUpper().CompareTo(WLConsts.POST) == 0)
                {
                    authRequest.Method = WLConsts.POST;
                }
                else if (requestMethod.ToUpper().CompareTo(WLConsts.GET) == 0)
                {
                    requestMethod = WLConsts.GET;
                }
                else
                {
                    throw new FenmetoException(WLMessages.getInstance().getMessage("ChallengeHandler.INVALID_REQUEST_METHOD"));
                }
                 //set the header of the version of the WL server.
                authRequest.Headers[WLConsts.WL_X_VERSION_HEADER] = WLConfig.getWLConfig().getApplicationVersion();
                // Caller headers are applied last, so they override the cookie and version headers
                // of the same name.
                if (requestHeaders != null)
                {
                    foreach (KeyValuePair<string, string> pair in requestHeaders)
                    {
                        authRequest.Headers[pair.Key] = pair.Value;
                    }
                }
                /*
                 *  
                 * Call the authentication service asynchronously.
                 */
                CustomHandlerRequestListener wlListener = new CustomHandlerRequestListener();
                // CustomHandlerRequestListener does nothing with either outcome.
                WLRequest authWLRequest = new WLRequest(wlListener, new WLRequestOptions(), WLConfig.getWLConfig());
                authWLRequest.sendCustomRequest(authRequest, requestTimeoutInMs, this);
            }
            catch (UriFormatException e)
            {
                throw new FenmetoException(WLMessages.getInstance().getMessage("ChallengeHandler.INVALID_URI"), e);
            }
        }

        protected void submitAdapterAuthentication(WLProcedureInvocationData invocationData, WLRequestOptions requestOptions)
        {
            if (requestOptions == null)
            {
                requestOptions = new WLRequestOptions();
            }
            // This marks the invocation as a challenge answer so startHandleChallenge does not
            // queue it behind activeRequest. An options object passed in by the caller is modified
            // in place.
            requestOptions.setFromChallenge(true);
            WLClient.getInstance().sendInvoke(invocationData, this, requestOptions);
        }

        ///<summary>
        /// Internal method that builds the HTTP query string given the parameters dictionary.
        ///</summary>
        private String getQueryString(Dictionary<string, string> requestParameters)
        {
            // Joins key=value pairs with '&' without encoding them. An empty dictionary gives an
            // empty string.
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in requestParameters)
            {
                
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                builder.Append(pair.Key).Append("=").Append(pair.Value);
            }
            return builder.ToString();
        }
    }



    /// <summary>
    /// Both callbacks are empty, so a request sent with this listener reports nothing through it.
    /// </summary>
    internal class CustomHandlerRequestListener : WLRequestListener
    {

        public void onSuccess(WLResponse customResponse)
        {
        }

        public void onFailure(WLFailResponse customFailResponse)
        {
        }
    }
}
