using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using WPCordovaClassLib.Cordova.Commands;
using WPCordovaClassLib.Cordova.JSON;
using WPCordovaClassLib.Cordova;
using IBM.Fenmeto;
using Newtonsoft.Json;
namespace Cordova.Extension.Commands
{
    public class WLAuthorizationManagerPlugin : BaseCommand
    {
        static private WLMessages messages = WLMessages.getInstance();

       /// <summary>
       /// This function returns a cached Authorization header.
       /// Can be used instead of using WLResourceRequest.
       /// </summary>
        public void getCachedAuthorizationHeader(string options)
        {
            String header = WLAuthorizationManager.getInstance().getCachedAuthorizationHeader();
            PluginResult result;
            result = new PluginResult(PluginResult.Status.OK, header);
            this.DispatchCommandResult(result);
        }
        /// <summary>
        /// Obtain the instance Id. 
        /// Can be attached to WLResourceRequest if
        /// dynamic registration is used.
        /// </summary>
        public void getClientInstanceIdHeader(string options)
        {
            WLResponseListener listener = new ClientInstanceIdResponseListener(this);
            WLAuthorizationManager.getInstance().getclientInstanceIdHeader(listener);
        }

        /// <summary>
        /// Success always reports getClientId() rather than the response text, so both the cached
        /// path and the registration path return the same value.
        /// </summary>
        public class ClientInstanceIdResponseListener : BaseCommand, WLResponseListener
        {
            WLAuthorizationManagerPlugin plugin;
            public ClientInstanceIdResponseListener(WLAuthorizationManagerPlugin plugin)
            {
                this.plugin = plugin;
            }
            public void onSuccess(WLResponse res)
            {
                PluginResult result;
                result = new PluginResult(PluginResult.Status.OK, WLAuthorizationManager.getInstance().getClientId());
                plugin.DispatchCommandResult(result);

            }
            public void onFailure(WLFailResponse res)
            {
                PluginResult result;
                result = new PluginResult(PluginResult.Status.ERROR, res.getErrorMsg());
                plugin.DispatchCommandResult(result);

            }
        }

        /// <summary>
        /// Fetch the access token from the auth server using the grant code.
        /// If succesful, the Authorization framework will keep the token and
        /// attach it to any subsequent HTTP requests. 
        /// </summary>
        
        public void invokeTokenRequestWithGrantCode(string options)
        {
            // Only the first element is read, and it is used as the grant code.
            string[] param = JsonHelper.Deserialize<string[]>(options);//the string array will always contain one element only as we call with just one JSON argument.
            WLAuthorizationManager.getInstance().invokeTokenRequestWithGrantCode(param[0],new ListenerGrantCode(this));
        }

        private class ListenerGrantCode : BaseCommand, WLResponseListener
        {
            WLAuthorizationManagerPlugin plugin;
            public ListenerGrantCode( WLAuthorizationManagerPlugin plugin)
            {
                this.plugin = plugin;
            }
            public void onSuccess(WLResponse response)
            {
                    // The reply is the header built from the tokens just stored, or an empty
                    // string if the server returned no id token.
                    PluginResult  result=new PluginResult(PluginResult.Status.OK, WLAuthorizationManager.getInstance().getCachedAuthorizationHeader());
                    plugin.DispatchCommandResult(result);
            }

            public void onFailure(WLFailResponse response)
            {
                // The error reply carries the failure's response text, not its error message.
                PluginResult result = new PluginResult(PluginResult.Status.ERROR, response.getResponseText());
                plugin.DispatchCommandResult(result);
            }
        }

        /// <summary>
        /// Obtains the application installation id.
        /// Can be attached to WLResourceRequest.
        /// </summary>
        
        public void getClientId(string options)
        {
            PluginResult result;
            result = new PluginResult(PluginResult.Status.OK, WLAuthorizationManager.getInstance().getClientId());
            this.DispatchCommandResult(result);
        }

       /// <summary>
        ///  Obtains the Fenmeto session id. 
        ///  Can be used instead of WLResourceRequest
        /// </summary>

