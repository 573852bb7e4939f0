/*
 * Serves as the single entry point for server calls. A lazily created instance holds the config,
 * the messages and a realm-keyed map of challenge handlers seeded with four defaults. Static
 * fields hold the heartbeat interval and timer, which InitRequestListener also reads and sets.
 * Each call builds a WLRequest with a listener that routes the reply, and connect also sets
 * connectInProgress under a lock so only one init runs until the flag is cleared. Global headers
 * and cookies live in shared stores that this class edits, and changing the server URL resets
 * headers, the sender, waiting challenges and registration.
 */
namespace IBM.Fenmeto
{
  using System;
  using System.Collections.Generic;
  using System.IO.IsolatedStorage;
  using System.Net;
  using System.Windows;
  using System.Windows.Threading;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class WLClient
  {
    private WLClient()
    {

      // Created before the defaults are registered, since registration writes into it.
      challengeHandlerMap = new Dictionary<string, BaseChallengeHandler<JObject>>();
      this.wlConfig = WLConfig.getWLConfig();
      this.registerDefaultChallengeHandlers();
      connectInProgress = false;
      this.msg = WLMessages.getInstance();
    }

    /// <summary>
    /// Seconds between heartbeats; 420 is seven minutes. A value of zero or less keeps any new
    /// timer from starting, and setHeartBeatInterval stops a running one.
    /// </summary>
    internal static int HEARTBEAT_INTERVAL = 420;
    /// <summary>
    /// Shared with InitRequestListener; whichever of it or setHeartBeatInterval first sees a
    /// positive interval creates the one timer.
    /// </summary>
    internal static DispatcherTimer heartBeatTimer = null;
    private static WLClient wlClient = null;
    private static WLPush wlPush = null;

    private Dictionary<string, BaseChallengeHandler<JObject>> challengeHandlerMap;
    private WLConfig wlConfig;
    private WLMessages msg;
    private string appUserId;

    /// <summary>
    /// The first call builds the client, and with it the config lookup and the default handlers;
    /// later calls return that same object.
    /// </summary>
    public static WLClient getInstance()
    {
      if (wlClient == null)
      {
        wlClient = new WLClient();
      }
      return wlClient;
    }

    /// <summary>
    /// Built once with the appUserId known at that moment; a later connect with another id does not
    /// rebuild it.
    /// </summary>
    public WLPush getPush()
    {
      if (wlPush == null)
      {
        wlPush = new WLPush(appUserId);
      }
      return wlPush;
    }

    protected string getWLServerURL()
    {
      var wlContext = WLConfig.getWLConfig().getContext();
      var wlHost = WLConfig.getWLConfig().getHost();
      // Context is added only when it has more than one character after trimming: host H with
      // context "/app" gives H + "/app", while a context of "/" or "" gives H alone.
      var uriStr = wlContext != null && wlContext.Trim().Length > 1 ? wlHost + wlContext : wlHost;
      return uriStr;
    }

    public void setServerUrl(Uri url)
    {
      var stringUrl = url.ToString();
      if (stringUrl.EndsWith("/"))
      {
        // trim last slash if exists
        stringUrl = stringUrl.Substring(0,stringUrl.Length-1);
      }
      WLUtils.LOG("set IBM MobileFirst Platform server URL :" + stringUrl);
      WLConfig.getWLConfig().setServerUrl(stringUrl);
      // Runs after the new URL is stored, dropping headers, the HTTP sender, queued challenge
      // requests and registration tied to the old server.
      this.resetServerContext();
    }

    private void resetServerContext()
    {
      WLUtils.LOG("reset HTTP client context");
      HeaderRepository.getInstance().globalHeaders.Clear();
      WLNativeXHRSender.resetInstance();
      foreach (KeyValuePair<string, BaseChallengeHandler<JObject>> entry in challengeHandlerMap)
      {
         BaseChallengeHandler<JObject> handler = entry.Value;
         handler.releaseWaitingList();
      }
      WLAuthorizationManager.getInstance().clearRegistration();
    }

    public Uri getServerUrl()
    {
      try
      {
        // A malformed root URL is rethrown as a FenmetoException keyed WLClient.INVALID_URL, with
        // the cause attached.
        return new Uri(WLConfig.getWLConfig().getRootURL());
      }
       catch (UriFormatException e)
      {
        throw new FenmetoException("WLClient.INVALID_URL",e);
      }
    }

    private void registerDefaultChallengeHandlers()
    {
      // The four default realms are registered here, so an app that registers a handler for one of
      // these realms replaces the default.
      this.registerChallengeHandler(new AntiXSRFChallengeHandler(WLConsts.ANTI_XSRF_REALM));
      this.registerChallengeHandler(new RemoteDisableChallengeHandler(WLConsts.REMOTE_DISABLE_REALM));
      this.registerChallengeHandler(new NoProvisioningChallengeHandler(WLConsts.NO_PROVISIONING_REALM));
      this.registerChallengeHandler(new AuthenticityChallengeHandler(WLConsts.AUTHENTICITY_REALM));
    }

    public void registerChallengeHandler(BaseChallengeHandler<JObject> challengeHandler)
    {
      if (challengeHandler == null)
      {
        throw new FenmetoException(msg.getMessage("WLClient.CHALLENGE_HANDLER_NULL_ERROR"));
      }
      var realm = challengeHandler.getRealm();
      if (realm == null)
      {
        throw new FenmetoException(msg.getMessage("WLClient.NO_REALM_REGISTER_ERROR"));
      }
      // Remove followed by Add gives replace semantics: a second handler for a realm overwrites
      // the first instead of throwing, as Dictionary.Add would on a duplicate key.
      if (challengeHandlerMap.ContainsKey(realm))
      {
        this.challengeHandlerMap.Remove(realm);
      }
      this.challengeHandlerMap.Add(realm, challengeHandler);
    }

    /// <summary>
    /// Set by connect under the lock; cleared by InitRequestListener and by the remote-disable
    /// dialogs. While it is true, connect refuses new calls.
    /// </summary>
    internal bool connectInProgress { get; set; }

    public void connect(WLResponseListener responseListener)
    {
      this.connect(responseListener, null);
    }

    /// <summary>
    /// Only one connect may run at a time; a second call while one is pending is logged and
    /// its listener gets a failure.
    /// </summary>
    public void connect(WLResponseListener responseListener, WLRequestOptions requestOptions)
    {
      if (requestOptions != null)
      {
        // Taken before the in-progress check, so even a refused call updates the id.
        this.appUserId = requestOptions.getAppUserId();
      }

      // Locks on the instance so that the check and the set of connectInProgress happen together
      // across threads.
      lock (this)
      {
        if (connectInProgress)
        {
              // The exception is thrown and caught at once; the caller gets it as a failure.
              try
              {
                throw new FenmetoException(this.msg.getMessage("WLCLient.CONNECT_IN_PROGRESS_ERROR"));
              }
              catch (FenmetoException e)
              {
                WLUtils.LOG("Connection is in progress");
                if (responseListener != null)
                {
                  responseListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
                }
              }
        }
        else
        {
          // Set before sending, so any connect that arrives before the init reply is refused.
          connectInProgress = true;
          if (requestOptions == null)
          {
            requestOptions = new WLRequestOptions();
          }
          // Marks the init call as action=test and stores the caller's listener in the options,
          // where InitRequestListener looks it up.
          requestOptions.addParameter(WLConsts.ACTION, WLConsts.TEST);
          requestOptions.setResponseListener(responseListener);
          InitRequestListener initListener = new InitRequestListener();
          WLRequest request = new WLRequest(initListener, requestOptions, this.wlConfig);
          request.makeRequest(WLConsts.INIT_REQUEST_PATH);
        }
      }
    }

    public void logActivity(string activityType)
    {
      if (activityType == null)
      {
        throw new FenmetoException(msg.getMessage("WLClient.ACTIVITY_NULL_ERROR"));
      }
      WLRequestOptions requestOptions = new WLRequestOptions();
      requestOptions.addParameter(WLConsts.ACTIVITY, activityType);
      LogActivityListener logListener = new LogActivityListener();
      WLRequest request = new WLRequest(logListener, requestOptions, this.wlConfig);
      request.makeRequest(WLConsts.LOG_ACTIVITY_REQUEST_PATH);
    }

    public void invokeProcedure(WLProcedureInvocationData invocationData, WLResponseListener responseListener,
        WLRequestOptions requestOptions)
    {
      if (responseListener == null)
      {
        // A listener is required because InvokeProcedureRequestListener calls it without checking
        // for null.
        throw new FenmetoException(msg.getMessage("WLClient.INVOKE_PROCEDURE_RUN_ERROR"));
      }
      if (requestOptions == null)
      {
        requestOptions = new WLRequestOptions();
      }
      requestOptions.setResponseListener(responseListener);
      // Parameters from invocationData's map are added to the caller's options object, which is
      // changed in place.
      requestOptions.addParameters(invocationData.getInvocationDataMap());

      InvokeProcedureRequestListener invokeRequestListener = new InvokeProcedureRequestListener();
      WLRequest request = new WLRequest(invokeRequestListener, requestOptions, this.getConfig());
      request.makeRequest(WLConsts.INVOKE_PROCEDURE_REQUEST_PATH);
    }

   /// <summary>
   /// The default heartbeat interval is kept at 7 min (420) sec
   /// setting this to 0 (zero) will turn off heartbeat.
   /// If apps want to have the heartbeat, they should turn on heartbeat on Initial loading page.
   /// </summary>
   /// <param name="value">HeartBeat Interval seconds (zero to disable)</param>
   public void setHeartBeatInterval(int value)
    {
      // Stored even when no timer exists yet, so InitRequestListener uses the new value after the
      // next connect.
      HEARTBEAT_INTERVAL = value;
      if (heartBeatTimer != null)
      {
        // An existing timer is always stopped first; with an interval of 0 it stays stopped, and
        // otherwise it restarts on the dispatcher with the new period.
        heartBeatTimer.Stop();
        if (HEARTBEAT_INTERVAL > 0)
        {
          Deployment.Current.Dispatcher.BeginInvoke(delegate()
          {
            heartBeatTimer.Interval = TimeSpan.FromSeconds(HEARTBEAT_INTERVAL);
            heartBeatTimer.Start();
          });
        }
      }
      else
      {
        if (HEARTBEAT_INTERVAL > 0)
        {
          // With no earlier timer, one is created here on the calling thread; for example,
          // setHeartBeatInterval(60) before connect starts a 60-second heartbeat at once.
          heartBeatTimer = new DispatcherTimer();
          heartBeatTimer.Interval = TimeSpan.FromSeconds(HEARTBEAT_INTERVAL);
          heartBeatTimer.Tick += new EventHandler(WLClient.getInstance().sendHeartBeat);
          heartBeatTimer.Start();
        }
      }
    }

    internal void sendInvoke(WLProcedureInvocationData invocationData, WLResponseListener responseListener,
        WLRequestOptions requestOptions)
    {
      // Same flow as invokeProcedure, but with no null-listener check, and it uses wlConfig
      // directly.
      if (requestOptions == null)
      {
        requestOptions = new WLRequestOptions();
      }
      requestOptions.setResponseListener(responseListener);
      requestOptions.addParameters(invocationData.getInvocationDataMap());

      InvokeProcedureRequestListener invokeRequestListener = new InvokeProcedureRequestListener();
      WLRequest request = new WLRequest(invokeRequestListener, requestOptions, this.wlConfig);

      request.makeRequest(WLConsts.INVOKE_PROCEDURE_REQUEST_PATH);
    }

    /// <summary>
    /// Has the EventHandler signature so it can serve as the timer's Tick handler; each tick sends
    /// one heartbeat with fresh, empty options.
    /// </summary>
    internal void sendHeartBeat(object sender, EventArgs e)
    {
      WLRequest request = new WLRequest(new HeartBeatListener(), new WLRequestOptions(), WLConfig.getWLConfig());
      request.makeRequest(WLConsts.HEARTBEAT_REQUEST_PATH);
    }

    public void processNotificationSubscriptionState(JToken nssObject)
    {
      // Ignored until getPush has created the push object.
      if (wlPush != null)
      {
        wlPush.processNotificationSubscriptionState(nssObject, appUserId);
      }
    }

    public WLChallengeHandler getWLChallengeHandler(string realm)
    {
      if (realm == null)
      {
        return null;
      }
      if (challengeHandlerMap.ContainsKey(realm))
      {
        // Only handlers that derive from WLChallengeHandler are returned; a realm mapped to
        // another BaseChallengeHandler type gives null, as do an unknown realm and a null realm.
        if(challengeHandlerMap[realm] != null && challengeHandlerMap[realm] is WLChallengeHandler)
        {
          return (WLChallengeHandler)challengeHandlerMap[realm];
        }
        else
        {
          return null;
        }
      }
      else
      {
        return null;
      }
    }

    public WLConfig getConfig()
    {
      return this.wlConfig;
    }

    public ChallengeHandler getChallengeHandler(WLResponse response)
    {
      foreach (var entry in challengeHandlerMap)
      {
        // Returns the first ChallengeHandler subclass that claims the response; Dictionary
        // enumeration order is not defined, so if two handlers claim it there is no fixed winner.
        if (entry.Value.GetType().IsSubclassOf(typeof(ChallengeHandler)))
        {
          ChallengeHandler handler = (ChallengeHandler) entry.Value;
          if (handler.isCustomResponse(response))
          {
            return handler;
          }
        }
      }
      return null;
    }

    public void addGlobalHeader(string headerkey, string headerValue)
    {
      try
      {
        // Setting by key adds the header or replaces its value; an ArgumentNullException from this
        // is rethrown as a FenmetoException keyed WLClient.HEADER_IS_NULL.
        HeaderRepository.getInstance().globalHeaders[headerkey] = headerValue;
      }
       catch (ArgumentNullException e)
      {
        throw new FenmetoException("WLClient.HEADER_IS_NULL",e);
      }
    }

    public CookieCollection getCookies()
    {
      // Cookies are scoped to the app URL from config, the same URI that WLCookieManager uses to
      // load and store them.
      CookieCollection cookieCollection = WLCookieManager.cookieContainer.GetCookies(new Uri(WLConfig.getWLConfig().getAppURL()));
      return cookieCollection;
    }

    public void AddCookie(Cookie c)
    {
      // The cookie's string form is parsed as a Set-Cookie header for the app URL.
      WLCookieManager.cookieContainer.SetCookies(new Uri(WLConfig.getWLConfig().getAppURL()), c.ToString());
    }

    public String getGlobalHeaders()
    {
      // Builds a single JSON object mapping each header key to its value; with no headers the
      // result is "{}".
      JObject result = new JObject();
      foreach (KeyValuePair<string, string> entry in HeaderRepository.getInstance().globalHeaders)
      {
        result.Add(entry.Key, entry.Value);
      }

      return result.ToString();
    }

    public void removeGlobalHeader(string headerKey)
    {
      if (HeaderRepository.getInstance().globalHeaders.ContainsKey(headerKey))
      {
        HeaderRepository.getInstance().globalHeaders.Remove(headerKey);
      }
    }

    public void addGlobalHeadersToRequest(HttpWebRequest request)
    {
      foreach (KeyValuePair<string, string> entry in HeaderRepository.getInstance().globalHeaders)
      {
        // Setting by indexer replaces any header of the same name already on the request.
        request.Headers[entry.Key] = entry.Value;
      }
    }
  }
}
