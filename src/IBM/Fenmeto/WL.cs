using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace IBM.Fenmeto
{
    /// <summary>
    /// WL class is a singleton. One instance per application.
    /// </summary>
    /// <remarks>
    /// WL class contains methods needed to manipulate the global application state.
    /// </remarks>
    public class WL
    {
        // singleton
        private static WL instance = null;

        /// <summary>
        /// Runs once per instance, so the default root URL preference is set by whichever of
        /// createInstance or getInstance first builds the singleton.
        /// </summary>
        private WL()
        {
            // sets the default root URL preference
            WLConfig.getWLConfig().setDefaultRootUrlPref();
        }

        /// <summary>
        /// Singleton. Returns the active WL instance (or creates if one doesn't exist yet).
        /// </summary>
        /// <returns>Active or new WL instance</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static WL createInstance()
        {
            // Synchronized on the type, so concurrent calls to createInstance return one shared
            // instance.
            if (instance != null)
            {
                return instance;
            }
            instance = new WL();
            return instance;
        }

        /// <summary>
        /// Singleton. Returns the active WL instance.
        /// </summary>
        /// <returns>Active or new WL instance</returns>
        public static WL getInstance()
        {
            if (instance == null)
            {
                // Also creates lazily, so either entry point may build the singleton and run the
                // constructor.
                instance = new WL();
            }
            return instance;
        }

        /// <summary>
        /// Shows a splash screen.
        /// </summary>
        public void showSplashScreen()
        {
            WLSplashScreenView.getInstance().show();
        }

        /// <summary>
        /// Hides splash screen.
        /// </summary>
        public void hideSplashScreen()
        {
            WLSplashScreenView.getInstance().hide();
        }

        /// <summary>
        /// Sets the Fenmeto server url
        /// </summary>
        /// <param name="url">The url to the Fenmeto server running the application.</param>
        public void setServerUrl(Uri url)
        {
            WLClient.getInstance().setServerUrl(url);
        }

        /// <summary>
        /// Gets the Fenmeto server url
        /// </summary>
        public Uri getServerUrl()
        {
            return WLClient.getInstance().getServerUrl();
        }

        /// <summary>
        /// Sends an action message from native to web.
        /// </summary>
        /// <param name="action">The action name that is part of actions sent from native.</param>
        public void sendActionToJS(String action)
        {
            // With null data, the action reaches the web side with no data.
            sendActionToJS(action, null);
        }

        /// <summary>
        /// Sends an action message and associated data from native to web.
        /// </summary>
        /// <param name="action">The action name that is part of actions sent from native.</param>
        /// <param name="data">A JSONObject that contains data associated with the action.</param>
        public void sendActionToJS(String action, JObject data)
        {
            // The action carries no tag, so only untagged web receivers get it. If none is
            // registered, it is cached until one is.
            WLAction wlAction = new WLAction(action, data, null);
            WLActionSender.getInstance().sendActionToJS(wlAction);
        }

        /// <summary>
        /// Adds an actions receiver.
        /// </summary>
        /// <remarks>
        /// Receives actions from the web layer.
        /// </remarks>
        /// <param name="wlActionReceiver">The receiver to be notified when an action message is received.</param>
        public void addActionReceiver(WLActionReceiver wlActionReceiver)
        {
            // Registered untagged, so this receiver gets only untagged native actions. Adding it
            // again replaces the earlier registration, and cached native actions may be delivered
            // before this returns.
            WLActionSender.getInstance().addActionReceiver(wlActionReceiver, false, /* tag */null);
        }

        /// <summary>
        /// Remove an action receiver. See addActionReceiver for details.
        /// </summary>
        /// <param name="wlActionReceiver">the receiver to remove.</param>
        public void removeActionReceiver(WLActionReceiver wlActionReceiver)
        {
            // Removes every native registration of this receiver, whatever tag it was added with.
            WLActionSender.getInstance().removeActionReceiver(wlActionReceiver, false);
        }
    }
}
