/*
 * Keeps push-notification state for the client: aliases registered to adapter event sources, the
 * aliases and tags the server reports as subscribed, and whether the server knows the device's
 * channel URI. processNotificationSubscriptionState reloads the subscribed lists from server state
 * and calls updateTokenIfNeeded. That method finds or opens the HttpNotificationChannel and sends
 * an updateToken request to "notifications" when the URI or user id differs. tokenUpdatedOnServer,
 * set by UpdateTokenListener or when nothing differs, gates registering and subscribing. Subscribe
 * and unsubscribe requests also go to "notifications", and their nested listeners change the local
 * lists only on success, through WLClient.getInstance().getPush(). Incoming notifications are
 * routed by their alias field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Phone.Notification;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    public class WLPush
    {
        /// <summary>
        /// Holds the response listener from the latest subscribe call. Token-update requests also
        /// attach it, so it is null until a subscribe has run.
        /// </summary>
        private WLResponseListener respListener;
        /// <summary>
        /// The last alias passed to registerEventSourceCallback.
        /// </summary>
        private string alias;
        /// <summary>
        /// These server-side values are copied from the subscription state in updateTokenIfNeeded
        /// and compared there and in the URI-updated handler. The token and app user id are cleared
        /// at the end of each check.
        /// </summary>
        private string serverToken;
        private string serverAppUserId;
        private string serverLoginUserId;
        /// <summary>
        /// An empty string here is treated as unset by getAppUserId.
        /// </summary>
        private string appUserId;
        /// <summary>
        /// Maps each alias to its adapter, event source and listener. It stays null until the first
        /// registration, so every reader checks for null.
        /// </summary>
        private Dictionary<string, RegisteredEventSource> registeredEventSources = null;
        /// <summary>
        /// Set to true once the server holds the current channel URI and to false on a failed
        /// update. Registering and subscribing to event sources, and subscribing to tags, return
        /// early while it is false.
        /// </summary>
        internal bool tokenUpdatedOnServer { get; set; }
        /// <summary>
        /// Told when the server holds the current URI, either after a successful updateToken
        /// request or when no update was needed.
        /// </summary>
        public WLOnReadyToSubscribeListener onReadyToSubscribeListener { get; set; }
        /// <summary>
        /// Receives notifications whose alias is missing or not registered.
        /// </summary>
        public WLNotificationListener notificationListener { get; set; }
        private WLMessages msg = WLMessages.getInstance();

        /// <summary>
        /// Aliases and tags the server reports as subscribed, plus those changed by successful
        /// subscribe or unsubscribe calls in this session.
        /// </summary>
        private List<string> subscribedEventSources = new List<string>();
        private List<string> subscribedTags = new List<string>();

        internal WLPush(string appUserId)
        {
            tokenUpdatedOnServer = false;
            // tokenUpdatedOnServer starts false, so nothing can register or subscribe until a
            // token check has completed.
            this.appUserId = appUserId;
        }

        /// <summary>
        /// Answers from the local list only, without a server call.
        /// </summary>
        public bool isSubscribed(String alias) 
        {
            return subscribedEventSources != null && subscribedEventSources.Contains(alias);
        }

        public bool isTagSubscribed(String tagName) 
        {
            return subscribedTags != null && subscribedTags.Contains(tagName);
        }

        /// <summary>
        /// Throws for a null, empty or whitespace alias, adapter or event source. A second
        /// registration of the same alias is ignored, so the first listener stays. A registration
        /// made before tokenUpdatedOnServer is true is dropped with only a log entry, so callers
        /// must wait for onReadyToSubscribe.
        /// </summary>
        public void registerEventSourceCallback(string alias, string adapter, string eventSource, WLEventSourceListener eventSourceListener)
        {
            if (String.IsNullOrWhiteSpace(alias))
            {
                throw new FenmetoException(msg.getMessage("WLPush.EVENTSOURCE_ALIAS_NULL"));
            }
            if (String.IsNullOrWhiteSpace(adapter))
            {
                throw new FenmetoException(msg.getMessage("WLPush.EVENTSOURCE_ADAPTER_NULL"));
            }
            if (String.IsNullOrWhiteSpace(eventSource))
            {
                throw new FenmetoException(msg.getMessage("WLPush.EVENTSOURCE_NULL"));
            }

            // Create a map for the first time
            if (registeredEventSources == null)
            {
                registeredEventSources = new Dictionary<string, RegisteredEventSource>();
            }

            // If already exists ignore
            if (registeredEventSources.ContainsKey(alias))
            {
                return;
            }

            // Verify that current state allows subscription, even though we still don't perform it.
            if (!isReadyToSubscribe(alias, true))
            {
                return;
            }

            RegisteredEventSource eventSourceObj = new RegisteredEventSource();
            eventSourceObj.adapter = adapter;
            eventSourceObj.eventSource = eventSource;
            eventSourceObj.eventSourceListener = eventSourceListener;
            this.alias = alias;
            registeredEventSources.Add(alias, eventSourceObj);
        } 

        internal void clearSubscribedEventSources()
        {
            subscribedEventSources.Clear();
        }

        internal void clearSubscribedTags()
        {
            subscribedTags.Clear();
        }

        internal void removeOldSubscribedAliases(string alias) 
        {
          // The indexer throws KeyNotFoundException if alias is not registered. For example, if
          // aliases "a" and "b" both map to adapter X and source S, calling this with "a" drops
          // "b" from the subscribed list and leaves "a" untouched.
          RegisteredEventSource eventSource = registeredEventSources[alias];
          string eventSrc = eventSource.eventSource;
          string adapter = eventSource.adapter;
          RegisteredEventSource regEventSrc;
          foreach (KeyValuePair<string, RegisteredEventSource> aliasEntry in registeredEventSources) {
              regEventSrc = aliasEntry.Value;
              if (regEventSrc.eventSource.Equals(eventSrc) && regEventSrc.adapter.Equals(adapter) && !aliasEntry.Key.Equals(alias))
              {
                subscribedEventSources.Remove(aliasEntry.Key);
              }
          }
        }

        /// <summary>
        /// Removing the other aliases first keeps one entry per adapter and event source. An alias
        /// already listed is not added twice.
        /// </summary>
        internal void addSubscribedEventSource(string alias)
        {
            removeOldSubscribedAliases(alias);
            if (!subscribedEventSources.Contains(alias))
            {
                subscribedEventSources.Add(alias);
            }
        }

        /// <summary>
        /// There is no duplicate check, so a tag added twice is listed twice, and
        /// removeSubscribedTag drops only one copy.
        /// </summary>
        internal void addSubscribedTag(string tagName)
        {
            subscribedTags.Add(tagName);
        }

        /// <summary>
        /// Removes the other aliases that share this alias's adapter and event source, as well as
        /// the alias itself. An unregistered alias makes removeOldSubscribedAliases throw.
        /// </summary>
        internal void removeSubscribedEventSource(string alias)
        {
            removeOldSubscribedAliases(alias);
            subscribedEventSources.Remove(alias);
        }

        internal void removeSubscribedTag(string tagName)
        {
            subscribedTags.Remove(tagName);
        }

        internal void updateSubscribedEventSources(JArray eventSources) 
        {
          // A null or empty array leaves the list unchanged. processNotificationSubscriptionState
          // clears the list before calling this.
          if (eventSources == null || eventSources.Count <= 0)
              return;

          foreach (JToken eventSource in eventSources) 
          {
              string alias = (string)eventSource[WLConsts.ALIAS_FIELD]; // try to get alias since it only exists on server side
              // Entries lacking the alias field are skipped. No duplicate check is made here,
              // because the list was cleared just before.
              if (alias != null) 
              {
                  subscribedEventSources.Add(alias);
              }
          }
        }

        internal void updateSubscribedTags(JArray tags) 
        {
            if (tags == null || tags.Count <= 0)
                return;

            foreach (JToken tag in tags)
            {
                // Each token is cast to a string and appended without a duplicate check.
                subscribedTags.Add((string)tag);
            }
        }

        /// <summary>
        /// Both registering and subscribing need the token on the server, and subscribe and
        /// unsubscribe also need the alias to be registered. It returns false with a log entry
        /// instead of throwing.
        /// </summary>
        private Boolean isReadyToSubscribe(string alias, Boolean isRegistering)
        {
            if (!tokenUpdatedOnServer)
            {
                // This will handle the case where updateTokenIfNeeded didn't call the server yet
                WLUtils.LOG("Can't subscribe, notification token is not updated on the server");
                return false;
            }

            if (!isRegistering)
            {
                if (registeredEventSources == null || !registeredEventSources.ContainsKey(alias)) 
                {
                    WLUtils.LOG("No registered push event source for alias '" + alias + "'.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null or empty alias throws. If the token is not yet on the server, or the alias is
        /// unregistered, it only logs and returns, because isReadyToSubscribe runs before the
        /// lookup. EventSourceSubscribeListener records the alias locally only on success.
        /// </summary>
        public void subscribe(string alias, WLPushOptions pushOptions, WLResponseListener respListener) 
        {
            string errMsg;
            if (string.IsNullOrEmpty(alias))
            {
                errMsg = msg.getMessage("WLPush.SUBSCRIBE_ALIAS_NULL", new String[] { alias });
                throw new FenmetoException(errMsg);
            }

            if (!isReadyToSubscribe(alias, false))
            {
                return;
            }

            RegisteredEventSource eventSourceObj = null;
            if (registeredEventSources != null)
            {
                if (registeredEventSources.ContainsKey(alias))
                {
                	eventSourceObj = registeredEventSources[alias];
                }
                else
                {
                    throw new FenmetoException(msg.getMessage("WLPush.SUBSCRIBE_EVENTSOURCE_NULL", new String[] { alias }));
                }
            }   
            else
            {
                throw new FenmetoException(msg.getMessage("WLPush.SUBSCRIBE_EVENTSOURCE_NULL", new String[] { alias }));
            }

            WLRequestOptions options = new WLRequestOptions();
            options.addParameter("alias", alias);
            options.addParameter("adapter", eventSourceObj.adapter);
            options.addParameter("eventSource", eventSourceObj.eventSource);
            // appUserId is sent only when it is non-empty.
            if (getAppUserId() != null)
                options.addParameter("appUserId", getAppUserId());

            internalSubscribe(options, pushOptions, new EventSourceSubscribeListener(alias), respListener);
        }

        public void subscribeTag(string tagName, WLPushOptions pushOptions, WLResponseListener respListener) 
        {
            string errMsg;
            if (String.IsNullOrEmpty(tagName))
            {
                errMsg = msg.getMessage("WLPush.SUBSCRIBE_TAG_NULL", new String[] { tagName });
                throw new FenmetoException(errMsg);
            }

            // Tags need no registration, only the token on the server.
            if (!tokenUpdatedOnServer)
            {
                WLUtils.LOG("Can't subscribe, notification token is not updated on the server");
                return;
            }

            WLRequestOptions options = new WLRequestOptions();
            options.addParameter("tag", tagName);

            internalSubscribe(options, pushOptions, new TagSubscribeListener(tagName), respListener);
        }

        /// <summary>
        /// A null pushOptions means no subscription parameters, which are sent as "{}". The JSON
        /// text built from the parameters goes into the "subscribe" parameter. respListener is
        /// stored both on this object and in the request options, where SubscribeRequestListener
        /// reads it back.
        /// </summary>
        private void internalSubscribe(WLRequestOptions reqOptions, WLPushOptions pushOptions, WLRequestListener listener, WLResponseListener respListener) 
        {
            if (pushOptions == null) 
            {
                pushOptions = new WLPushOptions();
            }

            Dictionary<string, string> subParameters = pushOptions.subscriptionParameters;
            StringBuilder sb = new StringBuilder("{");
            foreach (string key in subParameters.Keys)
            {
                // Keys and values are written as JSON strings. For example, {a:"1", b:"2"} becomes
                // {"a":"1","b":"2"} after the trailing comma is removed.
                sb.Append(JsonConvert.ToString(key)).Append(":").Append(JsonConvert.ToString(subParameters[key])).Append(",");
            }
            // The trailing comma is dropped only when at least one pair was written. Otherwise the
            // opening brace itself would be removed.
            if (subParameters.Count > 0) {
                sb.Remove(sb.Length - 1, 1);
            }
            sb.Append("}");

            // We are taking this out to a class level object to access it inside RequestListener.
            // This is mainly done to call onSuccess and onFailure. 
            this.respListener = respListener;
            reqOptions.addParameter("subscribe", sb.ToString());
            reqOptions.setResponseListener(respListener);

            WLRequest request = new WLRequest(listener, reqOptions, WLConfig.getWLConfig());
            request.makeRequest("notifications");
        }

        /// <summary>
        /// Unlike subscribe, the lookup comes before the readiness check, so an unregistered alias
        /// throws here. A registered alias whose token is not yet on the server only logs and
        /// returns.
        /// </summary>
        public void unsubscribe(string alias, WLResponseListener respListener) 
        {
            string errMsg;
            if (string.IsNullOrEmpty(alias))
            {
                errMsg = msg.getMessage("WLPush.SUBSCRIBE_ALIAS_NULL", new String[] { alias });
                throw new FenmetoException(errMsg);
            }

            RegisteredEventSource eventSourceObj = null;
            if (registeredEventSources != null)
            {
                if (registeredEventSources.ContainsKey(alias))
                {
                	eventSourceObj = registeredEventSources[alias];
                }
                else
                {
                    throw new FenmetoException(msg.getMessage("WLPush.SUBSCRIBE_EVENTSOURCE_NULL", new String[] { alias }));
                }
            }   
            else
            {
                throw new FenmetoException(msg.getMessage("WLPush.SUBSCRIBE_EVENTSOURCE_NULL", new String[] { alias }));
            }

            if (!isReadyToSubscribe(alias, false))
            {
                return;
            }

            WLRequestOptions options = new WLRequestOptions();
            options.addParameter("alias", alias);
            options.addParameter("adapter", eventSourceObj.adapter);
            options.addParameter("eventSource", eventSourceObj.eventSource);
            if (getAppUserId() != null)
                options.addParameter("appUserId", getAppUserId());

            internalUnsubscribe(options, new EventSourceUnSubscribeListener(alias), respListener);
        }

        /// <summary>
        /// Tag unsubscribe has no readiness check and sends the request whatever
        /// tokenUpdatedOnServer holds.
        /// </summary>
        public void unsubscribeTag(string tagName, WLResponseListener respListener) 
        {
            string errMsg;
            if (String.IsNullOrEmpty(tagName))
            {
                errMsg = msg.getMessage("WLPush.SUBSCRIBE_TAG_NULL", new String[] { tagName });
                throw new FenmetoException(errMsg);
            }
            WLRequestOptions options = new WLRequestOptions();
            options.addParameter("tag", tagName);

            internalUnsubscribe(options, new TagUnSubscribeListener(tagName), respListener);
        }

        private void internalUnsubscribe(WLRequestOptions reqOptions, WLRequestListener listener, WLResponseListener respListener) 
        {
            // Every unsubscribe request carries the empty JSON object "{}".
            reqOptions.addParameter("unsubscribe", "{}");
            reqOptions.setResponseListener(respListener);

            WLRequest request = new WLRequest(listener, reqOptions, WLConfig.getWLConfig());
            request.makeRequest("notifications");
        }

        /// <summary>
        /// Reads the server token, app user id and login user id, then finds the named channel or
        /// creates, opens and binds a new one. It then decides whether the server needs the current
        /// URI. If the channel has no URI yet, nothing is sent here, and the ChannelUriUpdated
        /// handler makes the same decision once a URI arrives.
        /// </summary>
        internal void updateTokenIfNeeded(JToken nssObject) 
        {
            serverToken = (string)nssObject[WLConsts.TOKEN_FIELD];
            serverAppUserId = (string)nssObject[WLConsts.SERVER_APPUSERID_FIELD];
            serverLoginUserId = (string)nssObject[WLConsts.SERVER_LOGINUSERID_FIELD];

            HttpNotificationChannel pushChannel;
            string pushServiceName = null;
            bool notifyServer = false;

            string channelName = WLConsts.PUSH_CHANNEL_NAME;

            // Try to find the push channel.
            pushChannel = HttpNotificationChannel.Find(channelName);

            // If the channel was not found, then create a new connection to the push service.
            if (pushChannel == null)
            {
                // An empty MPNS service name in the config opens the channel by name alone.
                // Otherwise the service name is passed as well.
                pushServiceName = WLConfig.getWLConfig().getMPNSServiceName();
                if (string.IsNullOrEmpty(pushServiceName))
                {
                    pushChannel = new HttpNotificationChannel(channelName);
                }
                else
                {
                    pushChannel = new HttpNotificationChannel(channelName, pushServiceName);
                }

                // Register for all the events before attempting to open the channel.
                pushChannel.ChannelUriUpdated += new EventHandler<NotificationChannelUriEventArgs>(PushChannel_ChannelUriUpdated);
                pushChannel.ErrorOccurred += new EventHandler<NotificationChannelErrorEventArgs>(PushChannel_ErrorOccurred);
                pushChannel.ShellToastNotificationReceived += new EventHandler<NotificationEventArgs>(PushChannel_ShellToastNotificationReceived);
                pushChannel.HttpNotificationReceived += new EventHandler<HttpNotificationEventArgs>(PushChannel_HttpNotificationReceived);

                // Open the channel.
                pushChannel.Open();

                // Binding lets the channel deliver toast and tile notifications to the shell.
                pushChannel.BindToShellToast();
                pushChannel.BindToShellTile();
            }
            else
            {
                // Register for all the events, even though connection is open. 
                // Cannot check if it is already registered or not.
                // +=handler would result in calling handler for each += even if it was done with
                // exactly the same handler since last event removal
                // Each handler is removed before it is added, so repeated calls leave it added once.
                pushChannel.ChannelUriUpdated -= new EventHandler<NotificationChannelUriEventArgs>(PushChannel_ChannelUriUpdated);
                pushChannel.ChannelUriUpdated += new EventHandler<NotificationChannelUriEventArgs>(PushChannel_ChannelUriUpdated);
                pushChannel.ErrorOccurred -= new EventHandler<NotificationChannelErrorEventArgs>(PushChannel_ErrorOccurred);
                pushChannel.ErrorOccurred += new EventHandler<NotificationChannelErrorEventArgs>(PushChannel_ErrorOccurred);
                pushChannel.ShellToastNotificationReceived -= new EventHandler<NotificationEventArgs>(PushChannel_ShellToastNotificationReceived);
                pushChannel.ShellToastNotificationReceived += new EventHandler<NotificationEventArgs>(PushChannel_ShellToastNotificationReceived);
                pushChannel.HttpNotificationReceived -= new EventHandler<HttpNotificationEventArgs>(PushChannel_HttpNotificationReceived);
                pushChannel.HttpNotificationReceived += new EventHandler<HttpNotificationEventArgs>(PushChannel_HttpNotificationReceived);
            }

            if (pushChannel.ChannelUri != null)
            {
                // Compare the appUserId values. appUserId can be null in which case
                // serverAppUserId shouldn't be used and appUserId should be used to in this comparison
                if (getAppUserId() != null)
                {
                    // An appUserId that is set but is missing on the server, or differs there,
                    // forces an update.
                    if (serverAppUserId == null || !serverAppUserId.Equals(getAppUserId()))
                    {
                        notifyServer = true;
                    }
                }

                // Now compare the tokens if they weren't equal yet
                if (!notifyServer)
                {
                    // Otherwise the URI is sent when the server has no token or a different one.
                    if (serverToken == null || !serverToken.Equals(pushChannel.ChannelUri.ToString()))
                    {
                        notifyServer = true;
                    }
                }

                // Regardless of appUserId size appUserId will be saved as a server session variable - to enable appUserId setter at a later stage
                // Notify server if necessary
                if (getAppUserId() == null) 
                {
                    // With no appUserId, the server value should match the login user.
                    // serverAppUserId "u1" with serverLoginUserId "u2" forces an update, as does
                    // null with "u2". Both null, or both "u1", do not.
                    if ((serverAppUserId != null && !serverAppUserId.Equals(serverLoginUserId)) ||
                        (serverAppUserId == null && serverLoginUserId != null))
                    {
                        notifyServer = true;
                    }
                }

                if (notifyServer)
                {
                    WLRequestOptions options = new WLRequestOptions();

                    options.addParameter("updateToken", pushChannel.ChannelUri.ToString());
                    if (getAppUserId() != null)
                        options.addParameter("appUserId", getAppUserId());
                    options.setResponseListener(respListener);

                    // UpdateTokenListener sets tokenUpdatedOnServer and calls the ready listener
                    // only when the request succeeds.
                    UpdateTokenListener listener = new UpdateTokenListener(onReadyToSubscribeListener);

                    WLRequest request = new WLRequest(listener, options, WLConfig.getWLConfig());
                    request.makeRequest("notifications");
                }
                else
                {
                    // Nothing differs, so the server already holds this URI and subscriptions can
                    // go ahead at once.
                    tokenUpdatedOnServer = true;
                    // As in UpdateTokenListener, an app that set no listener is not told.
                    if (onReadyToSubscribeListener != null)
                    {
                        onReadyToSubscribeListener.onReadyToSubscribe();
                    }
                }
            }

            // cleanup
            serverToken = null;
            // serverLoginUserId is not reset here and keeps its value until the next call.
            serverAppUserId = null;
        }
        
        //
        // Event handlers for PushChannel
        //

        void PushChannel_HttpNotificationReceived(object sender, HttpNotificationEventArgs e)
        {           
            string payload = string.Empty;

            // The body stream is read to the end as text. Listeners receive this raw text, not the
            // parsed JSON.
            using (StreamReader reader = new StreamReader(e.Notification.Body))
            {
                payload = reader.ReadToEnd();
            }

            JObject json = WLUtils.parseResponseTextToJSON(payload);
            // A body that is not JSON has no alias.
            string alias = json == null ? null : (string)json[WLConsts.ALIAS_FIELD];

            // An alias that was never registered goes to the notification listener, as a
            // notification without an alias does.
            if (alias != null && registeredEventSources != null && registeredEventSources.ContainsKey(alias)) 
            {
                registeredEventSources[alias].eventSourceListener.onReceive("", payload);
            }
            else
            {
                if (notificationListener != null)
                {
                    notificationListener.onMessage("", payload);
                }
            }
        }

        /// <summary>
        /// Repeats the decision from updateTokenIfNeeded against the new URI, using whatever
        /// serverToken and serverAppUserId currently hold. Once updateTokenIfNeeded has finished
        /// they are null, so the null token alone makes notifyServer true.
        /// </summary>
        void PushChannel_ChannelUriUpdated(object sender, NotificationChannelUriEventArgs e)
        {
            bool notifyServer = false;

            if (getAppUserId() != null)
            {
                if (serverAppUserId == null || !serverAppUserId.Equals(getAppUserId()))
                {
                    notifyServer = true;
                }
            }
            //
            // Now compare the tokens if they weren't equal yet
            //
            if (!notifyServer)
            {
                if (serverToken == null || !serverToken.Equals(e.ChannelUri.ToString()))
                {
                    notifyServer = true;
                }
            }

            // Regardless of appUserId size appUserId will be saved as a server session variable - to enable appUserId setter at a later stage
            // Notify server if necessary
            if (getAppUserId() == null) 
            {
                if ((serverAppUserId != null && !serverAppUserId.Equals(serverLoginUserId)) ||
                    (serverAppUserId == null && serverLoginUserId != null))
                {
                    notifyServer = true;
                }
            }
            
            if (notifyServer)
            {
                WLRequestOptions options = new WLRequestOptions();
                options.addParameter("updateToken", e.ChannelUri.ToString());
				if (getAppUserId() != null)
					options.addParameter("appUserId", getAppUserId());
                options.setResponseListener(respListener);

                UpdateTokenListener listener = new UpdateTokenListener(onReadyToSubscribeListener);

                WLRequest request = new WLRequest(listener, options, WLConfig.getWLConfig());
                request.makeRequest("notifications");
            }
            else 
            {
                tokenUpdatedOnServer = true;
                if (onReadyToSubscribeListener != null)
                {
                    onReadyToSubscribeListener.onReadyToSubscribe();
                }
            }

            // cleanup
            serverToken = null;
            serverAppUserId = null;
        }

        /// <summary>
        /// Channel errors are ignored and change no state.
        /// </summary>
        void PushChannel_ErrorOccurred(object sender, NotificationChannelErrorEventArgs e)
        {
        }

        /// <summary>
        /// Builds a JSON object string from the toast fields, so the alias can be read and the same
        /// text passed on to listeners. For example, {"wp:Text1":"Hi"} gives {"Text1": "Hi"}, and
        /// an empty collection gives "{}".
        /// </summary>
        void PushChannel_ShellToastNotificationReceived(object sender, NotificationEventArgs e)
        {
            string toast = "{";
            foreach (string key in e.Collection.Keys)
            {
                string value;
                e.Collection.TryGetValue(key, out value);
                // Strips the namespace prefix from the toast keys, not the values, so that fields
                // such as the alias can be looked up by their plain names. Both are JSON strings.
                toast += JsonConvert.ToString(key.Replace("wp:", "")) + ": " + JsonConvert.ToString(value) + "," ;
            }
            // Drops the trailing comma, if there is one.
            toast = toast.TrimEnd(',');
            toast += "}";

            JObject json = WLUtils.parseResponseTextToJSON(toast);
            string alias = (string)json[WLConsts.ALIAS_FIELD];

            // Routing matches the raw-notification handler: a registered alias goes to its
            // listener, and anything else goes to notificationListener if one is set.
            if (alias != null && registeredEventSources != null && registeredEventSources.ContainsKey(alias)) 
            {
                registeredEventSources[alias].eventSourceListener.onReceive("", toast);
            }
            else
            {
                if (notificationListener != null)
                {
                    notificationListener.onMessage("", toast);
                }
            }
        }

        // The application must determine appUserId. 
        // If this is null, its value is determined by reference to the login user ID.
        private string getAppUserId() 
        {
            // An empty string maps to null, so "" and null both mean no app user id, and the
            // parameter is left out of requests.
            if (this.appUserId != null && this.appUserId.Length == 0) 
            {
                return null;
            } 
            else 
            {
                return this.appUserId;
            }
        }

        /// <summary>
        /// Forwards the outcome to the WLResponseListener stored in the request options, and drops
        /// it when that listener is null. onSuccess is virtual so that subclasses can record local
        /// state first.
        /// </summary>
        private class SubscribeRequestListener : WLRequestListener
        {
            public virtual void onSuccess(WLResponse response) 
            {
                WLResponseListener respListener = response.getOptions().getResponseListener();
                if (respListener != null)
                {
                    respListener.onSuccess(response);
                }
            }

            public void onFailure(WLFailResponse response) 
            {
                WLResponseListener respListener = response.getOptions().getResponseListener();
                if (respListener != null)
                {
                    respListener.onFailure(response);
                }
            }
        }

        private class EventSourceSubscribeListener : SubscribeRequestListener
        {
            private string alias;

            public EventSourceSubscribeListener(string alias)
            {
                this.alias = alias;
            }

            /// <summary>
            /// The alias is added to the push object returned by the client singleton, not to this
            /// one. That call also removes other aliases for the same adapter and event source
            /// before the caller's listener is told.
            /// </summary>
            public override void onSuccess(WLResponse response)
            {
                WLClient.getInstance().getPush().addSubscribedEventSource(alias);
                base.onSuccess(response);
            }
        }

        private class TagSubscribeListener : SubscribeRequestListener
        {
            private string tag;

            public TagSubscribeListener(string tag)
            {
                this.tag = tag;
            }

            public override void onSuccess(WLResponse response)
            {
                // The tag is recorded locally before the caller's listener is told.
                WLClient.getInstance().getPush().addSubscribedTag(tag);
                base.onSuccess(response);
            }
        }

        private class UnSubscribeRequestListener : WLRequestListener
        {
            public virtual void onSuccess(WLResponse response) 
            {
                WLResponseListener respListener = response.getOptions().getResponseListener();
                if (respListener != null)
                {
                    respListener.onSuccess(response);
                }
            }

            public void onFailure(WLFailResponse response) 
            {
                WLResponseListener respListener = response.getOptions().getResponseListener();
                if (respListener != null)
                {
                    respListener.onFailure(response);
                }
            }
        }

        private class EventSourceUnSubscribeListener : UnSubscribeRequestListener
        {
            private string alias;

            public EventSourceUnSubscribeListener(string alias)
            {
                this.alias = alias;
            }

            /// <summary>
            /// A response with no JSON counts as success. An "isSuccessful" value of false turns
            /// the call into onFailure with the response wrapped, and the local list is left as it
            /// was.
            /// </summary>
            public override void onSuccess(WLResponse response)
            {
                bool isSuccessful = true;
                JObject json = response.getResponseJSON();
                if (json != null) 
                {
                    isSuccessful = (bool) json.GetValue("isSuccessful");
                }
                if (!isSuccessful)
                {
                    this.onFailure(new WLFailResponse(response));
                    return;
                }
                // Removed locally only once the server has unsubscribed it.
                WLClient.getInstance().getPush().removeSubscribedEventSource(alias);
                base.onSuccess(response);
            }
        }

        private class TagUnSubscribeListener : UnSubscribeRequestListener
        {
            private string tag;

            public TagUnSubscribeListener(string tag)
            {
                this.tag = tag;
            }

            /// <summary>
            /// Follows the event-source case: a reported failure goes to onFailure, and only
            /// success removes the tag locally.
            /// </summary>
            public override void onSuccess(WLResponse response)
            {
                bool isSuccessful = true;
                JObject json = response.getResponseJSON();
                if (json != null)
                {
                    isSuccessful = (bool) json.GetValue("isSuccessful");
                }

                if (!isSuccessful) 
                {
                    this.onFailure(new WLFailResponse(response));
                    return;
                }
                WLClient.getInstance().getPush().removeSubscribedTag(tag);
                base.onSuccess(response);
            }
        }

        /// <summary>
        /// Overwrites appUserId, then clears and refills both subscribed lists from the server's
        /// arrays before the token check. A ready callback fired from updateTokenIfNeeded therefore
        /// sees the server's state. Missing arrays leave the lists empty.
        /// </summary>
        public void processNotificationSubscriptionState(JToken nssObject, string appUserId)
        {
            this.appUserId = appUserId;

            JArray eventSources = (JArray)nssObject[WLConsts.EVENTSOURCES_FIELD];
            clearSubscribedEventSources();
            if (eventSources != null)
            {
                updateSubscribedEventSources(eventSources);
            }
            JArray tags = (JArray)nssObject[WLConsts.TAGS_FIELD];
            clearSubscribedTags();
            if (tags != null)
            {
                updateSubscribedTags(tags);
            }
            updateTokenIfNeeded(nssObject);
        }
    }

    /// <summary>
    /// On success it marks the token as held by the server and tells the ready listener, if there
    /// is one. On failure it only resets the flag: nothing is notified or forwarded.
    /// </summary>
    class UpdateTokenListener : WLRequestListener
    {
        private WLOnReadyToSubscribeListener onReadyToSubscribeListener;

        public UpdateTokenListener(WLOnReadyToSubscribeListener listener)
        {
            this.onReadyToSubscribeListener = listener;
        }

        public void onSuccess(WLResponse response)
        {
            WLClient.getInstance().getPush().tokenUpdatedOnServer = true;
            if (onReadyToSubscribeListener != null)
            {
                onReadyToSubscribeListener.onReadyToSubscribe();
            }            
        }


        public void onFailure(WLFailResponse response)
        {
            WLClient.getInstance().getPush().tokenUpdatedOnServer = false;
        }
    }

    /// <summary>
    /// Holds one registered alias's adapter, event source and listener.
    /// </summary>
    class RegisteredEventSource
    {
        internal string adapter { get; set; }
        internal string eventSource { get; set; }
        internal WLEventSourceListener eventSourceListener { get; set; }
    }

    public class WLPushOptions
    {
        /// <summary>
        /// internalSubscribe serialises these pairs into a JSON object of strings.
        /// </summary>
        public Dictionary<string, string> subscriptionParameters { get; set; }

        public WLPushOptions()
        {
            subscriptionParameters = new Dictionary<string,string>();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the name is already present.
        /// </summary>
        public void AddSubscriptionParameter(string name, string value)
        {
            subscriptionParameters.Add(name, value);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that was never added.
        /// </summary>
        public string GetSubscriptionParameter(string name)
        {
            return subscriptionParameters[name];
        }
    }
}
