/*
 * Sends HTTP requests for a caller that passes its options as a JSON string, and reports each
 * outcome through an HttpPostListener along with the caller's callback id. sendRequest loads saved
 * cookies and resolves the URL against the configured root URL. It then builds an HttpWebRequest
 * from the per-request headers, a timeout header, the stored user agent, shared global headers and
 * cookies, and starts it asynchronously. GET requests go straight to responseCallback, while other
 * methods pass through requestCallback, which writes the body and then chains into
 * responseCallback. Global headers live in the shared HeaderRepository dictionary, so adding or
 * removing one affects every later request.
 */
using Microsoft.Phone.Shell;
using Newtonsoft.Json.Linq;
using SharpCompress.Compressors.Deflate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace IBM.Fenmeto
{
    public class WLNativeXHRSender
    {
        /// <summary>
        /// Holds the single shared instance; getInstance creates it lazily on first use, without
        /// locking, and resetInstance replaces it.
        /// </summary>
        static WLNativeXHRSender wlNativeXHRSender = null;

        public static WLNativeXHRSender getInstance()
        {
            if(wlNativeXHRSender == null)
            {
                wlNativeXHRSender = new WLNativeXHRSender();
            }
            return wlNativeXHRSender;
        }

        /// <summary>
        /// Replaces the shared instance even if none existed yet; global headers are kept in
        /// HeaderRepository, not in this object, so they survive a reset.
        /// </summary>
        public static void resetInstance()
        {
            wlNativeXHRSender = new WLNativeXHRSender();
        }

        private WLMessages msg = WLMessages.getInstance();


        private WLNativeXHRSender(){}

        /// <summary>
        /// The header is expected as {headerName, headerValue}; assigning through the indexer
        /// overwrites an existing header of the same name instead of adding a second one.
        /// </summary>
        public void addGlobalHeader(JObject header)
        {
            String headerName = (String)header.GetValue("headerName");
            String headerValue = (String)header.GetValue("headerValue");
            HeaderRepository.getInstance().globalHeaders[headerName] = headerValue;
        }

        /**
        * Based on name, remove a global header from the collection. If no match is found, nothing happens.
        * @param JObject containing header data, object passed to native with format: 
        * {headerName:<String>, headerValue:<String>}
        */
        public void removeGlobalHeader(JObject header)
        {
            String name = (String)header.GetValue("headerName");
            if (HeaderRepository.getInstance().globalHeaders.ContainsKey(name))
            {
                HeaderRepository.getInstance().globalHeaders.Remove(name);
            }
        }

        /**
        * Return a JSON string that contains all of the globalHeaders. Each item in globalHeaders becomes
        * a key/value pair in resulting string.
        */
        public String getGlobalHeaders()
        {
            // Each global header becomes one JSON property, so an empty repository yields "{}".
            JObject result = new JObject();
            foreach (KeyValuePair<String, String> pair in HeaderRepository.getInstance().globalHeaders)
            {
                result.Add(pair.Key, pair.Value);
            }
            return result.ToString();
        }

        /**
        * Iterates through all of the global headers and puts them into the passed in HTTP request
        * @param HttpWebRequest
        */
        public void addGlobalHeadersToRequest(HttpWebRequest request)
        {
            // Indexer assignment replaces any header of the same name already on the request.
            foreach (KeyValuePair<String, String> pair in HeaderRepository.getInstance().globalHeaders)
            {
                request.Headers[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Only options[0] is read, as a JSON object with url, body, headers, timeout, method and
        /// an optional isResourceRequest. The result never comes back from this call; it arrives
        /// later through postListener with the given callbackid, including when setup fails.
        /// </summary>
        public void sendRequest(string[] options, HttpPostListener postListener, string callbackid)
        {
            
            // Cookies are reloaded from isolated storage into the shared container before every
            // request; responseCallback saves them back.
            WLCookieManager.cookieContainer = WLCookieManager.loadCookiesFromIsolatedStorage();
            try
            {
                JObject wlOptions = WLUtils.parseResponseTextToJSON(options[0]);
                String requestURL = (String)wlOptions.GetValue("url");
                String body = (String)wlOptions.GetValue("body");
                JObject headersObject = (JObject)wlOptions.GetValue("headers");
                // The timeout is read as a string and converted, so a missing value gives 0.
                int timeoutMs = Convert.ToInt32((string)wlOptions.GetValue("timeout"));

                string serverUrl = WLConfig.getWLConfig().getRootURL();
                WLUtils.LOG("serverUrl " + serverUrl);

                Regex regx = new Regex("^[A-Za-z]*://.*", RegexOptions.IgnoreCase);

                WLUtils.LOG("[NativeXHRSender] sendRequest - requestURL - " + requestURL);
                WLUtils.LOG("[NativeXHRSender] sendRequest - timeoutMs " + timeoutMs);

                if (requestURL.EndsWith("/../../invoke"))
                {
                   requestURL = WLConfig.getWLConfig().getRootURL() + "/invoke";
                }

                if (requestURL.EndsWith("/../../oauth/token"))
                {
                   requestURL = WLConfig.getWLConfig().getRootURL() + "/oauth/token";
                }
                else if (!regx.IsMatch(requestURL))
                {
                    requestURL = serverUrl + requestURL;
                    WLUtils.LOG("[NativeXHRSender] sendRequest - requestUrl - regMatch " + requestURL);
                }
                
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestURL);
                request.Method = (string)wlOptions.GetValue("method");
                // Redirects are not followed, so a redirect reply is reported to the listener
                // rather than fetched.
                request.AllowAutoRedirect = false;
                WLUtils.LOG("[NativeXHRSender] sendRequest - method - " + request.Method);
                Boolean includeGlobalHeaders = true;
                if (wlOptions.GetValue("isResourceRequest") != null)
                {
                    // Resource requests skip the global headers and send If-Modified-Since set to
                    // the current UTC time in RFC 1123 format ("r").
                    Boolean isResourceRequest = Convert.ToBoolean((string)wlOptions.GetValue("isResourceRequest"));
                    if (isResourceRequest)
                    {
                        includeGlobalHeaders = false;
                        request.Headers[HttpRequestHeader.IfModifiedSince] = System.DateTime.UtcNow.ToString("r");
                    }
                }
                //set headers
                foreach (KeyValuePair<string, JToken> kvp in headersObject)
                {
                    string key = kvp.Key;
                    // The value is cast to string and converted back to a JToken, so a header
                    // value that is an object or array throws here and ends in the catch below.
                    JToken value = (string)kvp.Value;
                    if (key.ToLower().Equals("accept"))
                    {
                        request.Accept = headersObject.GetValue("Accept", StringComparison.OrdinalIgnoreCase).ToString();
                        WLUtils.LOG("[NativeXHRSender] sendRequest - accept - " + request.Accept);
                    }
                    else if (key.ToLower().Equals("content-type"))
                    {
                        request.ContentType = headersObject.GetValue("Content-type", StringComparison.OrdinalIgnoreCase).ToString();
                        WLUtils.LOG("[NativeXHRSender] sendRequest - ContentType - " + request.ContentType);
                    }
                    else if (key.ToLower().Equals("authorization"))
                    {
                        if (!value.ToString().Equals(""))
                        {
                            request.Headers[key] = value.ToString();
                        }
                        WLUtils.LOG("[NativeXHRSender] sendRequest - " + key + " header set");
                    }
                    else
                    {
                        request.Headers[key] = value.ToString();
                        WLUtils.LOG("[NativeXHRSender] sendRequest - " + key + "- " + request.Headers[key]);
                    }
                }

                // The timeout is only passed on as a "timeout" header; nothing here limits how
                // long the request itself waits.
                request.Headers["timeout"] = ""+timeoutMs;

                //set user agent
                if (PhoneApplicationService.Current.State.ContainsKey("userAgent"))
                {
                    Object userAgent = "";
                    PhoneApplicationService.Current.State.TryGetValue("userAgent", out userAgent);
                    // The stored agent gets "/Fenmeto/" and the platform version appended, for
                    // example "Agent/Fenmeto/<version>".
                    userAgent = userAgent + "/Fenmeto/" + WLConfig.getWLConfig().getPlatformVersion();
                    request.UserAgent= (string)userAgent;
                }

                WLUtils.LOG("[NativeXHRSender] sendRequest - UA - " + request.UserAgent);

                WLUtils.LOG("[NativeXHRSender] sendRequest - adding global headers");
                // Global headers are added after the per-request headers, so a global header with
                // the same name replaces the caller's value.
                if(includeGlobalHeaders)
                {
                    addGlobalHeadersToRequest(request);
                }

                // Attaching the shared container lets the request take part in the cookie store
                // that responseCallback persists.
                request.CookieContainer = WLCookieManager.cookieContainer;

                // Cookies are collected for the app URL, not for the request URL, and joined as
                // "a=1;b=2;" with a trailing semicolon. They are sent only to the app server's host.
                Uri appUri = new Uri(WLConfig.getWLConfig().getAppURL());
                CookieCollection cookies = WLCookieManager.cookieContainer.GetCookies(appUri);
                String cookieHeader = "";
                foreach (Cookie cookie in cookies)
                {
                    cookieHeader += cookie.Name + "=" + cookie.Value + ";";
                }
                if (cookieHeader.Length > 0 && request.RequestUri.Host.Equals(appUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers[WLConsts.COOKIE] = cookieHeader;
                    cookieHeader = cookieHeader.Substring(0, cookieHeader.Length - 1);
                }
                WLUtils.LOG("[NativeXHRSender] sendRequest - cookie header - " + cookies.Count + " cookies");

                // GET sends no body, so it skips the request-stream step. Every other method goes
                // through requestCallback first, and the same WebRequestInfo carries the request,
                // listener, callback id and body through both callbacks.
                if(request.Method.ToUpper().Equals("GET"))
                {
                    request.BeginGetResponse(new AsyncCallback(responseCallback), new WebRequestInfo{request = request, postListener = postListener, callbackid = callbackid, body = body});
                }
                else
                {
                    request.BeginGetRequestStream(new AsyncCallback(requestCallback), new WebRequestInfo { request = request, postListener = postListener, callbackid = callbackid, body = body });
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("[NativeXHRSender] sendRequest - message - " + e.Message);
                WLUtils.LOG("[NativeXHRSender] sendRequest - code - " + e.GetHashCode());
                WLUtils.LOG("[NativeXHRSender] sendRequest - exception - " + e.StackTrace);
                // A request that cannot be set up is answered with status 0 and the error message.
                postListener.onResponse(0, e.Message, e.Message, null, callbackid);
            }
        }
        

        /// <summary>
        /// Runs once the request stream is ready. It sets Content-Type to form-url-encoded UTF-8,
        /// replacing any Content-Type taken from the caller's headers, and writes the body, where a
        /// null body becomes zero bytes. It then starts the response. A WebException here is
        /// reported as status 0 with the exception status text and null headers.
        /// </summary>
        private void requestCallback(IAsyncResult asyncResult)
        {
            try
            {
                WLUtils.LOG("[NativeXHRSender] requestCallback");
                WebRequestInfo tempWebRequestInfo = (WebRequestInfo)asyncResult.AsyncState;
                HttpWebRequest request = tempWebRequestInfo.request;
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(tempWebRequestInfo.body ?? "");
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                using (Stream stream = request.EndGetRequestStream(asyncResult))
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                    stream.Close();
                }
                request.BeginGetResponse(new AsyncCallback(responseCallback), tempWebRequestInfo);

            }
            catch (WebException e)
            {
                WLUtils.LOG("[NativeXHRSender] requestCallback - message - " + e.Message);
                WLUtils.LOG("[NativeXHRSender] sendRequest - code - " + e.GetHashCode());
                WLUtils.LOG("[NativeXHRSender] requestCallback exception - " + e.StackTrace);
                WebRequestInfo failedWebRequestInfo = (WebRequestInfo)asyncResult.AsyncState;
                failedWebRequestInfo.postListener.onResponse(0, e.Status.ToString(), e.Status.ToString(), null, failedWebRequestInfo.callbackid);
            }
        }

        private void responseCallback(IAsyncResult asyncResult)
        {
            // The shared cookie container is saved at the start of every response callback, before
            // the outcome is known.
            WLCookieManager.storeCookiesInIsolatedStorage();
            WebRequestInfo tempWebRequestInfo = null;
            HttpWebResponse response = null;
            Stream responseStream;
            String responseText = "";

            try 
            {  
                WLUtils.LOG("[NativeXHRSender] responseCallback");
                tempWebRequestInfo = (WebRequestInfo) asyncResult.AsyncState;
                response = tempWebRequestInfo.request.EndGetResponse(asyncResult) as HttpWebResponse;
                responseStream = response.GetResponseStream();
                WLUtils.LOG("[NativeXHRSender] responseCallback - Content-Encoding - " + response.Headers[WLConsts.WL_CONTENT_ENCODING_HDR]);
                // Only gzip encoding is unzipped, compared in lower case; any other or missing
                // encoding is read as plain text.
                if (response.Headers[WLConsts.WL_CONTENT_ENCODING_HDR]!=null && response.Headers[WLConsts.WL_CONTENT_ENCODING_HDR].ToLower().Equals(WLConsts.WL_GZIP_HDR)) 
                {
                    Stream responseStreamDecode = new GZipStream (responseStream, SharpCompress.Compressors.CompressionMode.Decompress);
                    responseText = new StreamReader (responseStreamDecode).ReadToEnd();//no need to decode it
                }else{
                    responseText = new StreamReader (responseStream).ReadToEnd();//no need to decode it
                }
                
                
                // A reply that raised no WebException is passed on with its numeric status,
                // description, body text and response headers; the streams are closed only after
                // the listener returns.
                int httpStatus = (int)response.StatusCode;
                tempWebRequestInfo.postListener.onResponse(httpStatus, response.StatusDescription, responseText, response.Headers, tempWebRequestInfo.callbackid);
                responseStream.Close();
                response.Close();
            }
            catch (WebException e) 
            {
                // A canceled request, or one that got no response (a connect failure, for example),
                // has no response to read. It is reported as status 0 with the WebException status,
                // such as "RequestCanceled", as both description and text, and with null headers.
                if(! e.Status.ToString().Equals("RequestCanceled") && e.Response != null)
                {
                    // An HTTP error reply still carries a body, which is read without gzip
                    // handling and passed on with ":ErrorCondition" appended; for example, a 404
                    // body "Not found" arrives as "Not found:ErrorCondition".
                    int httpStatus = (int)((HttpWebResponse)e.Response).StatusCode;
                    
                    responseStream = ((HttpWebResponse)e.Response).GetResponseStream();
                    responseText = new StreamReader (responseStream).ReadToEnd();//no need to decode it
                    WLUtils.LOG("[NativeXHRSender] responseCallback - message - " + e.Message);
                    WLUtils.LOG("[NativeXHRSender] responseCallback - status code - " + httpStatus);
                    WLUtils.LOG("[NativeXHRSender] responseCallback - message code - " + e.Message);
                    WLUtils.LOG("[NativeXHRSender] responseCallback - inner code - " + ((HttpWebResponse)e.Response).ResponseUri);
                    WLUtils.LOG("[NativeXHRSender] responseCallback - responseText - " + responseText);
                    tempWebRequestInfo.postListener.onResponse(httpStatus, ((HttpWebResponse)e.Response).StatusDescription, responseText + ":ErrorCondition", ((HttpWebResponse)e.Response).Headers, tempWebRequestInfo.callbackid);
                    responseStream.Close();
			    }else
                {
                    tempWebRequestInfo.postListener.onResponse(0, e.Status.ToString(), e.Status.ToString(), null, tempWebRequestInfo.callbackid);
                }
            }
        }
    }
}
