/*
 * Gets the browser's user-agent string asynchronously. It adds a hidden, script-enabled WebBrowser
 * to the given panel and loads an inline page whose onload script sends navigator.userAgent
 * through window.external.notify. The notify handler then removes the browser from the panel and
 * passes the string to the callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace IBM.Fenmeto {
   public static class UserAgentHelper
   {
       private const string Html = @"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.01 Transitional//EN"">
 
        <html>
        <head>
        <script language=""javascript"" type=""text/javascript"">
        function notifyUA() {
        window.external.notify(navigator.userAgent);
        }
        </script>
        </head>
        <body onload=""notifyUA();""></body>
        </html>";

       public static void GetUserAgent(Panel rootElement, Action<String> callback) {
           var browser = new WebBrowser();
           browser.IsScriptEnabled = true;
           browser.Visibility = Visibility.Collapsed;

           // Navigation waits until the control is loaded, which can only happen after the Add at
           // the end of the method.
           browser.Loaded += (sender, args) => {
               browser.NavigateToString(Html);
           };

           browser.ScriptNotify += (sender, args) => {
               var ua = args.Value;
               // The browser is removed before the callback runs, so the hidden control is gone by
               // the time the caller gets the string.
               rootElement.Children.Remove(browser);
               callback(ua);
           };

           rootElement.Children.Add(browser);
       }

   }
}
