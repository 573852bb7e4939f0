using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace IBM.Fenmeto
{
	/// <summary>
	/// Contains Fenmeto configuration properties
	/// read from the application's properties file and preferences.
	/// 
	/// You can obtain an instance of this class by calling WLConfig.getWLConfig()
	/// </summary>
	public class WLConfig
	{

		private Properties wlProperties;
		private static WLConfig wlConfig = null;
		WLMessages msg = WLMessages.getInstance();
		
		/// <summary>
		/// Constructor to read the local properties file (fenmeto.properties)
		/// </summary>
		private WLConfig()
		{
			// Any failure to find or parse the bundled file surfaces here as a FenmetoException,
			// so the first getWLConfig call is where a bad package shows up.
			wlProperties = new Properties(WLConsts.WL_CLIENT_PROPS_NAME);
		}
		
		/// <summary>
		/// To obtain an instance of WLCONFIG
		/// </summary>       
		/// <returns>Returns an instance of WLConfig</returns>
		public static WLConfig getWLConfig()
		{
			// Lazy singleton with no locking, so two threads calling this together can each
			// construct an instance and each read the properties file.
			if (wlConfig == null)
			{
				wlConfig = new WLConfig();
			}
			return wlConfig;
		}

		/// <summary>
		/// To determine Fenmeto Server Protocol which is being used by this Application
		/// </summary>
		/// <returns>The protocol used to reach the Fenmeto Server</returns>
		public string getProtocol()
		{
			// A URL saved in app storage wins over the file values; the property is consulted only
			// when there is no URL or it cannot be parsed as an absolute Uri.
			string url = getRootURL();
			string protocol;

			if (url != null) {
				try {
					Uri uri = new Uri(url);
					protocol = uri.Scheme;
				} catch (UriFormatException) {
					if (wlProperties.get(WLConsts.WL_SERVER_PROTOCOL) == null)
					{
						throw new FenmetoException(msg.getMessage("WLConfig.WL_SERVER_PROTOCOL_NOT_FOUND"));
					}
					protocol = wlProperties.get(WLConsts.WL_SERVER_PROTOCOL);
				}
			} else {
				if (wlProperties.get(WLConsts.WL_SERVER_PROTOCOL) == null)
				{
					throw new FenmetoException(msg.getMessage("WLConfig.WL_SERVER_PROTOCOL_NOT_FOUND"));
				}
				return wlProperties.get(WLConsts.WL_SERVER_PROTOCOL);
			}
			return protocol;
		}

		/// <summary>
		/// To determine Fenmeto Server Host which is being used by this Application
		/// </summary>
		/// <returns>The IP address or the host name on which the Fenmeto Server is running</returns>
        public string getHost()
		{
			string url = getRootURL();
			string host;
			if (url != null) {
				try {
					Uri uri = new Uri(url);
					host = uri.Host;
				} catch (UriFormatException) {
					if (wlProperties.get(WLConsts.WL_SERVER_HOST) == null)
					{
						throw new FenmetoException(msg.getMessage("WLConfig.WLHOST_NOT_FOUND"));
					}
					host = wlProperties.get(WLConsts.WL_SERVER_HOST);
				}
			} else {
				if (wlProperties.get(WLConsts.WL_SERVER_HOST) == null)
				{
					throw new FenmetoException(msg.getMessage("WLConfig.WLHOST_NOT_FOUND"));
				}
				return wlProperties.get(WLConsts.WL_SERVER_HOST);
			}
			return host;
		}
		
		/// <summary>
		/// To determine Fenmeto Server Port which is being used by this Application
		/// </summary>
		/// <returns>The Port number on which the Fenmeto Server is running</returns>
		public string getPort()
		{
			string url = getRootURL();
			string port;
			if (url != null) {
				try {
					Uri uri = new Uri(url);
					port = uri.Port.ToString();
				} catch (UriFormatException) {
					if (wlProperties.get(WLConsts.WL_SERVER_PORT) == null)
					{
						throw new FenmetoException(msg.getMessage("WLConfig.WL_SERVER_PORT_NOT_FOUND"));
					}
					port = wlProperties.get(WLConsts.WL_SERVER_PORT);
				}
			} else {
				if (wlProperties.get(WLConsts.WL_SERVER_PORT) == null)
				{
					throw new FenmetoException(msg.getMessage("WLConfig.WL_SERVER_PORT_NOT_FOUND"));
				}
				return wlProperties.get(WLConsts.WL_SERVER_PORT);
			}
			return port;
		}
		
		/// <summary>
		/// To determine Fenmeto Platform Version which is being used by this Application
		/// </summary>
		/// <returns>The Platform Version number</returns>
        public string getPlatformVersion()
        {
			if (wlProperties.get(WLConsts.WL_PLATFORM_VERSION) == null) {
				throw new FenmetoException(msg.getMessage("WLConfig.WL_PLATFORMVERSION_NOT_FOUND"));
			}
			return wlProperties.get(WLConsts.WL_PLATFORM_VERSION);
        }

        /// <summary>
        /// To determine Fenmeto Server Context which is being used by this Application
        /// </summary>
        /// <returns>The Context on which the Fenmeto Server is running</returns>
		public string getContext()
		{
			string url = getRootURL();
			string context;
			if (url != null) {
				try {
					Uri uri = new Uri(url);
					// PathAndQuery is "/" for a bare host, so a URL without a context returns "/"
					// rather than an empty string.
					context = uri.PathAndQuery;
				} catch (UriFormatException) {
					if (wlProperties.get(WLConsts.WL_SERVER_CONTEXT) == null)
					{
						throw new FenmetoException(msg.getMessage("WLConfig.WL_SERVER_CONTEXT_NOT_FOUND"));
					}
					context = wlProperties.get(WLConsts.WL_SERVER_CONTEXT);
				}
			} else {
				if (wlProperties.get(WLConsts.WL_SERVER_CONTEXT) == null) {
					throw new FenmetoException(msg.getMessage("WLConfig.WL_SERVER_CONTEXT_NOT_FOUND"));
				}
				return wlProperties.get(WLConsts.WL_SERVER_CONTEXT);
			}
			return context;
		}

        /// <summary>
        /// To determine Application ID for this Application
        /// </summary>
        /// <returns>The Application ID</returns>
        public string getAppId()
        {
			if (wlProperties.get(WLConsts.WL_APP_ID) == null) {
				throw new FenmetoException(msg.getMessage("WLConfig.WL_APP_ID_NOT_FOUND"));
			}
			return wlProperties.get(WLConsts.WL_APP_ID);
        }

        /// <summary>
        /// To determine Application Version for this Application
        /// </summary>
        /// <returns>The Application Version</returns>
        public string getApplicationVersion()
        {
			if (wlProperties.get(WLConsts.WL_APP_VERSION) == null) {
				throw new FenmetoException(msg.getMessage("WLConfig.WL_APP_VERSION_NOT_FOUND"));
			}
			return wlProperties.get(WLConsts.WL_APP_VERSION);
        }

		public string getDirectUpdatePublicKey()
		{
			if (wlProperties.get(WLConsts.WL_DIRECT_UPDATE_PUBLIC_KEY) == null) {
				// A missing key yields an empty string rather than an exception, so callers must
				// treat "" as no key configured.
				return "";
			}
			return wlProperties.get(WLConsts.WL_DIRECT_UPDATE_PUBLIC_KEY);
		}

		/// <summary>
		/// To determine Fenmeto environment for this Application
		/// </summary>
		/// <returns>The Fenmeto environment</returns>
		public string getEnvironment()
		{
			if (wlProperties.get(WLConsts.WL_ENVIRONMENT) == null) {
				throw new FenmetoException(msg.getMessage("WLConfig.WL_ENVIRONMENT_NOT_FOUND"));
			}
			return wlProperties.get(WLConsts.WL_ENVIRONMENT);
		}

		/// <summary>
		/// To determine Fenmeto Root URL for this Application
		/// </summary>
		/// <returns>Scheme :// Host: Port + Context</returns>
		public string getRootURL()
		{
			//First check URL preferences
			string rootURL = readWLPref(WLConsts.WL_SERVER_URL);
			// readWLPref returns null only when the key is absent; a stored empty string is
			// returned as is and the default is not built.
			if (rootURL == null) { //Not found
				rootURL = getDefaultRootUrl();
			}
			
			return rootURL;
		}

		/// <summary>
		/// Returns Application URL String for this application
		/// </summary>
		/// <returns>AppURL As String</returns>
		public string getAppURL() {
			try {
				return getRootURL() + "/apps/services/api/" + getAppId() + "/" + getEnvironment() + "/";
			} catch (UriFormatException e) {
				FenmetoException ex = new FenmetoException(e);
				throw ex;
			}
		}

		/// <summary>
		/// checks if the close button needs to be hide on the alert dialogue for
		/// remote disable
		/// </summary>
		/// <returns>boolean value of isHideCloseButtonOnRemoteDisableDialogue</returns>
		public bool isHideCloseButtonOnRemoteDisableDialogue() {
			// Only the text "true", in any letter case, counts; any other value or a missing key
			// gives false.
			if (wlProperties.get(WLConsts.WL_IS_HIDE_CLOSE_BUTTON) != null &&
					wlProperties.get(WLConsts.WL_IS_HIDE_CLOSE_BUTTON).Equals("true", StringComparison.InvariantCultureIgnoreCase)){
				return true;
			}
			return false;
		}
		
		
		/// <summary>
		/// To determine the Windows push notification service name that we are currently listening for
		/// </summary>
		/// <returns>the configured service name, or null if none is configured</returns>
		public string getMPNSServiceName()
		{

			if (wlProperties.get (WLConsts.WL_SERVICE_NAME) == null) {
				return null;
			}

			return wlProperties.get(WLConsts.WL_SERVICE_NAME);
		}

		/// <summary>
		/// Gets an array representing the preferred languages and locales of the user.
		/// This information is read from the properties file and
		/// represented by a comma-separated list of locales and languages.
		/// </summary>
		/// <returns>An array representing the preferred languages and locales of the user</returns>
		public string[] getLanguagePrefs()
		{
			if (wlProperties.get (WLConsts.WL_LANGUAGE_PREFS) == null) {
				return null;
			}

			string languagePref = wlProperties.get(WLConsts.WL_LANGUAGE_PREFS);
            // Example: "en-US, fr ,de" gives ["en-US", "fr", "de"]; an empty value gives one empty
            // entry, not an empty array.
            string[] languagePrefs = languagePref.Split(',');

            for (int i = 0; i < languagePrefs.Length; i++)
            {
                languagePrefs[i] = languagePrefs[i].Trim();
            }

			return languagePrefs;
		}

		public void setInProgressChecksumPref(long currentChecksum){
            IsolatedStorageSettings wlPreferences = IsolatedStorageSettings.ApplicationSettings;
            try
            {
                // Reading a missing key throws KeyNotFoundException, which is the path that adds
                // the key and saves it.
                string value = wlPreferences["checksumvalue"].ToString();
                if (value == null)
                {
                    wlPreferences.Add("checksumvalue", currentChecksum);
                    wlPreferences.Save();
                }
                else
                {
                    // Replacing an existing value does not call Save, so it is written out only
                    // when the settings are saved elsewhere.
                    wlPreferences["checksumvalue"] = currentChecksum;
                }
                
            }
            catch (KeyNotFoundException)
            {
                wlPreferences.Add("checksumvalue", currentChecksum);
                wlPreferences.Save();
            }
		}

		public string getInProgressCehcksumPref(){

            IsolatedStorageSettings wlPreferences = IsolatedStorageSettings.ApplicationSettings;
            try
            {
                string checksumvalue = wlPreferences["checksumvalue"].ToString();
                return checksumvalue;
            }
            catch (KeyNotFoundException)
            {
                // "0" stands for no checksum recorded.
                return "0";
            }
		}

        /// <summary>
        /// To set the Fenmeto Server URL for this Application.
        /// </summary>
        /// <param name="url">The Fenmeto Root URL</param>
        public void setServerUrl(string url)
        {
            writeWLPref(WLConsts.WL_SERVER_URL, url);
        }

        /// <summary>
        /// To get the Fenmeto Server URL stored in the preferences.
        /// </summary>
        /// <param name="prefName">The name of the preference holding the URL</param>
        public string getServerUrl(string prefName)
        {
            WLUtils.LOG("Inside WLConfig.getServerURL - prefName " + prefName);
            return readWLPref(prefName);
        }

        /// <summary>
        /// Put the fenmeto server url in wl shared preferences
        /// </summary>
        public void setDefaultRootUrlPref()
        {
            // Stores the URL built from the file under its own key, apart from any URL saved
            // through setServerUrl.
            writeWLPref("WLDefaultServerURL", getDefaultRootUrl());
        }

        /// <summary>
        /// Returns the root URL with the configured settings (protocol, host, port
        /// and context)
        /// </summary>
        /// <returns>the default root URL as String</returns>
        private string getDefaultRootUrl() {
            // Missing protocol falls back to "http"; missing port and a context of "" or "/" are
            // left out of the URL.
            string protocol = WLUtils.isStringEmpty(getDefaultProtocol()) ? "http" : getDefaultProtocol();
            string port =  WLUtils.isStringEmpty(getDefaultPort()) ? "" : ":" + getDefaultPort();
            string context = WLUtils.isStringEmpty(getDefaultServerContext())
                        || (getDefaultServerContext().Equals("/")) ? ""
                            : getDefaultServerContext();
            WLUtils.LOG("getDefaultRootUrl " + getDefaultProtocol() + "," + getDefaultHost() + "," + port + "," + context);
            // Host is the only part with no fallback; without it no root URL can be built.
            if(getDefaultHost()==null)
            {
                throw new FenmetoException(msg.getMessage("WLConfig.WLHOST_NOT_FOUND"));
            }
            string rootUrl = protocol + "://" + getDefaultHost() + port + context;
            WLUtils.LOG("getDefaultRootUrl " + getDefaultProtocol() + "," + getDefaultHost() + "," + port + "," + context);
            if(rootUrl.EndsWith("/"))
                rootUrl = rootUrl.Substring(0, rootUrl.Length - 1);
            return rootUrl;
        }

        private string getDefaultPort()
        {
            return wlProperties.get(WLConsts.WL_SERVER_PORT);
		}


        private string getDefaultHost()
        {
            return wlProperties.get(WLConsts.WL_SERVER_HOST);
        }
        
        private string getDefaultProtocol()
        {
            return wlProperties.get(WLConsts.WL_SERVER_PROTOCOL);
        }

        private string getDefaultServerContext()
        {
            return wlProperties.get(WLConsts.WL_SERVER_CONTEXT);
        }
        
        public void writeWLPref(string prefName, string prefValue)
        {
            IsolatedStorageSettings wlPreferences = IsolatedStorageSettings.ApplicationSettings;

            // Setting by name adds a missing preference and replaces an existing one, a stored null
            // included; either way the settings are saved.
            wlPreferences[prefName] = prefValue;
            wlPreferences.Save();
        }

		//read preference using dictionary object, null if key is not present
        public string readWLPref(string prefName)
        {
            IsolatedStorageSettings wlPreferences = IsolatedStorageSettings.ApplicationSettings;

            try
            {
                // Values are stored as objects, so ToString gives the text form of whatever was
                // saved under this key; a stored null reads as null.
                string value = wlPreferences[prefName]?.ToString();
                return value;
            }
            catch (KeyNotFoundException)
            {
                WLUtils.LOG("readWLPref KeyNotFoundException");
                return null;
            }
        }

        public void clearWLPref(string prefName)
        {
            IsolatedStorageSettings wlPreferences = IsolatedStorageSettings.ApplicationSettings;
            try
            {
                // Remove returns false for an absent key, so clearing a missing preference is a
                // no-op.
                wlPreferences.Remove(prefName);
            }
            catch (KeyNotFoundException)
            {
                WLUtils.LOG("clearWLPref KeyNotFoundException");
            }
        }
	}
}
