/*
 * Keeps one shared client state: a client id taken from a registration certificate, an access
 * token, an ID token, a session id and a token persistence policy. Each value is read from memory
 * first and, where the code allows, from stored preferences after that. Registration builds a
 * signed CSR from device and app data, posts it to clients/instance, then stores the returned
 * certificate and takes the client id from its subject. The grant code flow posts the code, client
 * id and a signed header to token. The returned tokens are kept in memory and, under ALWAYS, also
 * written to preferences, where they feed the Bearer header and the identity claims decoded from
 * the ID token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;

namespace IBM.Fenmeto
{
    public class WLAuthorizationManager
    {
        private WLResponseListener respListener;

        /// <summary>
        /// These static strings are header names, preference keys, request paths, JSON keys and
        /// form parameter keys shared by the request builders below.
        /// </summary>
        internal static readonly string LOCATION_HEADER = "Location";
        internal static readonly string LOCATION = "location";

        internal static readonly string WL_RESULT = "wl_result";

        internal static readonly string X_WL_AUTHENTICATE_HEADER = "X-WL-Authenticate";
        internal static readonly string AUTHORIZATION_HEADER = "Authorization";

        /// <summary>
        /// Preference key under which setClientId stores the client id and getClientId reads it
        /// back; clearRegistration removes it.
        /// </summary>
        internal static readonly string CLIENT_ID_OAUTH_LABEL = "com.fenmeto.oauth.clientid";

        internal static readonly string WL_X_AUTHORIZATION_ID_HEADER = "X-WL-Auth";
        internal static readonly string WL_X_SESSION_ID_HEADER = "X-WL-Session";

        /// <summary>
        /// Entity name passed to clearDeviceCertCredentials when a registration is wiped.
        /// </summary>
        internal static readonly string PROVISIONING_ENTITY_FOR_KEYS = "WLAuthorizationManagerProvisioningEntity";

        /// <summary>
        /// Cached in memory once known, so later getClientId calls skip the preference and
        /// certificate lookups.
        /// </summary>
        private String clientId;
        private String signedClientId;
        /// <summary>
        /// Set only by addNewSessionGlobalHeader, and only when no session header was already
        /// registered globally; sendRequest adds it to every request.
        /// </summary>
        private String wlSessionID;
        private String accessToken;
        private String idToken;

        internal static readonly string OAUTH_ACCESS_TOKEN_LABEL = "com.fenmeto.oauth.accesstoken";
        internal static readonly string OAUTH_ID_TOKEN_LABEL = "com.fenmeto.oauth.idtoken";

        /// <summary>
        /// Decides whether tokens are also written to preferences (ALWAYS) or kept in memory only
        /// (NEVER); the constructor restores it from preferences.
        /// </summary>
        private WLAuthorizationPersistencePolicy persistencePolicy;
        /// <summary>
        /// Preference key holding the policy as its enum name, written by setAuthPersistencePolicy
        /// and parsed back by the constructor.
        /// </summary>
        internal static readonly string TOKEN_PERSISTNECE_POLICY = "com.fenmeto.oauth.token.persistence.policy";

        internal static readonly string INSTANCE_REG_PATH = "clients/instance";
        internal static readonly string OAUTH_AUTHORIZATION_PATH = "authorization";
        internal static readonly string OAUTH_TOKEN_PATH = "token";

        internal static readonly string JSON_CERTIFICATE_KEY = "certificate";
        internal static readonly string JSON_CLIENT_ID_KEY = "clientId";
        internal static readonly string JSON_DEVICE_ID_KEY = "deviceId";
        internal static readonly string JSON_OS_KEY = "deviceOs";
        internal static readonly string JSON_ENVIRONMENT_KEY = "environment";
        internal static readonly string JSON_MODEL_KEY = "deviceModel";
        internal static readonly string JSON_APPLICATION_ID_KEY = "applicationId";
        internal static readonly string JSON_APPLICATION_VERSION_KEY = "applicationVersion";
        internal static readonly string JSON_ACCESS_TOKEN_KEY = "access_token";
        internal static readonly string JSON_ID_TOKEN_KEY = "id_token";

        internal static readonly string PARAM_CSR_KEY = "CSR";
        internal static readonly string PARAM_RESPONSE_TYPE_KEY = "response_type";
        internal static readonly string PARAM_CODE_VALUE = "code";
        internal static readonly string PARAM_CODE_KEY = "code";
        internal static readonly string PARAM_CLIENT_ID_KEY = "client_id";
        /// <summary>
        /// Fixed redirect URI sent with every token request, paired with the authorization_code
        /// grant type.
        /// </summary>
        internal static readonly string PARAM_REDIRECT_URI_VALUE = "http://mfpredirecturi";
        internal static readonly string PARAM_REDIRECT_URI_KEY = "redirect_uri";
        internal static readonly string PARAM_AUTHORIZATION_CODE_VALUE = "authorization_code";
        internal static readonly string PARAM_GRANT_TYPE_KEY = "grant_type";
        internal static readonly string PARAM_SCOPE_KEY = "scope";
        internal static readonly string SIGNED_CLIENT_ID_JWS_KEY = "clientId";

        /// <summary>
        /// Wraps the caller's listener for the registration request. The certificate and client id
        /// are stored before the caller hears of success, so a caller calling getClientId in
        /// onSuccess already sees the new id.
        /// </summary>
        public class RegistrationResponselistener : WLResponseListener
        {
            private WLAuthorizationManager parent;
            private WLResponseListener lstnr;
            public RegistrationResponselistener(WLAuthorizationManager parent, WLResponseListener listener)
            {
                this.parent = parent;
                this.lstnr = listener;
            }
            /// <summary>
            /// A failure in onRegistrationSuccess is turned into an AUTHORIZATION_FAILURE. That
            /// failure then reaches the caller through onFailure, instead of onSuccess.
            /// </summary>
            public void onSuccess(WLResponse response){
                try{
                    this.parent.onRegistrationSuccess(response);
                } catch(Exception e) {
                    this.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
                    return;
                   }
                this.lstnr.onSuccess(response);
            }

            /// <summary>
            /// The caller is told once, with the actual response.
            /// </summary>
            public void onFailure(WLFailResponse response)
            {
                this.lstnr.onFailure(response);
            }  
        }
        /// <summary>
        /// Adapts a response listener to the WLRequestListener type that WLRequest takes,
        /// forwarding both outcomes unchanged.
        /// </summary>
        private class RequestListner : WLRequestListener
        {
            private WLResponseListener resLisner;
            public RequestListner(WLResponseListener responseListener)
            {
                this.resLisner = responseListener;
            }
            public void onSuccess(WLResponse response)
            {
                this.resLisner.onSuccess(response);
            }

            public void onFailure(WLFailResponse response)
            {
                this.resLisner.onFailure(response);
            }
        }

        /// <summary>
        /// Saves the returned tokens before telling the caller. A caller reading
        /// getCachedAuthorizationHeader inside onSuccess therefore gets the new Bearer value.
        /// </summary>
        private class ListenerInvokeTokenGrantCode : WLResponseListener
        {
            private WLResponseListener lstnr;
            private WLAuthorizationManager parent;
            public ListenerInvokeTokenGrantCode(WLAuthorizationManager parent, WLResponseListener listener)
            {
                lstnr = listener;
                this.parent = parent;
            }
            public void onSuccess(WLResponse response)
            {
                // onTokenSuccess logs and swallows its own errors, so the caller still gets
                // onSuccess even when no token could be saved.
                parent.onTokenSuccess(response);
                lstnr.onSuccess(response);
            }

            public void onFailure(WLFailResponse response)
            {
                lstnr.onFailure(response);
            }
        }
        /// <summary>
        /// Created on first use by getInstance; the Synchronized attribute on that static method
        /// locks on the type, so concurrent first calls build one instance.
        /// </summary>
        private static WLAuthorizationManager instance = null;

        //singleton instance
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static WLAuthorizationManager getInstance()
        {
            if (instance == null)
            {
                instance = new WLAuthorizationManager();
            }
            return instance;
        }
        private WLAuthorizationManager()
        {
            // The stored string is the enum name written by setAuthPersistencePolicy, e.g.
            // "NEVER", which Enum.Parse turns back into the value. A string that is not a member
            // name makes Enum.Parse throw, and the constructor throws with it.
            String strPolicy = WLConfig.getWLConfig().readWLPref(WLAuthorizationManager.TOKEN_PERSISTNECE_POLICY);
            if (strPolicy != null)
            {
                WLAuthorizationPersistencePolicy policy = (WLAuthorizationPersistencePolicy)Enum.Parse(typeof(WLAuthorizationPersistencePolicy), strPolicy);
                this.persistencePolicy = policy;
            }
            else
            {
                // With nothing stored, tokens are persisted by default.
                this.persistencePolicy = WLAuthorizationPersistencePolicy.ALWAYS;
            }
            // Runs once, at construction, so each process gets a session id unless a session
            // header is already registered.
            this.addNewSessionGlobalHeader();
        }
        public String getWlSessionId()
        {
            return wlSessionID;
        }
        private String getAccessToken()
        {
            // Under NEVER the token lives only in memory; under ALWAYS a null field is filled
            // lazily from preferences and then kept.
            if ((accessToken == null) && (this.persistencePolicy == WLAuthorizationPersistencePolicy.ALWAYS))
            {
                accessToken = WLConfig.getWLConfig().readWLPref(WLAuthorizationManager.OAUTH_ACCESS_TOKEN_LABEL);
            }
            return accessToken;
        }
        private String getIdToken()
        {
            if ((this.idToken == null) && (this.persistencePolicy == WLAuthorizationPersistencePolicy.ALWAYS))
            {
                this.idToken = WLConfig.getWLConfig().readWLPref(WLAuthorizationManager.OAUTH_ID_TOKEN_LABEL);
            }
            return this.idToken;
        }

        public void setAuthPersistencePolicy(WLAuthorizationPersistencePolicy policy)
        {
            // Only a real change is acted on, so setting the same policy again writes nothing.
            if (this.persistencePolicy != policy)
            {
                this.persistencePolicy = policy;
                WLConfig.getWLConfig().writeWLPref(WLAuthorizationManager.TOKEN_PERSISTNECE_POLICY, policy.ToString());
                if (policy == WLAuthorizationPersistencePolicy.ALWAYS)
                {
                    // Writes the in-memory fields, not the getters' values, so a token that was
                    // never loaded or received is written as null.
                    this.persistToken(this.accessToken, this.idToken);
                }
                else
                {
                    // Switching to NEVER wipes the stored copies but leaves the in-memory tokens,
                    // so the current session keeps using them.
                    this.clearPersistedToken();
                }
            }
        }

        private void persistToken(String accessToken, String idToken)
        {
            // Both labels are always written together, so the stored access and ID tokens are
            // replaced as a pair.
            WLConfig.getWLConfig().writeWLPref(OAUTH_ID_TOKEN_LABEL, idToken);
            WLConfig.getWLConfig().writeWLPref(OAUTH_ACCESS_TOKEN_LABEL, accessToken);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void deleteTokens()
        {
            idToken = null;
            accessToken = null;
            this.clearPersistedToken();
        }
        /// <summary>
        /// Clearing is done by writing null under both token labels through persistToken.
        /// </summary>
        private void clearPersistedToken()
        {
            this.persistToken(null, null);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public String getCachedAuthorizationHeader()
        {
            String at = this.getAccessToken();
            String it = this.getIdToken();

            // Both tokens are required: with only an access token the result is an empty string,
            // not a partial header. Example: at "A1" and it "I1" give "Bearer A1 I1".
            if ((at != null) && (it != null))
            {
                return "Bearer " + at + " " + it;
            }
            else
            {
                return "";
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void getclientInstanceIdHeader(WLResponseListener listener)
        {
            // A known client id answers at once, synchronously, with status OK and the id as the
            // response text; with no id, a registration request is sent and the answer comes later
            // through the listener.
            String clientId = this.getClientId();
            if (clientId != null)
            {
                listener.onSuccess(new WLResponse(HttpStatusCode.OK, this.getClientId(), null));
            }
            else
            {
                this.invokeInstanceRegistrationRequest(listener);
            }
        }

        /// <summary>
        /// If building or sending the request throws, the listener gets an AUTHORIZATION_FAILURE.
        /// </summary>
        public void invokeInstanceRegistrationRequest(WLResponseListener listener)
        {
            try
            {
                Dictionary<String, object> csrDict;
                // getCSRValue returns null when building the CSR fails. sendRequest then throws as
                // it iterates the null dictionary, and the catch below reports that as
                // AUTHORIZATION_FAILURE.
                csrDict = WLAuthorizationManager.getInstance().getCSRValue();
                this.sendRequest(INSTANCE_REG_PATH, csrDict, null, "POST", new RegistrationResponselistener(this, listener));
            }
            catch (Exception e)
            {
                WLUtils.LOG("invokeInstanceRegistrationRequest Exception " + e.StackTrace);
                listener.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
            }
        }

        public Dictionary<String, object> getCSRValue()
        {
            Newtonsoft.Json.Linq.JObject csr = new Newtonsoft.Json.Linq.JObject();

            try
            {
                // The CSR body carries device id, OS version, device name, app id, app version and
                // environment, all signed together below.
                csr.Add(JSON_DEVICE_ID_KEY, WLDeviceAuthManager.getInstance().getDeviceUUID());
                csr.Add(JSON_OS_KEY, Environment.OSVersion.ToString());
                csr.Add(JSON_MODEL_KEY, Microsoft.Phone.Info.DeviceStatus.DeviceName);

                csr.Add(JSON_APPLICATION_ID_KEY, WLConfig.getWLConfig().getAppId());
                csr.Add(JSON_APPLICATION_VERSION_KEY, WLConfig.getWLConfig().getApplicationVersion());
                csr.Add(JSON_ENVIRONMENT_KEY, WLConfig.getWLConfig().getEnvironment());

                // create public-private key pair
                WLOAuthCertManager.getInstance().generateKeyPair();

                // A new key pair is generated on each call before signing, and the result holds a
                // single entry under the CSR key.
                String csrSignedText = WLOAuthCertManager.getInstance().signCsr(csr);
                Dictionary<String, object> prms = new Dictionary<string, object>();
                prms.Add(PARAM_CSR_KEY, csrSignedText);

                return prms;

            }
            catch (Exception e)
            {
                WLUtils.LOG("invokeInstanceRegistrationRequest Exception " + e.StackTrace);
                // Any failure, including a failed key generation or signing, yields null rather
                // than an exception.
                return null;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void onRegistrationFailure(WLResponseListener listener)
        {
            listener.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, WLErrorCode.AUTHORIZATION_FAILURE.getDescription(), null));
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void onRegistrationSuccess(WLResponse response)
        {
            String responseText = response.getResponseText();
            Newtonsoft.Json.Linq.JObject responseJSON = WLUtils.parseResponseTextToJSON(responseText);

            // Without a certificate in the response, nothing is stored and the registration fails.
            if (responseJSON.GetValue(JSON_CERTIFICATE_KEY) != null)
            {
                // The certificate value is base64 DER text; extractClientIdFromCertificate decodes
                // it to read the subject.
                String certString = responseJSON.GetValue(JSON_CERTIFICATE_KEY).ToString();

                //store the certificate
                this.setCertificate(certString);

                // setClientId updates both the in-memory field and the stored preference.
                this.setClientId(this.extractClientIdFromCertificate(certString));
            }
            else
            {
                WLUtils.LOG("onRegistrationFailure Exception ");
                throw new FenmetoException("The registration response holds no certificate");
            }
        }

        internal String extractClientIdFromCertificate(String certString)
        {
            // Bad base64 throws here, outside the try, and the exception reaches
            // RegistrationResponselistener, which reports it as a failure.
            byte[] certBytes = System.Convert.FromBase64String(certString);
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate x509 = new System.Security.Cryptography.X509Certificates.X509Certificate(certBytes);

                String subject = x509.Subject;
                // The client id is the value of the first subject component. Example: subject
                // "CN=abc123, O=org" splits on ',' to "CN=abc123", then on '=' to "abc123".
                String subjectParsing = subject.Split(",".ToCharArray())[0];
                String cnParsing = subjectParsing.Split("=".ToCharArray())[1];
                return cnParsing;
            }
            catch (Exception e)
            {
                WLUtils.LOG("extractClientIdFromCertificate Exception ");
                throw e;
            }
        }

        public void invokeTokenRequest(String grantCode, WLResponseListener listener)
        {
            try {

                respListener = listener;
                Newtonsoft.Json.Linq.JObject tokenJSON = new Newtonsoft.Json.Linq.JObject();
                // Only the grant code goes into the signed JSON; that signature travels in the
                // X-WL-Authenticate header, while the form parameters repeat the code with client
                // id, grant type and redirect URI.
                tokenJSON.Add(WLAuthorizationManager.PARAM_CODE_KEY, grantCode);

                Dictionary<String, object> prms = new Dictionary<String, object>();
                prms.Add(PARAM_CODE_KEY, grantCode);
                // With no client id the value is null. In sendRequest, ToString on that value
                // throws, which is caught here as AUTHORIZATION_FAILURE.
                prms.Add(PARAM_CLIENT_ID_KEY, this.getClientId());
                prms.Add(PARAM_GRANT_TYPE_KEY, PARAM_AUTHORIZATION_CODE_VALUE);
                prms.Add(PARAM_REDIRECT_URI_KEY, PARAM_REDIRECT_URI_VALUE);

                String signedToken = WLOAuthCertManager.getInstance().signCsr(tokenJSON);
                Dictionary<String, String> headers = new Dictionary<string,string>();
                headers.Add(X_WL_AUTHENTICATE_HEADER, signedToken);
                // The caller's listener is passed straight through; token saving is done only when
                // the caller is a ListenerInvokeTokenGrantCode.
                this.sendRequest(OAUTH_TOKEN_PATH, prms, headers, "POST", listener);

            } catch (Exception e) {
                WLUtils.LOG("invokeTokenRequest Exception " + e.StackTrace);
                listener.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
            }
        }
        private void onTokenSuccess(WLResponse response)
        {

            // Tokens are saved only when access_token is present. A reply without id_token stores
            // a null ID token, and getCachedAuthorizationHeader then returns an empty string.
            Newtonsoft.Json.Linq.JObject res = response.getResponseJSON();
            try
            {
                if (res.GetValue(JSON_ACCESS_TOKEN_KEY) != null)
                {
                    this.saveToken((String)res.GetValue(JSON_ACCESS_TOKEN_KEY), (String)res.GetValue(JSON_ID_TOKEN_KEY));
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("onTokenSuccess Exception " + e.StackTrace);
            }
        }

        private void saveToken(String accessToken, String idToken)
        {
            this.accessToken = accessToken;
            this.idToken = idToken;
            // Memory is always updated; preferences only under ALWAYS, so NEVER tokens are lost
            // when the process ends.
            if (this.persistencePolicy == WLAuthorizationPersistencePolicy.ALWAYS)
            {
                this.persistToken(accessToken, idToken);
            }
        }

        private void setClientId(String clientId)
        {
            this.clientId = clientId;
            WLConfig.getWLConfig().writeWLPref(WLAuthorizationManager.CLIENT_ID_OAUTH_LABEL, clientId);
        }
        public String getClientId()
        {
            // Lookup order is memory, then the stored preference, then the saved certificate. A
            // failure at the last step leaves null, which makes getclientInstanceIdHeader register
            // again.
            if (this.clientId == null)
            {
                this.clientId = WLConfig.getWLConfig().readWLPref(WLAuthorizationManager.CLIENT_ID_OAUTH_LABEL);
                if (this.clientId == null)
                {
                    try
                    {
                        this.clientId = WLOAuthCertManager.getInstance().getClientIdFromCertificate();
                    }
                    catch (Exception)
                    {
                        this.clientId = null;
                    }
                }
            }
            return this.clientId;
        }

        public String getSignedClientId()
        {
            try
            {
                Newtonsoft.Json.Linq.JObject clientIdJson = new Newtonsoft.Json.Linq.JObject();
                // Signs {"clientId": id}; if signing throws, the last successfully signed value is
                // returned, or null when none was ever made.
                clientIdJson.Add(WLAuthorizationManager.SIGNED_CLIENT_ID_JWS_KEY, this.getClientId());
                this.signedClientId = WLOAuthCertManager.getInstance().signCsr(clientIdJson);
                return this.signedClientId;

            }catch(Exception e){
                WLUtils.LOG("getSignedClientId Exception " + e.StackTrace);
            }
            return this.signedClientId;
        }

        private void setCertificate(String certificate)
        {
            WLOAuthCertManager.getInstance().saveCertificate(certificate);
        }

        private void sendRequest(String path, Dictionary<string, object> prms, Dictionary<string, string> headers, String method, WLResponseListener responseListener)
        {
            // Paths are relative to authorization/v1/, e.g. INSTANCE_REG_PATH gives
            // authorization/v1/clients/instance.
            String relativeUrl = "authorization/v1/" + path;
            WLRequestOptions options = new WLRequestOptions();
            
            foreach (KeyValuePair<string, object> entry in prms)
            {
                WLUtils.LOG(".....key " + entry.Key);
                // Every parameter value is sent as text through ToString, so a null value throws
                // and aborts the request before it is sent.
                options.addParameter(entry.Key, entry.Value.ToString());
            }

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> entry in headers)
                {
                    options.addHeader(entry.Key, entry.Value);
                }
            }
            // The session header is added per request as well as globally, using this instance's
            // wlSessionID.
            options.addHeader(WL_X_SESSION_ID_HEADER, wlSessionID);
            options.setResponseListener(responseListener);
            WLRequestListener requestListener = new RequestListner(responseListener);
            WLRequest wlRequest = new WLRequest(requestListener, options, WLConfig.getWLConfig());

            wlRequest.makeRequest(relativeUrl, true);
        }

        // Token format: {header}.{body}.{signature}
        // body: JSON object that follows the Auth Framework Standard
        private Newtonsoft.Json.Linq.JObject getIdTokenJSON()
        {
            Newtonsoft.Json.Linq.JObject idJson = null;
            if (this.getIdToken() != null)
            {
                try
                {
                    // The body is the second segment, index 1. A token with fewer segments throws
                    // here and the catch returns null.
                    String[] id_token_array = idToken.Split("\\.".ToCharArray());

                    //NOTE: Convert.FromBase64String requires strings with length multiple of 4
                    //Pad the string the '=' character until its length is multiple of 4.
                    while (((id_token_array[1].Length * 6) % 8) != 0)
                    {
                        // Each base64 character carries 6 bits, so the loop stops when the bit
                        // count is a whole number of bytes. Example: length 22 gives 132 bits, not
                        // divisible by 8; 23 gives 138, still not; 24 gives 144, so two '=' are
                        // added.
                        id_token_array[1] = id_token_array[1] + "=";
                    }
                    // The body is base64url: '-' and '_' stand for '+' and '/'.
                    byte[] idTokenBytes = Convert.FromBase64String(id_token_array[1].Replace('-', '+').Replace('_', '/'));

                    String idTokenString = System.Text.Encoding.UTF8.GetString(idTokenBytes, 0, idTokenBytes.Length);

                    idJson = Newtonsoft.Json.Linq.JObject.Parse(idTokenString);
                }
                catch (Exception e)
                {
                    // Any decoding or parsing error leaves idJson null, which each identity getter
                    // passes on as a null result.
                    WLUtils.LOG("getIdTokenJson Exception " + e.Message);
                }
            }
            return idJson;
        }

        public Newtonsoft.Json.Linq.JObject getUserIdentity()
        {
            Newtonsoft.Json.Linq.JObject userIdentity = null;
            try
            {
                Newtonsoft.Json.Linq.JObject idJson = this.getIdTokenJSON();
                if (idJson != null)
                {
                    // An absent claim gives null; a claim that is not a JSON object makes the cast
                    // throw, and the catch returns null.
                    userIdentity = (Newtonsoft.Json.Linq.JObject) idJson.GetValue("imf.user");
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("getUserIdentity Exception "+e.StackTrace);
            }
            return userIdentity;
        }

        public Newtonsoft.Json.Linq.JObject getDeviceIdentity()
        {
            Newtonsoft.Json.Linq.JObject deviceIdentity = null;
            try
            {
                Newtonsoft.Json.Linq.JObject idJson = this.getIdTokenJSON();
                if (idJson != null)
                {
                    deviceIdentity = (Newtonsoft.Json.Linq.JObject)idJson.GetValue("imf.device");
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("getDeviceIdentity Exception " + e.StackTrace);
            }
            return deviceIdentity;
        }

        public Newtonsoft.Json.Linq.JObject getAppIdentity()
        {
            Newtonsoft.Json.Linq.JObject appIdentity = null;
            try
            {
                Newtonsoft.Json.Linq.JObject idJson = this.getIdTokenJSON();
                if (idJson != null)
                {
                    appIdentity = (Newtonsoft.Json.Linq.JObject)idJson.GetValue("imf.application");
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("getAppIdentity Exception " + e.StackTrace);
            }
            return appIdentity;
        }

        public void invokeTokenRequestWithGrantCode(String grantCode, WLResponseListener responseListener)
        {
            // Wrapping the caller's listener means tokens are saved before the caller's onSuccess
            // runs; invokeTokenRequest itself saves nothing.
            WLAuthorizationManager.ListenerInvokeTokenGrantCode listener = new ListenerInvokeTokenGrantCode(this, responseListener);
            WLUtils.LOG("invokeTokenRequestWithGrantCode WLAuthorizationManager");
            this.invokeTokenRequest(grantCode, listener);
        }

        //This method  is for generating the Session ID
        private void addNewSessionGlobalHeader() {
            // A new GUID is made only when no session header is registered globally, so an
            // existing header keeps its value.
            if (!WLClient.getInstance().getGlobalHeaders().Contains(WL_X_SESSION_ID_HEADER)) {
                this.wlSessionID = Guid.NewGuid().ToString();
                WLClient.getInstance().addGlobalHeader(WL_X_SESSION_ID_HEADER, wlSessionID);
            }
        }
        public void clearRegistration()
        {
            // Stored tokens and the stored and cached client id are cleared, so the next
            // getclientInstanceIdHeader call has to register again.
            WLConfig.getWLConfig().clearWLPref(OAUTH_ID_TOKEN_LABEL);
            WLConfig.getWLConfig().clearWLPref(OAUTH_ACCESS_TOKEN_LABEL);
            this.clientId = null;
            WLConfig.getWLConfig().clearWLPref(CLIENT_ID_OAUTH_LABEL);

            // The header is removed first so that addNewSessionGlobalHeader below finds it absent
            // and issues a fresh session id.
            WLClient.getInstance().removeGlobalHeader(WL_X_SESSION_ID_HEADER);
            try{
                WLOAuthCertManager.getInstance().clearDeviceCertCredentials(PROVISIONING_ENTITY_FOR_KEYS);
            }catch(Exception){
                // A failure to clear the key store is only logged; the rest of the reset still
                // completes.
                WLUtils.LOG("Unable to clear registration data from keystore.");
            }
            this.addNewSessionGlobalHeader();
        }
    }
}
