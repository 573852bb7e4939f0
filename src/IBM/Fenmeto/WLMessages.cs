using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Localized messages supplier.
    /// 
    /// Singleton class. Reads all messages supplied with IBM MobileFirst Platform SDK
    /// at intialization. Provides the localized message for a given message key to
    /// the rest of the SDK.
    /// </summary>
    class WLMessages
    {
        // Instance of the Singleton
        private static WLMessages instance = null;
        private String resolvedLanguage;

        private static Dictionary<string, string> messages = new Dictionary<string, string>();

        /// <summary>
        /// Constructor that reads the message keys from the property file in the 
        /// Resource folder.
        /// </summary>
        private WLMessages()
        {
            // Updates the messages dictionary with all the messages 
            String[] msgArr = Resource.messages_properties.Split('\n');
            // Each line is a key=value entry; blank lines and lines starting with the comment
            // marker are skipped.
            foreach (String entry in msgArr)
            {
                if (!string.IsNullOrWhiteSpace(entry) && !entry.StartsWith(WLConsts.HASH))
                {

                    // Splits on the first '=' only, so for "a=b=c" the stored value is "b=c".
                    String[] keyValue = entry.Split(new char[] { '=' }, 2);
                    if (keyValue.Length >= 2)
                    {
                        // Add throws on a repeated key, so a duplicate entry in the properties
                        // text stops construction.
                        messages.Add(keyValue[0], keyValue[1].TrimEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Get the instance of WLMessages
        /// </summary>
        /// <returns>Singleton instance of WLMessages</returns>
        internal static WLMessages getInstance()
        {
            // Locked, so two threads entering together do not each build an instance and add the
            // same keys to the shared dictionary.
            lock (messages)
            {
                if (instance == null)
                {
                    instance = new WLMessages();
                }
            }
            return instance;
        }

        /// <summary>
        /// Get the localized message for a given message key by searching the loaded 
        /// message dictionary
        /// </summary>
        /// <param name="key">Message key used for lookup</param>
        /// <returns>The localized message if lookup succeeded, or else returns the
        ///  message key</returns>
        internal String getMessage(String key)
        {
            try
            {
                // The lookup is guarded by ContainsKey, so an unknown key comes back unchanged as
                // the message.
                if (messages.ContainsKey(key))
                {
                    return messages[key];
                }
                else
                {
                    return key;
                }
            }
            catch (KeyNotFoundException)
            {
                return key;
            }
        }

        /// <summary>
        /// Get the message for a given key by searching the message dictionaries for the given language.
        /// </summary>
        /// <param name="key"> key for lookup of message</param>
        /// <param name="fileSuffix">Language to use for lookup</param>
        /// <returns>Message for the key </returns>
        private string getMessageForKey(string key, string fileSuffix)
        {
            try
            {
                String Key = "IBM.Fenmeto.Resources.messages";
                // English is served by the base resource with no suffix; any other tag picks a
                // satellite name such as messages_fr. The comparison ignores case, so "EN-US" also
                // maps to the base.
                if (!(fileSuffix.Equals("en", StringComparison.OrdinalIgnoreCase) || (fileSuffix.Equals("en-us", StringComparison.OrdinalIgnoreCase))))
                {
                    Key = Key + "_" + fileSuffix;
                }
                ResourceManager rm = new ResourceManager(Key, Assembly.GetExecutingAssembly());
                // A resource set without the key counts as missing, so the next language is tried.
                return rm.GetString(key) ?? throw new MissingManifestResourceException(key);
            }
            catch (MissingManifestResourceException mmre)
            {
                throw mmre;
            }
        }
        /// <summary>
        /// Get the localized message for a given message key by searching the loaded 
        /// message dictionary for the approriate language.
        /// </summary>
        ///  <remarks>
        /// Based on the list of managed language locales supplied by the app, looks for the 
        ///  message in the appropriation language file.
        ///  If the language does not exist or no language is  supplied, default to locale message.
        ///  If still cannot find the locale, default to message.properties
        /// </remarks>
        /// <param name="key">Message key used for lookup</param>
        /// <returns>The localized message if lookup succeeded, or else returns the
        ///  message key</returns>
        internal string getGlobalizedMesage(String key)
        {
            // The last language that was attempted is reused on later calls, so later lookups skip
            // negotiation while that resource set still loads.
            if (resolvedLanguage != null)
            {
                try
                {
                    return (getMessageForKey(key, resolvedLanguage));
                }
                catch (MissingManifestResourceException e) { }
            }

            CultureInfo locale = Thread.CurrentThread.CurrentCulture;
            string[] languagePreferences = WLConfig.getWLConfig().getLanguagePrefs();
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            string currentCultureString = currentCulture.ToString();
            string currentCultureTwoChar = currentCulture.TwoLetterISOLanguageName;

            // A null list, or a list holding one empty string, means the app states no preference;
            // this assumes a non-null list has at least one element.
            if ((languagePreferences == null) || ((languagePreferences[0].Equals("")) && languagePreferences.Length == 1))
            {
                try
                {
                    resolvedLanguage = currentCulture.ToString();
                    return (getMessageForKey(key, resolvedLanguage));
                }
                catch (MissingManifestResourceException e) { }

                try
                {
                    resolvedLanguage = currentCultureTwoChar;
                    return (getMessageForKey(key, resolvedLanguage));
                }
                catch (MissingManifestResourceException e) { }
                try
                {
                    resolvedLanguage = "en";
                    return (getMessageForKey(key, resolvedLanguage));
                }
                catch (MissingManifestResourceException e) { }
                return ("");
            }

            else
            {
                // The full device culture is used only when the app lists it exactly, ignoring
                // case.
                if (languagePreferences.Contains(currentCultureString, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        resolvedLanguage = currentCulture.ToString();
                        return (getMessageForKey(key, resolvedLanguage));
                    }
                    catch (MissingManifestResourceException e) { }
                }
                
                // Otherwise the device language is used when any preference starts with it, so
                // preferences "en-us" and "de-de" let an "en" device use "en".
                if (languagePrefsHasLanguage(languagePreferences, locale))
                {
                    try
                    {
                        resolvedLanguage = locale.TwoLetterISOLanguageName;
                        return (getMessageForKey(key, resolvedLanguage));
                    }
                    catch (MissingManifestResourceException e) { }
                }

                // The preferences are tried in order and the first one whose resources load wins.
                for (int i = 0; i < languagePreferences.Length; i++)
                {
                    try
                    {
                        resolvedLanguage = languagePreferences[i];
                        return (getMessageForKey(key, resolvedLanguage));
                    }
                    catch (MissingManifestResourceException e) { }
                }
                try
                {
                    resolvedLanguage = "en";
                    return (getMessageForKey(key, resolvedLanguage));
                }
                catch (MissingManifestResourceException e) { }
                return ("");
            }
        }



        /// <summary>
        /// Returns true if the language prefs contains an entry that matches the locale.
        /// For example, if the language prefs contains "en-us", "en-ca", "de-de", then 
        /// the result is true for an "en" locale.
        /// </summary>
        /// <param name="languagePrefs"> supplied Fenmeto managed language prefs</param>
        /// <param name="locale">device language locale</param>
        /// <returns>True if the current device language matches language managed prefs</returns>
        private Boolean languagePrefsHasLanguage(string[] languagePrefs, CultureInfo locale)
        {
            // This is a prefix test with no separator check, so a two-letter code matches any
            // preference that merely starts with those letters.
            string currentLang = locale.TwoLetterISOLanguageName.ToLower();

            foreach (string language in languagePrefs)
            {
                if (language.ToLower().IndexOf(currentLang) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get the localized message for a given message key with the provided set
        /// of values. (String replacement attributes are still denoted by {#} )
        /// </summary>
        /// <param name="key">Message key used for lookup</param>
        /// <param name="values">Values that are positionally 'inserted' into the message
        ///  where applicable.</param>
        /// <returns>The localized message with substituted values if lookup succeeded,
        ///  or else returns the message key</returns>
        internal String getMessage(String key, params String[] values)
        {
            try
            {
                // A message from the loaded dictionary is filled with String.Format, so
                // placeholders are {0}, {1} and so on; a placeholder index beyond the supplied
                // values makes Format throw.
                if (messages.ContainsKey(key))
                {
                    return String.Format(getMessage(key), values);
                }
                else
                {
                    return key;
                }
            }
            catch (KeyNotFoundException)
            {
                return key;
            }

        }
    }
}
