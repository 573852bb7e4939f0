/*
 * Lets JavaScript send HTTP requests natively and receive the replies. send passes the JSON
 * argument array, this plugin as listener and the caller's callback id to the shared
 * WLNativeXHRSender. The sender later calls onResponse with that callback id, which packs status,
 * status text, body and headers into one JSON result for that callback. The global header commands
 * forward JSON header objects to the same shared sender rather than keeping them on this plugin.
 */
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using WPCordovaClassLib.Cordova;
using WPCordovaClassLib.Cordova.Commands;
using WPCordovaClassLib.Cordova.JSON;

namespace Cordova.Extension.Commands
{
    public class WLNativeXHRPlugin : BaseCommand, HttpPostListener
    {
        private WLNativeXHRSender sender;
        private IBM.Fenmeto.WLMessages msg = IBM.Fenmeto.WLMessages.getInstance();

        public WLNativeXHRPlugin()
        {
            this.sender = WLNativeXHRSender.getInstance();
        }

        /**
         * JS calls to send an HTTP request. The current callbackid is passed along, so the response
         * is delivered to the javascript callback that issued the request.
         */
        public void send(string options)
        {
            doSend(options, this.CurrentCommandCallbackId);
        }


        /**
         * Adds global http headers to the http request
         */
        public void addGlobalHeader(string options)
        {
            String[] arguments = JsonHelper.Deserialize<String[]>(options);

            try
            {
                // arguments[0] is header JSON text. Only ArgumentNullException is caught and
                // logged, so other parse errors propagate to the caller.
                sender.addGlobalHeader(WLUtils.parseResponseTextToJSON(arguments[0]));
            }
            catch (ArgumentNullException e)
            {
                WLUtils.LOG("[NativeXHRSender] addGlobalHeader - " + e.Message);
            }
        }

        /**
         * Removes a global http header
         */
        public void removeGlobalHeader(string options)
        {
            String[] arguments = JsonHelper.Deserialize<String[]>(options);
            try
            {
                sender.removeGlobalHeader(WLUtils.parseResponseTextToJSON(arguments[0]));
            }
            catch (ArgumentNullException e)
            {
                WLUtils.LOG("[NativeXHRSender] removeGlobalHeader - " + e.Message);             
            }
        }

        /**
         * gets global http headers
         */
        public void getGlobalHeaders(string options)
        {
            string globalHeaders = sender.getGlobalHeaders();
            DispatchCommandResult(new PluginResult(PluginResult.Status.OK, globalHeaders), "");
        }



        //////////////////////////////////////////////////////////////

        private void doSend(string options, string callbackid)
        {
            String[] args = JsonHelper.Deserialize<String[]>(options);

            sender.sendRequest(args, this, callbackid);
        }

        public void onResponse(int statusCode, string statusText, string responseText, WebHeaderCollection header, string callbackid)
        {
            try
            {
                JObject jsonResult = new JObject();

                // A body containing ":ErrorCondition" is cut before the marker, and the prefix
                // becomes both wlFailureStatus and responseText. For
                // "AUTH_FAILED:ErrorCondition..." both become "AUTH_FAILED".
                if (responseText != null && responseText.Contains(":ErrorCondition"))
                {
                    responseText = responseText.Substring(0, responseText.IndexOf(":ErrorCondition"));
                    jsonResult.Add("wlFailureStatus", responseText);
                }

                // Fix for OAuth authentication redirection
                // do not follow the redirect; return the redirection URL back to the application
                // so the application can handle it
                if (statusCode == 307)
                {
                    // A 307 is reported as the 2xx code 222 with a fixed status text, and the
                    // Location header is placed in wlFailureStatus for the JavaScript side to
                    // follow.
                    statusCode = 222;
                    statusText = "wl-oauth-prevent-redirect";
                    jsonResult.Add("wlFailureStatus", header["Location"]);
                }

                jsonResult.Add("status", statusCode);

                jsonResult.Add("statusText", statusText);

                jsonResult.Add("responseText", responseText);

                JObject headerJSON = new JObject();
                if (header != null)
                {
                    // Names are compared lower-cased, so any header whose name contains
                    // set-cookie, in any letter case, is left out of the result.
                    for (int i = 0; i < header.AllKeys.Length; i++)
                    {
                        // do not send SetCookieHeader
                        if (!header.AllKeys[i].ToLower().Contains("set-cookie"))
                        {
                            WLUtils.LOG("response: " + header.AllKeys[i] + " : " + header[header.AllKeys[i]]);
                            headerJSON.Add(header.AllKeys[i], header[header.AllKeys[i]]);
                        }
                    }
                }

                jsonResult.Add("headers", headerJSON);

                WLUtils.LOG("[NativeXHRSender] onResponse - header - " + headerJSON.ToString());
                PluginResult result = new PluginResult(PluginResult.Status.OK, jsonResult.ToString());
                WLUtils.LOG("[NativeXHRSender] onResponse - returning to JS layer ----" + jsonResult.ToString());
                // KeepCallback leaves the JS callback registered after this result is delivered.
                result.KeepCallback = true;
                DispatchCommandResult(result, callbackid);
            }
            catch (Newtonsoft.Json.JsonReaderException e)
            {
                // Only JsonReaderException is caught; it is logged and no result is dispatched for
                // the request.
                WLUtils.LOG("[NativeXHRSender] JSON Read Problem - onResponse - ", e);
            }
        }

    }
}
