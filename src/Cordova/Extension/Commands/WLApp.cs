/*
 * Cordova commands that give JavaScript access to native client state: user preferences through
 * WLConfig, the server URL through WL, and the cookies held by WLClient. Each command deserializes
 * its options as a JSON string array, acts on the shared singleton and dispatches one plugin
 * result. Cookies move between native and JS as JSON objects with name, value, domain, path and
 * expires. jsonToCookie and cookieToJson convert in each direction, and getCookies leaves out
 * secure and HTTP-only cookies.
 */
using Cordova.Extension.Commands;
using IBM.Fenmeto;
using Microsoft.Phone.Shell;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Windows;
using System.Xml.Serialization;
using WPCordovaClassLib.Cordova;
using WPCordovaClassLib.Cordova.Commands;
using WPCordovaClassLib.Cordova.JSON;

namespace Cordova.Extension.Commands
{
    public class WLApp : BaseCommand
    {
        private static WLMessages messages = WLMessages.getInstance();
        internal static readonly String RESULT_ERROR = "result:error"; // used for plugin error responses        

        public WLApp()
        {
        }

        /// <summary>
        /// Reads a user preference
        /// </summary>
        /// <param name="options"></param>
        public void readUserPref(string options)
        {
            WLUtils.LOG("readUserPref");

            String[] arguments = JsonHelper.Deserialize<string[]>(options);
            PluginResult result = null;

            // arguments[0] is the preference key, and the value found for it is passed back
            // unchanged as the result message.
            String prefValue = WLConfig.getWLConfig().readWLPref(arguments[0]);

            WLUtils.LOG("readUserPref arg[0] value " + arguments[0]);
            WLUtils.LOG("readUserPref prefValue value " + prefValue);

            result = new PluginResult(PluginResult.Status.OK, prefValue);

            DispatchCommandResult(result,"");
        }

        public void writeUserPref(string options)
        {
            WLUtils.LOG("writeUserPref");

            String[] arguments = JsonHelper.Deserialize<string[]>(options);

            WLUtils.LOG("writeUserPref arg[0] value " + arguments[0]);
            WLUtils.LOG("writeUserPref arg[1] value " + arguments[1]);

            // arguments[0] is the key and arguments[1] the value, and both must be present or
            // indexing throws before anything is written.
            WLConfig.getWLConfig().writeWLPref(arguments[0], arguments[1]);

            PluginResult result = new PluginResult(PluginResult.Status.OK);
            DispatchCommandResult(result,"");
        }       

        /// <summary>
        /// Gets the Fenmeto server url
        /// </summary>
        /// <param name="options"></param>
        public void getServerUrl(string options)
        {
            WLUtils.LOG("getServerUrl");

            String[] arguments = JsonHelper.Deserialize<string[]>(options);
            PluginResult result = null;

            // The URL comes from WLClient by way of WL, and ToString gives its text form.
            String value = WL.getInstance().getServerUrl().ToString();

            WLUtils.LOG("getServerURL arg[0] value " + arguments[0]);
            WLUtils.LOG("getServerURL return value " + value);

            result = new PluginResult(PluginResult.Status.OK, value);

            DispatchCommandResult(result,"");
        }

        // Custom code for setting Server URL
        public void setServerUrl(string options)
        {

            WLUtils.LOG("start setServerUrl");

            String[] arguments = JsonHelper.Deserialize<string[]>(options);

            WLUtils.LOG("setServerURL arg[0] value " + arguments[0]);

            // arguments[0] must be an absolute URI, or the Uri constructor throws a
            // UriFormatException before the URL is changed or any result is sent.
            WL.getInstance().setServerUrl(new Uri(arguments[0]));

            WLUtils.LOG("end setServerUrl");

            PluginResult result = new PluginResult(PluginResult.Status.OK);

            DispatchCommandResult(result,"");

        }

        /// <summary>
        /// Deletes the specified cookie from native httpwebrequest
        /// </summary>
        /// <param name="options"></param>

