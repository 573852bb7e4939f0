/*
 * Implements handlers for realm challenges: each receives a challenge JObject through
 * handleChallenge and replies through submitChallengeAnswer, which hands the answer to the active
 * request and then clears it. The anti-XSRF handler copies the instance id into a global client
 * header and answers with null. The authenticity handler trims the challenge data and answers with
 * the result of appAuth. The device-auth handlers build an app, device and token object and submit
 * it. On authenticity failure a dialog is posted to the UI thread.
 */
using System;
using System.Linq;
using AuthWinRT;
using Windows.ApplicationModel.Store;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;

namespace IBM.Fenmeto
{
    public abstract class WLChallengeHandler : BaseChallengeHandler<JObject>
    {
        public WLChallengeHandler(String realm) : base(realm) { }

        public abstract void handleSuccess(JObject identity);
        public abstract void handleFailure(JObject error);

        /// <summary>
        /// A null answer removes this realm's expected answer from the active request instead of
        /// submitting one. Either way activeRequest is cleared afterward. Any exception from these
        /// calls is logged by its stack trace and not rethrown, including the one raised when
        /// activeRequest is null.
        /// </summary>
        public void submitChallengeAnswer(object answer)
        {
            try {
                if (answer == null) {
                    this.activeRequest.removeExpectedAnswer(this.getRealm());
                }
                else {
                    this.activeRequest.submitAnswer(this.getRealm(), answer);
                }
                this.activeRequest = null;
            } catch (Exception e) {
                WLUtils.LOG(e.StackTrace);
            }
        }
    }


    public class AntiXSRFChallengeHandler : WLChallengeHandler
    {
        private static readonly String PROTOCOL_ERROR_MESSAGE = "Application will exit because wrong JSON arrived when processing it from AntiXSRFChallengeHandler with ";
  
        public AntiXSRFChallengeHandler(string realm) : base(realm) { }
        
        public override void handleSuccess(JObject identity)
        {
            return;
        }

        public override void handleFailure(JObject error)
        {
            return;
        }
        
        public override void handleChallenge(JObject challenge)
        {
            String instanceId;
            try
            {
                // A JSON read error here becomes a FenmetoException carrying the protocol message.
                instanceId = challenge.Value<String>(WLConsts.WL_INSTANCE_ID);
                WLUtils.LOG(instanceId);
            }
            catch (JsonReaderException)
            {
                throw new FenmetoException(PROTOCOL_ERROR_MESSAGE);
            }

            // The id becomes a header on every later client request. The null answer then drops
            // this realm's expected answer rather than sending one.
            WLClient.getInstance().addGlobalHeader(WLConsts.WL_INSTANCE_ID, instanceId);
            submitChallengeAnswer(null);
        }
    }

    public class AuthenticityChallengeHandler: WLChallengeHandler
    {
        internal static String AUTH_FAIL_ID = "WLClient.authFailure";
        internal static String INIT_FAILURE_TITLE_ID = "WLClient.wlclientInitFailure";
        internal static String CLOSE_ID = "WLClient.CLOSE";

        public AuthenticityChallengeHandler(string realm) : base(realm)
        {
        }
        
        public override void handleSuccess(JObject identity)
        {
            return;
        }

        public override void handleFailure(JObject error)
        {
            try
            {
                // This only logs for native environments. Any exception here is swallowed so that
                // the dialog below is still shown.
                if (this.isNativeApp())
                {
                    WLUtils.LOG(WLMessages.getInstance().getMessage("AuthenticityChallengeHandler.NOT_SUPPORTED"));
                }
            }
            catch (Exception)
            {
            }
            try
            {
                this.createAndShowDisableDialogue(INIT_FAILURE_TITLE_ID);
            }
            catch (JsonReaderException)
            {
                throw new Exception(WLConsts.PROTOCOL_ERROR_MESSAGE);
            }
        }

        private Boolean isNativeApp()
        {
            // This is a substring test, so any environment string containing "native" counts.
            return WLConfig.getWLConfig().getEnvironment().Contains("native");
        }

