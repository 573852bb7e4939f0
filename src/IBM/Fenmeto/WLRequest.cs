/*
 * Sends a form-encoded POST to the server and turns the reply into success, failure or
 * authentication-challenge callbacks. sendRequest builds the URL, headers, cookies and body, and
 * the chain requestCallback then responseCallback continues on the HttpWebRequest async callbacks.
 * When no client id exists in the "windowsphone8" environment, the request is first redirected to
 * the client registration endpoint, and a wrapper listener replays the original URL after
 * registration. Realms found in 401/403 challenge replies are recorded in wlAnswers; handlers fill
 * them through submitAnswer or removeExpectedAnswer, and once none is pending the saved URL is
 * resent with the answers in the authorization header. sendCustomRequest is a separate path
 * reporting to its own listener.
 */
namespace IBM.Fenmeto
{
	using IBM.Fenmeto;
	using Microsoft.Phone.Info;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Windows;
    using System.Text;
	
	internal class WLRequest
	{
		/// <summary>
		/// Wraps the caller's response listener while the registration request runs, keeping the
		/// original request, its URL and its options so the original call can be replayed
		/// afterwards.
		/// </summary>
		private class WLRequestRegistrationResponselistener : WLResponseListener
		{
			private WLResponseListener lstnr;
			private string origUrl;
			private WLRequest origReq;
			private WLRequestOptions origReqOpts;
			public WLRequestRegistrationResponselistener(WLResponseListener listener, WLRequest origRequest, string originalUrl, WLRequestOptions originalReqOptions)
			{
				lstnr = listener;
				origReq = origRequest;
				origUrl = originalUrl;
				origReqOpts = originalReqOptions;
			}
			/// <summary>
			/// Hands the registration reply to the authorization manager, then replays the original
			/// URL through sendRequest; any exception on the way is reported as
			/// AUTHORIZATION_FAILURE through onFailure.
			/// </summary>
			public void onSuccess(WLResponse response)
			{
				try
				{
					WLAuthorizationManager.getInstance().onRegistrationSuccess(response);
					this.origReqOpts.setResponseListener(lstnr);
					// The original listener is restored before resending so the resent request
					// does not report back to this wrapper; the caller is told only of its result.
					this.origReq.sendRequest(this.origUrl);
				}
				catch (System.Exception e)
				{
					onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
					return;
				}
			}
			public void onFailure(WLFailResponse response)
			{
				// The caller is told once, with the actual response.
				this.lstnr.onFailure(response);
			}
		}
		/// <summary>
		/// Realm to answer map for pending challenges; a null value marks a realm whose handler has
		/// not answered yet, and any null holds back both the resend and the authorization header.
		/// </summary>
		private Dictionary<string, object> wlAnswers = new Dictionary<string, object>();
		
		private HttpWebRequest postRequest;
		
		private WLRequestOptions requestOptions;
		
		private WLConfig config;
		
		private WLRequestListener requestListener;
		
		/// <summary>
		/// Holds the URL last passed to sendRequest, after any registration redirect; resendRequest
		/// sends to it again.
		/// </summary>
		private string requestPath = "";
		
		/// <summary>
		/// Set by makeRequest and overwritten with the URL actually sent; resendRequest only checks
		/// it for null.
		/// </summary>
		private string requestURL;
		
		/// <summary>
		/// Used only by the custom request path; a later sendCustomRequest call replaces it, so one
		/// custom request at a time is tracked per instance.
		/// </summary>
		private WLResponseListener customResponseListener;
		
		private WLMessages msg = WLMessages.getInstance();
		
		internal IEnumerator enumerator
		{
			get;
			set;
		}
		
		internal WLRequest(WLRequestListener wlRequestListener, WLRequestOptions wlRequestOptions, WLConfig wlConfig)
		{
			config = wlConfig;
			requestListener = wlRequestListener;
			requestOptions = wlRequestOptions;
		}
		

		internal void makeRequest(string requestPath)
		{
			makeRequest(requestPath, false);
		}

		/// <summary>
		/// A relative path is appended to the app URL as is, while a full path is joined to the
		/// root URL with a slash, so root R and path p give R/p.
		/// </summary>
		internal void makeRequest(string requestPath, bool isFullPath)
		{
			if (!isFullPath)
			{
				this.requestURL = config.getAppURL() + requestPath;
			}
			else
			{
				this.requestURL = config.getRootURL() + "/" + requestPath;
			}
			sendRequest(this.requestURL);
		}