        public void deleteCookie(string options)
        {
            String[] arguments = JsonHelper.Deserialize<String[]>(options);
            CookieCollection cookieCollection = WLClient.getInstance().getCookies();
            // Every cookie whose name equals arguments[0] exactly and case-sensitively is marked
            // expired, not only the first. The command reports OK even when none matched.
            foreach (Cookie cookie in cookieCollection)
            {
                if (cookie.Name.Equals(arguments[0]))
                {
                    cookie.Expired = true;
                }
            }
            PluginResult result = new PluginResult(PluginResult.Status.OK);
            DispatchCommandResult(result,"");
        }

        /// <summary>
        /// Set the cookie for native httpwebrequest
        /// </summary>
        /// <param name="options"></param>
        public void setCookie(string options)
        {
            try
            {
                String[] arguments = JsonHelper.Deserialize<String[]>(options);
                // arguments[0] is the cookie as JSON text. A JsonReaderException, or an expires
                // date that cannot be read, gets the same error result as a cookie without a name
                // or value.
                Cookie cookie = jsonToCookie(WLUtils.parseResponseTextToJSON(arguments[0]));
                if (cookie == null)
                {
                    DispatchCommandResult(new PluginResult(PluginResult.Status.ERROR, RESULT_ERROR), "");
                }
                else
                {
                    WLClient.getInstance().AddCookie(cookie);
                    PluginResult result = new PluginResult(PluginResult.Status.OK);
                    DispatchCommandResult(result,"");
                }
            }
            catch (Newtonsoft.Json.JsonReaderException e)
            {
                DispatchCommandResult(new PluginResult(PluginResult.Status.ERROR, RESULT_ERROR), "");
            }
            catch (FormatException e)
            {
                DispatchCommandResult(new PluginResult(PluginResult.Status.ERROR, RESULT_ERROR), "");
            }
        }

        private Cookie jsonToCookie(JObject json)
        {
            // Keys are matched ignoring case, so {"Name":"a","VALUE":"b"} is accepted. Name and
            // value must both be present and non-null, or null is returned and setCookie reports
            // an error.
            if ((String)json.GetValue("name", StringComparison.OrdinalIgnoreCase) != null && (String)json.GetValue("value", StringComparison.OrdinalIgnoreCase) != null)
            {
                Cookie cookie = new Cookie((String)json.GetValue("name", StringComparison.OrdinalIgnoreCase), (String)json.GetValue("value", StringComparison.OrdinalIgnoreCase));
                // Domain and path are passed on as null when missing from the JSON.
                cookie.Domain = (String)json.GetValue("domain", StringComparison.OrdinalIgnoreCase);
                cookie.Path = (String)json.GetValue("path", StringComparison.OrdinalIgnoreCase);
                String expires = (String)json.GetValue("expires", StringComparison.OrdinalIgnoreCase);
                // Convert.ToDateTime parses with the current culture. A missing expires gives
                // null, which converts to DateTime.MinValue, while unreadable text throws the
                // FormatException that setCookie catches.
                cookie.Expires = Convert.ToDateTime(expires);
                return cookie;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Gets all cookies that are not defined as http_only or secure
        /// </summary>
        /// <param name="options"></param>
        public void getCookies(string options)
        {
            try
            {
                JArray json = new JArray();
                CookieCollection cookieCollection = WLClient.getInstance().getCookies();
                foreach (Cookie cookie in cookieCollection)
                {
                    // Only cookies that are neither Secure nor HttpOnly are returned, keeping
                    // those out of reach of JavaScript.
                    if (!cookie.Secure && !cookie.HttpOnly)
                    {
                        json.Add(cookieToJson(cookie));
                    }
                }

                // The result is a JSON array of cookie objects, empty when no cookie qualifies.
                DispatchCommandResult(new PluginResult(PluginResult.Status.OK, json.ToString()), "");
            }
            catch (Newtonsoft.Json.JsonReaderException e)
            {
                DispatchCommandResult(new PluginResult(PluginResult.Status.ERROR, RESULT_ERROR), "");
            }
        }

        private JObject cookieToJson(Cookie cookie)
        {
            JObject outputObject = new JObject();

            outputObject.Add("name", cookie.Name);
            outputObject.Add("value", cookie.Value);
            outputObject.Add("domain", cookie.Domain);
            outputObject.Add("path", cookie.Path);       //path on server
            // Expires is added as a DateTime, so it is written in Json.NET's date format rather
            // than as the text setCookie read.
            outputObject.Add("expires", cookie.Expires);


            return outputObject;
        }
        
    }
}