        public void getWlSessionId(string options)
        {
            PluginResult result;
            result = new PluginResult(PluginResult.Status.OK, WLAuthorizationManager.getInstance().getWlSessionId());
            this.DispatchCommandResult(result);
        }

        /// <summary>
        /// Obtains the user identity from the ID token
        /// </summary>
        
        public void getUserIdentity(string options)
        {

            PluginResult result;
            Newtonsoft.Json.Linq.JObject uIdentity;
            uIdentity = WLAuthorizationManager.getInstance().getUserIdentity();
            // When there is no id token or the claim is absent, null is serialized as the string
            // "null".
            result = new PluginResult(PluginResult.Status.OK, JsonConvert.SerializeObject(uIdentity));
            this.DispatchCommandResult(result);
            
        }

        /// <summary>
        /// Obtains the device identity from the ID token
        /// </summary>
        
        public void getDeviceIdentity(string options)
        {
            PluginResult result;
            Newtonsoft.Json.Linq.JObject dIdentity;
            dIdentity = WLAuthorizationManager.getInstance().getDeviceIdentity();
            result = new PluginResult(PluginResult.Status.OK, JsonConvert.SerializeObject(dIdentity));
            this.DispatchCommandResult(result);
          
        }

        /// <summary>
        /// Obtains the application identity from the ID token
        /// </summary>
        
        public void getAppIdentity(string options)
        {
            PluginResult result;
            Newtonsoft.Json.Linq.JObject aIdentity;
            aIdentity = WLAuthorizationManager.getInstance().getAppIdentity();
            result = new PluginResult(PluginResult.Status.OK, JsonConvert.SerializeObject(aIdentity));
            this.DispatchCommandResult(result);
            
        }

        /// <summary>
        /// Sets the persistence policy for tokens. NEVER means that even if tokens are received they do not get persisted on the device.
        /// ALWAYS means they are persisted on the device.
        /// </summary>

        public void setAuthorizationPersistencePolicy(string options)
        {
            String[] param = JsonHelper.Deserialize<string[]>(options);//the string array will always contain one element only as we call with just one JSON argument.
            string theErrorStr = "";
            // Matching ignores case. Any other value falls back to NEVER, which clears the
            // persisted tokens, and the command still returns OK with an explanatory message.
            switch (param[0].ToUpper())
            {
                case "NEVER":
                    WLAuthorizationManager.getInstance().setAuthPersistencePolicy(WLAuthorizationPersistencePolicy.NEVER);
                    break;
                case "ALWAYS":
                    WLAuthorizationManager.getInstance().setAuthPersistencePolicy(WLAuthorizationPersistencePolicy.ALWAYS);
                    break;
                default:
                    WLAuthorizationManager.getInstance().setAuthPersistencePolicy(WLAuthorizationPersistencePolicy.NEVER);
                    theErrorStr = "The specified persistence policy is not supported. Reverting to WLAuthorizationPersistencePolicyNever";
                    break;
            }

            PluginResult result = new PluginResult(PluginResult.Status.OK, theErrorStr);
            this.DispatchCommandResult(result);


        }

        /// <summary>
        /// Delete all auth data, including tokens and app id.
        /// This will require the device to be registered again.
        /// </summary>

        public void deleteAllAuthData(string options) 
        {
            // This removes the client id and certificate credentials, so the next
            // getClientInstanceIdHeader call registers again. A new session id is also issued.
            WLAuthorizationManager.getInstance().clearRegistration();
            PluginResult result;
            result = new PluginResult(PluginResult.Status.OK);
            this.DispatchCommandResult(result);
        }

        /// <summary>
        /// Obtains the application signed client id 
        /// </summary>

        public void getWlSignedClientId(string options) 
        {

            PluginResult result;
            result = new PluginResult(PluginResult.Status.OK, WLAuthorizationManager.getInstance().getSignedClientId());
            this.DispatchCommandResult(result);
            
        }
        
        /// <summary>
        /// Delete the persisted tokens.
        /// </summary>
        public void deleteTokens(string options) 
        {

            WLAuthorizationManager.getInstance().deleteTokens();
            PluginResult result;
            result = new PluginResult(PluginResult.Status.OK);
            this.DispatchCommandResult(result);
            
        }


    }
}