		/// <summary>
		/// The parameter is a complete URL. Anything that throws before the async send starts is
		/// caught here and reported to requestListener as UNEXPECTED_ERROR; the flow continues in
		/// requestCallback.
		/// </summary>
		private void sendRequest(string requestPath)
		{
			try
			{
		        // The original URL and options are captured before the registration branch
		        // replaces requestPath; orgRequestOptions refers to the same object as
		        // requestOptions.
		        String origRequestPath=requestPath;
				WLRequestOptions orgRequestOptions=requestOptions;
		        
		        String clientId = WLAuthorizationManager.getInstance().getClientId();
						
				
		        // With no client id in the windowsphone8 environment, the request goes to the
		        // registration endpoint with the CSR values as form parameters and the session id
		        // header; a request already aimed at that endpoint is sent as is, so the redirect
		        // never applies to itself.
		        if(clientId==null && WLConfig.getWLConfig().getEnvironment().Equals("windowsphone8") && !requestPath.Contains("authorization/v1/clients/instance"))
		        {
		            requestPath = config.getRootURL()+"/authorization/v1/clients/instance";
		            Dictionary<string, object> csrParams = WLAuthorizationManager.getInstance().getCSRValue();
		            foreach(KeyValuePair<string,Object> param in csrParams)
		            {
		                WLUtils.LOG(".....key "+param.Key +"...........Value "+param.Value.ToString());
		                requestOptions.addParameter(param.Key, param.Value.ToString());
		            }
		            requestOptions.addHeader(WLAuthorizationManager.WL_X_SESSION_ID_HEADER, WLAuthorizationManager.getInstance().getWlSessionId());
		            // The wrapper keeps the previous listener, so the registration reply reaches
		            // the wrapper and it can replay the original URL.
		            requestOptions.setResponseListener(new WLRequest.WLRequestRegistrationResponselistener(requestOptions.getResponseListener(), this, origRequestPath, orgRequestOptions));
		        }
		        
				string path = requestPath;
				this.requestURL = path;
				this.requestPath = requestPath;
				WLUtils.LOG("Sending a request to " + path);

				this.postRequest = (HttpWebRequest)WebRequest.Create(path);
				// Client id headers are added only once registration has produced an id.
				if(clientId!= null)
                {
                    postRequest.Headers["X-WL-ClientId"] = clientId;
                    postRequest.Headers["X-WL-S-ClientId"] = WLAuthorizationManager.getInstance().getSignedClientId();
                }
				postRequest.Method = WLConsts.POST;
				postRequest.ContentType = "application/x-www-form-urlencoded";
				// Order matters: addHeaders sets defaults, addExtraHeaders overwrites same-named
				// ones from the options, and addExpectedAnswers runs last so the authorization
				// header carries the collected challenge answers.
				addHeaders(config, this.postRequest);
				addExtraHeaders(this.postRequest);
				WLClient.getInstance().addGlobalHeadersToRequest(this.postRequest);
                addExpectedAnswers(this.postRequest);				
				
				this.postRequest.CookieContainer = WLCookieManager.cookieContainer;
                System.Net.CookieCollection cookies = WLCookieManager.cookieContainer.GetCookies(new Uri(config.getAppURL()));

                // Cookies for the app URL are also written into the Cookie header as name=value;
                // pairs, so cookies a=1 and b=2 give "a=1;b=2;".
                string cookieParam = "";
                foreach (Cookie cookie in cookies)
                {
                    cookieParam += cookie.Name + "=" + cookie.Value + ";";
                }
                if (cookieParam.Length > 0)
                {
                    this.postRequest.Headers[WLConsts.COOKIE] = cookieParam;
                    cookieParam = cookieParam.Substring(0, cookieParam.Length - 1);
                }
				
				// The body is built now and carried with the request into requestCallback through
				// the async state.
				WebRequestInfo webRequestInfo = new WebRequestInfo { request = this.postRequest, body = getQueryURL(this.requestOptions) };
				
				this.postRequest.BeginGetRequestStream(new AsyncCallback(this.requestCallback), webRequestInfo);
			}
			catch (System.Exception e)
			{
				requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
			}
		}
		

