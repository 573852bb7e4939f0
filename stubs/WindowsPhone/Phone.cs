// Stand-in for the Windows Phone 8 SDK's Microsoft.Phone.* classes the library calls: device
// information, the application service's state, the web browser task and the WebBrowser control.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static string DeviceManufacturer => "StandIn";
        public static string DeviceName => "Phone8";
    }

    public static class DeviceExtendedProperties
    {
        /// <summary>"DeviceUniqueId" answers 20 bytes that stay the same for this machine and user.</summary>
        public static object GetValue(string propertyName)
        {
            if (propertyName != "DeviceUniqueId")
            {
                throw new ArgumentOutOfRangeException(nameof(propertyName));
            }
            return SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; } = new PhoneApplicationService();

        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();
    }
}

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Console.WriteLine("[browser] opened " + Uri);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    /// <summary>Runs no page: with scripts on, a page handed to NavigateToString is answered with a
    /// ScriptNotify carrying the user agent, as the page that UserAgentHelper loads does.</summary>
    public class WebBrowser : FrameworkElement
    {
        public const string UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows Phone 8.0; Trident/6.0; IEMobile/10.0; StandIn)";

        public bool IsScriptEnabled { get; set; }

        public event EventHandler<NotifyEventArgs> ScriptNotify;

        public void NavigateToString(string html)
        {
            if (IsScriptEnabled)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => ScriptNotify?.Invoke(this, new NotifyEventArgs(UserAgent)));
            }
        }
    }
}
