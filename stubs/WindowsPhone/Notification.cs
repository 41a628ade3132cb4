// Stand-in for Microsoft.Phone.Notification: push channels that get a URI on the push host when opened; the host delivers toasts and raw pushes through PhoneHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Microsoft.Phone.Notification
{
    public enum ChannelErrorType { ChannelOpenFailed, PayloadFormatError, MessageBadContent, NotificationRateTooHigh, PowerLevelChanged, Unknown }

    public class NotificationChannelErrorEventArgs : EventArgs
    {
        internal NotificationChannelErrorEventArgs(ChannelErrorType type, string message)
        {
            ErrorType = type;
            Message = message;
        }
        public ChannelErrorType ErrorType { get; private set; }
        public int ErrorCode { get { return (int)ErrorType; } }
        public string Message { get; private set; }
    }

    public class NotificationChannelUriEventArgs : EventArgs
    {
        internal NotificationChannelUriEventArgs(Uri uri) { ChannelUri = uri; }
        public Uri ChannelUri { get; private set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(IDictionary<string, string> collection) { Collection = collection; }
        public IDictionary<string, string> Collection { get; private set; }
    }

    public class HttpNotification
    {
        public Stream Body { get; internal set; }
        public HttpNotificationChannel Channel { get; internal set; }
    }

    public class HttpNotificationEventArgs : EventArgs
    {
        internal HttpNotificationEventArgs(HttpNotification n) { Notification = n; }
        public HttpNotification Notification { get; private set; }
    }

    /// <summary>A push channel. Open() gives it https://{PhoneHost.PushHost}/channel/{guid} (ChannelUriUpdated on the UI queue) and keeps it findable by name.</summary>
    public class HttpNotificationChannel
    {
        private static readonly Dictionary<string, HttpNotificationChannel> Open_ = new Dictionary<string, HttpNotificationChannel>();

        public HttpNotificationChannel(string channelName) : this(channelName, null) { }

        public HttpNotificationChannel(string channelName, string serviceName)
        {
            if (string.IsNullOrEmpty(channelName)) throw new ArgumentNullException("channelName");
            ChannelName = channelName;
            ServiceName = serviceName;
        }

        public string ChannelName { get; private set; }
        public string ServiceName { get; private set; }
        public Uri ChannelUri { get; private set; }
        public bool IsShellToastBound { get; private set; }
        public bool IsShellTileBound { get; private set; }

        public event EventHandler<NotificationChannelUriEventArgs> ChannelUriUpdated;
        public event EventHandler<NotificationChannelErrorEventArgs> ErrorOccurred;
        public event EventHandler<NotificationEventArgs> ShellToastNotificationReceived;
        public event EventHandler<HttpNotificationEventArgs> HttpNotificationReceived;

        /// <summary>The open channel of that name, or null.</summary>
        public static HttpNotificationChannel Find(string channelName)
        {
            lock (Open_)
            {
                HttpNotificationChannel c;
                return Open_.TryGetValue(channelName, out c) ? c : null;
            }
        }

        /// <summary>All open channels (stand-in addition, for the host).</summary>
        public static IList<HttpNotificationChannel> OpenChannels { get { lock (Open_) return new List<HttpNotificationChannel>(Open_.Values); } }

        public void Open()
        {
            lock (Open_)
            {
                if (Open_.ContainsKey(ChannelName)) throw new InvalidOperationException("A channel named " + ChannelName + " is already open.");
                if (!PhoneHost.PushOpenFails)
                {
                    // The phone gets the channel URI from the push notification service over the
                    // network; this stub builds it at once from PhoneHost.PushHost and a new GUID,
                    // with no network call.
                    ChannelUri = new Uri("https://" + PhoneHost.PushHost + "/channel/" + Guid.NewGuid().ToString("N"));
                    Open_[ChannelName] = this;
                }
            }
            var uri = ChannelUri;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (uri == null)
                {
                    var e = ErrorOccurred;
                    if (e != null) e(this, new NotificationChannelErrorEventArgs(ChannelErrorType.ChannelOpenFailed, "The channel could not be opened."));
                }
                else
                {
                    var h = ChannelUriUpdated;
                    if (h != null) h(this, new NotificationChannelUriEventArgs(uri));
                }
            });
        }

        public void Close()
        {
            lock (Open_)
            {
                HttpNotificationChannel c;
                if (Open_.TryGetValue(ChannelName, out c) && c == this) Open_.Remove(ChannelName);
            }
            ChannelUri = null;
            IsShellToastBound = false;
            IsShellTileBound = false;
        }

        public void BindToShellToast() { IsShellToastBound = true; }
        public void BindToShellTile() { IsShellTileBound = true; }

        internal void DeliverToast(IDictionary<string, string> toast)
        {
            var copy = new Dictionary<string, string>(toast);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var h = ShellToastNotificationReceived;
                if (h != null) h(this, new NotificationEventArgs(copy));
            });
        }

        internal void DeliverRaw(byte[] body)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var h = HttpNotificationReceived;
                if (h != null) h(this, new HttpNotificationEventArgs(new HttpNotification { Body = new MemoryStream(body ?? new byte[0]), Channel = this }));
            });
        }
    }
}