		/// <summary>
		/// Writes the UTF-8 body, then starts the response fetch that ends in responseCallback;
		/// failures here go to requestListener as UNEXPECTED_ERROR.
		/// </summary>
		private void requestCallback(IAsyncResult asyncResult)
		{
			try
			{
				WebRequestInfo reqInfo = (WebRequestInfo)asyncResult.AsyncState;
				HttpWebRequest clReq = reqInfo.request;
				Encoding enc = System.Text.Encoding.UTF8;
				byte[] postBytes = enc.GetBytes(reqInfo.body);
				Stream stream;
				using (stream = clReq.EndGetRequestStream(asyncResult))
				{
					stream.Write(postBytes, 0, postBytes.Length);
				}
				clReq.BeginGetResponse(new AsyncCallback(this.responseCallback), clReq);	// start the async get response for the web request
				stream.Close();
			} 
			catch (System.Exception e)
			{
				requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
			}
		}

		/// <summary>
		/// HttpWebRequest throws WebException from EndGetResponse for error statuses, so 401 and
		/// 403 challenges are handled in the catch, while auth successes and custom challenges on
		/// successful replies are handled in the try.
		/// </summary>
		private void responseCallback(IAsyncResult asyncResult)
		{
			HttpWebRequest req = (HttpWebRequest)asyncResult.AsyncState;	// retrieve the original web request from the async state
			HttpWebResponse response = null;	// response object starts out null
			string responseText;
			bool challengeHandled = false;

			try
			{
				// The response is read inside the using block, which disposes it at the end.
				using (response = (HttpWebResponse)req.EndGetResponse(asyncResult))	// end the retrieval of the response
				{	// response object is not null anymore :)

				Stream stream = response.GetResponseStream();	// extracting stream out of the response object
				responseText = new StreamReader(stream).ReadToEnd();	// reading response body out of the response object
				JObject responseJson = WLUtils.parseResponseTextToJSON(responseText); // parse the response body

				// A response counts as success when it is 2xx or when its JSON carries an auth
				// success entry, whatever its status.
				if ((int)response.StatusCode / 100 == 2 || (responseJson!=null && responseJson[WLConsts.AUTHENTICATION_SUCCESS] != null))
				{
					WLResponse wlResp = new WLResponse(response, this.requestOptions, responseText);
					// Realm handlers hear of auth successes first, so their waiting lists are
					// released before a custom handler may claim the response.
					checkResponseForSuccesses(wlResp);
				    try
				    {
				        // If a custom handler claims the response, the caller's listener is not
				        // called; the handler takes over the request.
				        challengeHandled = handleCustomChallenges(wlResp);
				    }
				    catch (System.Exception e)
				    {
				        requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
				        return;
				    }
					
					if (!challengeHandled)
					{
						//Update of the Push Token has been moved here, so that it wont happen when a resend of 
						//a request happens.
						if (response.StatusCode == HttpStatusCode.OK)
						{
							// Only an exact 200 is checked for subscription state, so 201 or 204
							// skip it; errors here are logged and do not stop onSuccess.
							try
							{
								JObject jObjectResp = wlResp.getResponseJSON();
								WLClient client = WLClient.getInstance();
								if (jObjectResp != null)
								{
									JToken notifSubsState = jObjectResp[WLConsts.NOTIFICATION_SUBSCRIPTION_STATE];
									if (notifSubsState != null)
									{
										client.processNotificationSubscriptionState(notifSubsState);
									}
								}
							}
							catch (System.Exception e)
							{
								WLUtils.LOG("Error updating push token on server ", e);
							}
						}
						requestListener.onSuccess(wlResp);
					}
				}
					
				stream.Close();	// closing the stream resource
				response.Close();	// closing the response resource
				}
			}
			catch (WebException e)
			{
				HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
				// A canceled request is reported as REQUEST_CANCELED; the status is compared by
				// its enum name.
				if (!e.Status.ToString().Equals("RequestCanceled"))
				{ 
					// With no response, as on a connection failure, there is nothing to inspect,
					// so only the exception message is reported.
					if (errorResponse == null)
					{
						requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
						return;
					}
					WLUtils.LOG("Status code is " + errorResponse.StatusCode);
					WLUtils.LOG("Status description is " + errorResponse.StatusDescription);
					WLUtils.LOG("Status SupportsHeaders is " + errorResponse.SupportsHeaders);

					// Only 401 and 403 can carry challenges; any other error status is reported
					// with its response and then closed.
					if (errorResponse.StatusCode.Equals(HttpStatusCode.Unauthorized)
						|| errorResponse.StatusCode.Equals(HttpStatusCode.Forbidden))
					{
						challengeHandled = checkResponseForChallenges(new WLResponse(errorResponse, requestOptions));
					}
					else
					{
						requestListener.onFailure(new WLFailResponse(errorResponse, requestOptions));
						errorResponse.Close();
						return;
					}

					// An unhandled challenge gets this generic failure.
					if (!challengeHandled)
					{
						requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
					}
					errorResponse.Close();
				}
				else
				{
					requestListener.onFailure(new WLFailResponse(WLErrorCode.REQUEST_CANCELED, WLErrorCode.REQUEST_CANCELED.getDescription(), requestOptions));
				}
			}
		}