        private void createAndShowDisableDialogue(String message)
        {
            // The dialog is posted to the UI dispatcher, so it appears later on the UI thread
            // while this method returns at once. Its title is the auth-failure message, its body
            // is the message looked up by the given id, and it has a single Close button.
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                WLMessages msg = WLMessages.getInstance();
                WLCustomDialog messageDialog = new WLCustomDialog();
                messageDialog.showDialog(msg.getMessage(AUTH_FAIL_ID),
                        msg.getMessage(message), null,
                        new String[] { msg.getMessage(CLOSE_ID) });});

            // Attempt to prevent sending disable request after connect fail (in useFailure)
            WLClient.getInstance().connectInProgress = false;
        }

        public override void handleChallenge(JObject challenge)
        {
            try
            {
                String instanceId = challenge.Value<String>(WLConsts.WL_INSTANCE_ID);
                String challengeData = challenge.Value<String>("WL-Challenge-Data");
                // This keeps the text before the first '+', so "abc+def" gives "abc". With no '+',
                // IndexOf returns -1 and Substring throws ArgumentOutOfRangeException, which the
                // JsonReaderException catch does not handle.
                challengeData = challengeData.Substring(0, challengeData.IndexOf('+'));

                ProccessAppAuthClass proc = new ProccessAppAuthClass();
                // The answer comes from appAuth applied to the trimmed data, the configured app id
                // and the store's app id for this app.
                string answer = proc.appAuth(challengeData, WLConfig.getWLConfig().getAppId(), CurrentApp.AppId.ToString()); 
                submitChallengeAnswer(answer);
            }
            catch (JsonReaderException)
            {
                throw new Exception(WLConsts.PROTOCOL_ERROR_MESSAGE);
            }
        }
    }

    public abstract class BaseDeviceAuthChallengeHandler : WLChallengeHandler
    {
        public BaseDeviceAuthChallengeHandler(string realm) : base(realm) { }

        /// <summary>
        /// Builds {app:{id,version}, device:{id,os,environment}, token}, with the app keys taken
        /// from WLConsts.ID and WLConsts.VERSION. It then calls onDeviceAuthDataReady directly
        /// before returning, so the subclass submits its answer on the same thread.
        /// </summary>
        protected void getDeviceAuthDataAsync(string token)
        {
            JObject deviceObject = new JObject();
            JObject appObject = new JObject();
            JObject deviceAuthObject = new JObject();
            WLClient client = WLClient.getInstance();

            appObject.Add(WLConsts.ID, client.getConfig().getAppId());
            appObject.Add(WLConsts.VERSION, client.getConfig().getApplicationVersion());

            string deviceUUID = WLDeviceAuthManager.getInstance().getDeviceUUID();
            deviceAuthObject.Add("id", deviceUUID);

            string deviceOSVersion = System.Environment.OSVersion.Version.ToString();
            deviceAuthObject.Add("os", deviceOSVersion);

            string environment = WLConfig.getWLConfig().getEnvironment();
            deviceAuthObject.Add("environment", environment);

            deviceObject.Add("app", appObject);
            deviceObject.Add("device", deviceAuthObject);
            deviceObject.Add("token", token);

            onDeviceAuthDataReady(deviceObject);
        }

        protected abstract void onDeviceAuthDataReady(JObject data);
    }

    public class NoProvisioningChallengeHandler : BaseDeviceAuthChallengeHandler
    {

        public NoProvisioningChallengeHandler(string realm) : base(realm) { }

        /// <summary>
        /// Any failure reading the token or building the data becomes a FenmetoException. JSON read
        /// errors get their own message.
        /// </summary>
        public override void handleChallenge(JObject challenge)
        {
            try
            {
                string token = challenge.Value<String>("token");
                getDeviceAuthDataAsync(token);
            }
            catch (JsonReaderException)
            {
                throw new FenmetoException("Error retrieving device data - JSON error");
            }
            catch (Exception)
            {
                throw new FenmetoException("Error retrieving device data");
            }
        }

        protected override void onDeviceAuthDataReady(JObject data)
        {
            // The answer starts as a copy of data's properties and then also holds data itself
            // under WLConsts.ID. As a result the app, device and token fields appear both at top
            // level and nested.
            JObject answer = new JObject(data);
            answer.Add(WLConsts.ID, data);
            submitChallengeAnswer(answer);
        }

        public override void handleFailure(JObject error)
        {

        }

        public override void handleSuccess(JObject identity)
        {

        }
    }
}
