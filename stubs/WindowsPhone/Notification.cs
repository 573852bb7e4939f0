// Stand-in for Windows Phone's push notification channel (Microsoft.Phone.Notification). Channels
// are found by name while the program runs. Open gives the channel a new URI a moment later and
// raises ChannelUriUpdated, as the phone does once the push service answers. DeliverToast and
// DeliverRaw play the push service handing the open channel a toast or a raw notification.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Phone.Notification
{
    public class HttpNotificationChannel
    {
        private static readonly Dictionary<string, HttpNotificationChannel> opened = new Dictionary<string, HttpNotificationChannel>();

        public HttpNotificationChannel(string channelName) : this(channelName, null)
        {
        }

        /// <summary>
        /// Ignores serviceName, unlike the phone, where it names the authenticated web service.
        /// </summary>
        public HttpNotificationChannel(string channelName, string serviceName)
        {
            ChannelName = channelName;
        }

        public string ChannelName { get; }
        public Uri ChannelUri { get; private set; }

        public event EventHandler<NotificationChannelUriEventArgs> ChannelUriUpdated;
        /// <summary>
        /// Never raised by this stub.
        /// </summary>
        public event EventHandler<NotificationChannelErrorEventArgs> ErrorOccurred;
        public event EventHandler<NotificationEventArgs> ShellToastNotificationReceived;
        public event EventHandler<HttpNotificationEventArgs> HttpNotificationReceived;

        public static HttpNotificationChannel Find(string channelName)
        {
            lock (opened)
            {
                return opened.TryGetValue(channelName, out HttpNotificationChannel channel) ? channel : null;
            }
        }

        public void Open()
        {
            lock (opened)
            {
                opened[ChannelName] = this;
            }
            Task.Delay(200).ContinueWith(_ =>
            {
                ChannelUri = new Uri("http://push.localhost/" + ChannelName + "/" + Guid.NewGuid().ToString("N"));
                ChannelUriUpdated?.Invoke(this, new NotificationChannelUriEventArgs(ChannelUri));
            });
        }

        /// <summary>
        /// Does nothing in this stub; on the phone it lets toasts show in the shell while the
        /// application is not running.
        /// </summary>
        public void BindToShellToast()
        {
        }

        /// <summary>
        /// Does nothing here; on the phone it lets tile notifications update the application's
        /// tiles.
        /// </summary>
        public void BindToShellTile()
        {
        }

        public void DeliverToast(IDictionary<string, string> collection)
        {
            ShellToastNotificationReceived?.Invoke(this, new NotificationEventArgs(collection));
        }

        public void DeliverRaw(string body)
        {
            HttpNotificationReceived?.Invoke(this, new HttpNotificationEventArgs(new HttpNotification { Body = new MemoryStream(Encoding.UTF8.GetBytes(body)) }));
        }
    }

    public class NotificationChannelUriEventArgs : EventArgs
    {
        public NotificationChannelUriEventArgs(Uri channelUri)
        {
            ChannelUri = channelUri;
        }

        public Uri ChannelUri { get; }
    }

    public class NotificationChannelErrorEventArgs : EventArgs
    {
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(IDictionary<string, string> collection)
        {
            Collection = collection;
        }

        public IDictionary<string, string> Collection { get; }
    }

    public class HttpNotificationEventArgs : EventArgs
    {
        public HttpNotificationEventArgs(HttpNotification notification)
        {
            Notification = notification;
        }

        public HttpNotification Notification { get; }
    }

    public class HttpNotification
    {
        public Stream Body { get; set; }
    }
}