		/// <summary>
		/// Returns true for any WL-style 401 or 403, even when its JSON could not be processed, and
		/// otherwise defers to custom handlers; the caller sends a generic failure only when this
		/// returns false.
		/// </summary>
		private bool checkResponseForChallenges(WLResponse response)
		{
			bool challengeHandled = false;

			// WL 401: each key under the challenges object is a realm, and each realm is passed
			// with this request to its registered handler, which answers through submitAnswer or
			// removeExpectedAnswer.
			if (isWl401(response))
			{
				//current response (looks like {"challenges":{"wl_antiXSRFRealm":null,..}})
				JObject jobj = response.getResponseJSON();
				List<string> realms = new List<string>();
				try
				{
					//the object associated to "challenges" key
					JObject challenges = jobj.Value<JObject>(WLConsts.CHALLENGES);
					JArray arry = new JArray(challenges.Properties().Select(p => p.Name).ToArray());
					for(int i=0;i<arry.Count;++i)
					{
						//convert place of i in jarry arry. set it as string in realms list, and trim double quotes
						realms.Add(WLUtils.trimDoubleQuotes(arry[i].ToString()));
					}
					// Realms are recorded before any handler starts, so an answer submitted during
					// startHandleChallenge still finds the others pending and cannot set off an
					// early resend.
					setExpectedAnswers(realms);
					
					foreach(string realm in realms)
					{
						JObject challenge = challenges.Value<JObject>(realm);
						WLChallengeHandler handler = WLClient.getInstance().getWLChallengeHandler(realm);

						// A realm without a registered handler is reported to requestListener,
						// while the remaining realms are still dispatched.
						if (handler == null)
						{
							WLUtils.LOG("Application will exit, because unexpected challenge handler arrived while using realm " +
									realm + ". Register the challenge handler using registerChallengeHandler().");
							requestListener.onFailure(new WLFailResponse(response, requestOptions));
						}
						else
						{
							handler.startHandleChallenge(this, challenge);
						}
					}
				}
				catch (JsonReaderException e1)
				{
					WLUtils.LOG("Wrong JSON arrived when processing a challenge in a 401 response. With " + e1.Message, e1);
				}

				challengeHandled = true;
			}
			else if (isWl403(response))
			{
				// WL 403: each key under the auth-failure object is a realm whose handler is told
				// of the failure and has its waiting list cleared; no resend follows from this
				// branch.
				JObject jobj = response.getResponseJSON();
				try
				{
					JObject failures = jobj.Value<JObject>(WLConsts.AUTHENTICATION_FAILURE);
					JArray arry = new JArray(failures.Properties().Select(p => p.Name).ToArray());
					
					for(int i=0;i<arry.Count;++i)
					{
						string realm = WLUtils.trimDoubleQuotes(arry[i].ToString());
						JObject challenge = failures.Value<JObject>(realm);
						WLChallengeHandler handler = WLClient.getInstance().getWLChallengeHandler(realm);

						if (handler != null)
						{
							handler.handleFailure(challenge);
							handler.clearWaitingList();
						}
						else
						{
							requestListener.onFailure(new WLFailResponse(response, requestOptions));
						}
					}
				}
				catch (JsonReaderException e1)
				{
					WLUtils.LOG("Wrong JSON arrived when processing a challenge in a 403 response. with " + e1.Message, e1);
				}
				challengeHandled = true;
			}
			else
			{
				challengeHandled = handleCustomChallenges(response);
			}

		    return challengeHandled;
		}

		/// <summary>
		/// Asks the client for a custom handler matching the response; if one exists it is started
		/// with this request and the response JSON, and true is returned.
		/// </summary>
		private bool handleCustomChallenges(WLResponse response)
		{
			bool challengeHandled = false;
			ChallengeHandler challengeHandler = WLClient.getInstance().getChallengeHandler(response);
			if (challengeHandler != null)
			{
				challengeHandler.startHandleChallenge(this, response.getResponseJSON());
				challengeHandled = true;
			}
			return challengeHandled;
		}

		private bool isWl403(WLResponse response)
		{
			try
			{
				// A 403 counts only when its JSON has an auth-failure entry; a JSON read error is
				// logged and treated as false.
				return response.getStatus() == HttpStatusCode.Forbidden
						&& response.getResponseJSON() != null
						&& response.getResponseJSON()[WLConsts.AUTHENTICATION_FAILURE] != null;
			}
			catch (JsonReaderException e)
			{
				WLUtils.LOG(e.Message, e);
			}
			return false;
		}

		private bool isWl401(WLResponse response)
		{
			// Special case for 403 response, make it to 401 response.
			// 403 is here because there is cache subsystem in WinRT 
			// becuase the user abort process and close the app it will not get to save a cache 
			// and the server will not accept his authentication.
			// For this reason as well WP8 will return a 403 response and not 401, therefore to enable
			// the same flow as android we assume 403 to be a 401 in this scenario
			if(config.getEnvironment().CompareTo("windowsphone8") == 0)
			{
				// A 403 whose JSON lacks an auth-failure entry and whose authenticate header
				// equals the composite-challenge value counts as a challenge; with the entry
				// present it belongs to isWl403, so the two never both match.
				if (response.getStatus() == HttpStatusCode.Forbidden
				    && response.getResponseJSON() != null
				    && response.getResponseJSON()[WLConsts.AUTHENTICATION_FAILURE] == null
				    && response.getHeaderValue(WLConsts.AUTHENTICATE) != null &&
				    response.getHeaderValue(WLConsts.AUTHENTICATE).Equals(WLConsts.COMPOSITE_CHALLENGE))
				{
					return true;
				}
				return false;
			}
			else{
				// Equals is called on the constant, so a missing authenticate header yields false
				// instead of throwing.
				if (response.getStatus() == HttpStatusCode.Unauthorized
				    && WLConsts.COMPOSITE_CHALLENGE.Equals(response.getHeaderValue(WLConsts.AUTHENTICATE)))
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// For each realm under the auth-success object, its registered handler gets handleSuccess
		/// and then releaseWaitingList; realms without a handler are skipped, and a reply without
		/// JSON or without that object changes nothing.
		/// </summary>
		private void checkResponseForSuccesses(WLResponse response)
		{
			JObject jobj = response.getResponseJSON();
			if (jobj == null)
			{
				return;
			}

			try
			{
				//the object associated to "authSuccess" key
				JObject successes = jobj.Value<JObject>(WLConsts.AUTHENTICATION_SUCCESS);
				if (successes == null)
				{
					return;
				}
				JArray arry = new JArray(successes.Properties().Select(p => p.Name).ToArray());
				List<string> realms = new List<string>();
				
				for(int i=0;i<arry.Count;++i)
				{
					realms.Add(WLUtils.trimDoubleQuotes(arry[i].ToString()));
				}
				

				foreach(string realm in realms)
				{
					JObject success = successes.Value<JObject>(realm);
					WLChallengeHandler handler = WLClient.getInstance().getWLChallengeHandler(realm);
					if (handler != null)
					{
						handler.handleSuccess(success);
						handler.releaseWaitingList();
					}
				}
			}
			catch (System.Exception ex)
			{
				requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, ex.Message, requestOptions));
			}
		}

		/// <summary>
		/// Accept-Language is the two-letter language, an underscore and the upper-cased region, so
		/// English in the United States gives en_US.
		/// </summary>
		private void addHeaders(WLConfig config, System.Net.HttpWebRequest postRequest)
		{
			postRequest.Headers[WLConsts.X_REQUESTED_WITH] = WLConsts.XML_HTTP_REQUEST;
			postRequest.Headers[WLConsts.WL_X_VERSION_HEADER] = config.getApplicationVersion();
			// A throw from getDeviceInfoJSONString propagates to the catch in sendRequest.
			postRequest.Headers["device"] = getDeviceInfoJSONString();
			postRequest.Headers[WLConsts.ACCEPT_LANGUAGE_HEADER] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName + "_" + RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpper();
			postRequest.Headers["Accept-Encoding"] = "gzip, deflate";
			postRequest.Headers[WLConsts.USER_AGENT_HEADER] = "WLNativeAPI (compatible; Windows Phone 8.0)/" + config.getPlatformVersion();
			postRequest.Headers[WLConsts.WL_X_PLATFORM_VERSION] = config.getPlatformVersion();
		}

		/// <summary>
		/// Builds a JSON object with model, os and id; line breaks are stripped from the serialized
		/// text so the value fits in one HTTP header line. An UnauthorizedAccessException while
		/// reading device properties is rethrown as FenmetoException with a localized message.
		/// </summary>
		private string getDeviceInfoJSONString()
		{
			try
			{
				JObject deviceJson = new JObject();
                JTokenWriter jtw = new JTokenWriter();
                jtw.WriteValue(DeviceStatus.DeviceManufacturer + " " + DeviceStatus.DeviceName);
				deviceJson.Add("model", jtw.Token);
                jtw.WriteValue(Environment.OSVersion.Version.ToString());
				deviceJson.Add("os", jtw.Token);
				byte[] devIDBytes = (byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId");
                //JSONObject .Put accepts only somewhat primitive types, so convert to a Base64 string (also same as other platforms)
                jtw.WriteValue(System.Convert.ToBase64String(devIDBytes));
                deviceJson.Add("id", devIDBytes);
				//getting string representation of JSON object.
				String deviceJSONString = deviceJson.ToString();
				//removing trailing new lines and carriage returns.
				deviceJSONString = deviceJSONString.Replace("\n", "");
				deviceJSONString = deviceJSONString.Replace("\r", "");
				return deviceJSONString;
			}
			catch (UnauthorizedAccessException e)
			{
				WLUtils.LOG(e.Message);
				throw new FenmetoException(msg.getMessage("WLRequest.WL_CAPABILITY_ERROR"), e);
			}
		}

		/// <summary>
		/// Copies every header from the options onto the request, overwriting same-named defaults;
		/// a null collection adds nothing.
		/// </summary>
		private void addExtraHeaders(System.Net.HttpWebRequest postRequest)
		{
			WebHeaderCollection extraHeaders = requestOptions.getHeaders();
			if (extraHeaders == null)
			{
				return;
			}
			String[] headersKeys = extraHeaders.AllKeys;
			for (int i = 0; i < headersKeys.Length; ++i)
			{
				postRequest.Headers[headersKeys[i]] = extraHeaders[headersKeys[i]];
			}
		}
		
		/// <summary>
		/// Builds the URL-encoded POST body: the options' parameters in dictionary order, then
		/// AJAX_REQUEST set to TRUE, then x set to a random integer from 0 to 999999.
		/// </summary>
		private string getQueryURL(WLRequestOptions requestOptions)
		{
			List<NameValuePair> keyvaluepair = new List<NameValuePair>();
			if (requestOptions.getParameters() !=null && requestOptions.getParameters().Count !=0) 
            {
				foreach(string paramName in requestOptions.getParameters().Keys)
				{
					keyvaluepair.Add(new NameValuePair(paramName, requestOptions.getParameters()[paramName]));
				}
			}
			keyvaluepair.Add(new NameValuePair(WLConsts.AJAX_REQUEST, WLConsts.TRUE));
			
			keyvaluepair.Add(new NameValuePair("x", new System.Random().Next(0, 1000000).ToString()));
			
			String bodyContextString = WLUtils.UrlEncode(keyvaluepair);
			return bodyContextString;
		}
		
		internal WLRequestOptions getOptions()
		{
			return requestOptions;
		}
		
		/// <summary>
		/// Sends again to the saved URL, so headers, cookies, body and pending answers are all
		/// rebuilt by sendRequest.
		/// </summary>
		private void resendRequest()
		{
			if (requestURL != null)
			{
				WLUtils.LOG("Inside resendRequest. Request URL is " + requestURL);
				//Resend request by calling sendRequest. Sending is from saved request path
				sendRequest(this.requestPath);
			}
			else
			{
				WLUtils.LOG("resendRequest failed: requestURL is null.");
			}
		}
		
		//The expected WLChallengeHandler for current request are saved to a map, with the value being null
		private void setExpectedAnswers(List<string> realms)
		{
		    // Each realm starts with a null answer.
		    foreach(string realm in realms)
		    {
				wlAnswers.Add(realm, null);
			}
		}

		/// <summary>
		/// Sets the authorization header only when every pending realm has an answer: the answers
		/// become a compact JSON object keyed by realm, and the map is cleared so they are sent
		/// once. If any answer is null, the header is left out and the map kept.
		/// </summary>
		private void addExpectedAnswers(System.Net.HttpWebRequest postRequest)
		{
			if (this.wlAnswers.Count == 0)
			{
				return;
			}
			JObject credentials = new JObject();
			foreach(KeyValuePair<string, object> pair in wlAnswers)
			{
				string key = pair.Key;
				object value = pair.Value;
				//When want to send a request with X-WL-Authorization header, must send all realms with answers. If 
				//not all the answers exist, do not send this request. (Some realms may not get answers)
				if (value == null)
				{
					return;
				}
				try
				{
					credentials.Add(key, JToken.FromObject(value));
				}
				catch (JsonReaderException e)
				{
					WLUtils.LOG(e.Message, e);
					throw new System.Exception(e.Message);
				}
			}
			String authorizationHeader = credentials.ToString(Newtonsoft.Json.Formatting.None, new JsonConverter[0]);
		
			postRequest.Headers[WLConsts.AUTHORIZATION] = authorizationHeader;
			this.wlAnswers.Clear();
		}
		
		private void resendIfNeeded()
		{
			// Resends when no recorded realm is still null, which includes an empty map; errors
			// from the resend are only logged.
			bool canResend = true;
			
			if(wlAnswers == null) {
				canResend = true;
			} else{			
				Dictionary<string, object>.ValueCollection answers = wlAnswers.Values;
				foreach(object answer in answers){
					if (answer == null)
					{
						canResend = false;
						break;
					}
				}
			}
			try{
				if(canResend){
					resendRequest();
				}
			}
			catch (System.Exception e)
			{
				WLUtils.LOG("error :: "+e.StackTrace);
			}
		}
		
		internal void removeExpectedAnswer(string realm)
		{
			// Dropping the realm stops it from holding back the resend, then the request is sent
			// if nothing else is pending.
			wlAnswers.Remove(realm);		
			resendIfNeeded();
		}
		
		//The WLChallengeHandler knows its realm. It is used to search its corresponding request
		internal void submitAnswer(string realm, object answer)
		{
			// Example: pending {A: null, B: null}; submitAnswer(A, x) leaves B null and nothing is
			// sent; submitAnswer(B, y) then resends with both answers. A new realm given a null
			// answer is stored through the indexer and holds back the resend.
			if (!(wlAnswers.ContainsKey(realm))&& answer!=null)
			{
				wlAnswers.Add(realm, answer);
			}
			else{
				wlAnswers[realm] = answer;
			}
			resendIfNeeded();
		}
		
		internal void sendCustomRequest(HttpWebRequest customRequest, int timeoutInMs, WLResponseListener listener)
		{
			// The listener is kept in a field, then the chain customRequestCallback then
			// customResponseCallback runs.
			this.customResponseListener = listener;
			customRequest.BeginGetRequestStream(new AsyncCallback(customRequestCallback), customRequest);
		}

		private void customRequestCallback(IAsyncResult result)
		{
			// Opens and closes the request stream without writing a body, then starts the response
			// fetch.
			HttpWebRequest theRequest = (HttpWebRequest)result.AsyncState;
			Stream stream;
			using (stream = theRequest.EndGetRequestStream(result))
			{
			}
			theRequest.BeginGetResponse(new AsyncCallback(customResponseCallback), theRequest);
			stream.Close();
		}

		private void customResponseCallback(IAsyncResult asyncResult)
		{
			// Any reply that does not throw goes to onSuccess with its text, whatever its status;
			// a WebException goes to onFailure with its response, or as UNEXPECTED_ERROR when
			// there is none. No challenge handling applies on this path.
			HttpWebRequest req = (HttpWebRequest)asyncResult.AsyncState;
			HttpWebResponse resp = null;
			try {
				using (resp = (HttpWebResponse)req.EndGetResponse(asyncResult))
				{

				string responseText;
				Stream responseStream = resp.GetResponseStream();
				responseText = new StreamReader(responseStream).ReadToEnd();

				customResponseListener.onSuccess(new WLResponse(resp, this.requestOptions, responseText));
				
				responseStream.Close();
				resp.Close();
				}
			} catch (WebException e)
			{
				HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
				if (errorResponse == null)
				{
					customResponseListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
					return;
				}
				customResponseListener.onFailure(new WLFailResponse(errorResponse, this.requestOptions));
				errorResponse.Close();
			}
		}
	}	
}
