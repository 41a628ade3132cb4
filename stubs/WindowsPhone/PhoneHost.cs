// Stand-in for the phone itself: the knobs and records through which whoever hosts the app (example program, test) plays the phone's part.
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace System.Windows
{
    /// <summary>What a message box showed and what it answered.</summary>
    public sealed class ShownMessageBox
    {
        public string Text { get; internal set; }
        public string Caption { get; internal set; }
        public MessageBoxButton Button { get; internal set; }
        public MessageBoxResult Result { get; internal set; }
        public override string ToString() { return Caption + ": " + Text + " -> " + Result; }
    }

    /// <summary>A picture saved to the phone's media library.</summary>
    public sealed class SavedPicture
    {
        public string Name { get; internal set; }
        public byte[] Data { get; internal set; }
    }

    /// <summary>
    /// The phone, seen from the host. UI thread: StartUiThread() runs the UI queue on a thread of its own
    /// (then Run/PumpUntil/PumpUntilIdle wait for it); or UseCurrentThread() makes the calling thread the
    /// UI thread, which then has to call PumpUntil/PumpUntilIdle itself. Answers are set beforehand
    /// (MessageBoxAnswers, ChooserAnswers); what the app showed is recorded (MessageBoxes, Launched, ...).
    /// </summary>
    public static partial class PhoneHost
    {
        private static Thread _uiThread;
        private static volatile bool _stop;
        private static readonly object Gate = new object();

        public static Dispatcher Dispatcher { get { return Dispatcher.Main; } }

        /// <summary>Starts a UI thread of its own that pumps the queue until Stop(). Idempotent.</summary>
        public static Dispatcher StartUiThread()
        {
            lock (Gate)
            {
                if (_uiThread != null) return Dispatcher.Main;
                _stop = false;
                var started = new ManualResetEventSlim();
                _uiThread = new Thread(() =>
                {
                    Dispatcher.Main.Thread = Thread.CurrentThread;
                    started.Set();
                    while (!_stop)
                        if (!Dispatcher.Main.RunOne()) Dispatcher.Main.WaitForWork(TimeSpan.FromMilliseconds(100));
                }) { IsBackground = true, Name = "UI thread (phone stand-in)" };
                _uiThread.Start();
                started.Wait();
                return Dispatcher.Main;
            }
        }

        /// <summary>Makes the calling thread the UI thread; it must then pump with PumpUntil/PumpUntilIdle.</summary>
        public static Dispatcher UseCurrentThread()
        {
            lock (Gate)
            {
                if (_uiThread != null) throw new InvalidOperationException("The UI thread is already running on a thread of its own.");
                Dispatcher.Main.Thread = Thread.CurrentThread;
                return Dispatcher.Main;
            }
        }

        /// <summary>Stops the UI thread started by StartUiThread (queued work stays queued).</summary>
        public static void Stop()
        {
            Thread t;
            lock (Gate) { t = _uiThread; _uiThread = null; _stop = true; }
            if (t == null) return;
            lock (Dispatcher.Main.Lock) Monitor.PulseAll(Dispatcher.Main.Lock);
            if (t != Thread.CurrentThread) t.Join(5000);
            Dispatcher.Main.Thread = null;
        }

        private static void EnsureThread()
        {
            if (Dispatcher.Main.Thread == null) UseCurrentThread();
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown here.</summary>
        public static void Run(Action action)
        {
            Run<object>(() => { action(); return null; });
        }

        /// <summary>Runs the function on the UI thread and returns its result; its exception is rethrown here.</summary>
        public static T Run<T>(Func<T> func)
        {
            EnsureThread();
            if (Dispatcher.Main.CheckAccess()) return func();
            T result = default(T);
            var op = Dispatcher.Main.Enqueue(new DispatcherOperation(new Action(() => { result = func(); }), null, new ManualResetEventSlim()));
            op.Waiter.Wait();
            if (op.Error != null) Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(op.Error).Throw();
            return result;
        }

        /// <summary>Pumps (or, with a UI thread of its own, waits) until the condition, checked on the UI thread, holds. False on timeout.</summary>
        public static bool PumpUntil(Func<bool> condition, TimeSpan timeout)
        {
            EnsureThread();
            var end = DateTime.UtcNow + timeout;
            if (Dispatcher.Main.CheckAccess())
            {
                while (true)
                {
                    if (condition()) return true;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    if (!Dispatcher.Main.RunOne())
                        Dispatcher.Main.WaitForWork(left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
                }
            }
            if (_uiThread == null) throw new InvalidOperationException("Only the UI thread can pump its queue.");
            while (true)
            {
                if (Run(condition)) return true;
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Dispatcher.Main.WaitForChange(left < TimeSpan.FromMilliseconds(20) ? left : TimeSpan.FromMilliseconds(20));
            }
        }

        /// <summary>Pumps until nothing is queued, running or due (default timeout 10 s). False on timeout.</summary>
        public static bool PumpUntilIdle(TimeSpan? timeout = null)
        {
            return PumpUntil(() => Dispatcher.Main.IsIdle, timeout ?? TimeSpan.FromSeconds(10));
        }

        // ---- errors ----

        /// <summary>Exceptions thrown by queued work and timer ticks (also raised as Application.UnhandledException).</summary>
        public static readonly List<Exception> UnhandledExceptions = new List<Exception>();

        internal static void ReportUnhandled(Exception e)
        {
            lock (UnhandledExceptions) UnhandledExceptions.Add(e);
            var app = Application.Current;
            if (app != null) app.RaiseUnhandledException(e);
        }

        // ---- the application ----

        /// <summary>The application's frame: the first PhoneApplicationFrame created (or set by the host).</summary>
        public static PhoneApplicationFrame RootFrame { get; set; }

        /// <summary>Does what the phone does at start: raises Launching and navigates the root frame to the start page (from the manifest).</summary>
        public static void Launch(string startPage)
        {
            Run(() =>
            {
                PhoneApplicationService.Current.RaiseLaunching();
                var frame = RootFrame ?? (Application.Current != null ? Application.Current.RootVisual as PhoneApplicationFrame : null);
                if (frame == null) throw new InvalidOperationException("The app created no PhoneApplicationFrame.");
                frame.Navigate(new Uri(startPage, UriKind.RelativeOrAbsolute));
            });
        }

        /// <summary>Presses the hardware Back key. Returns false when the app would close (nothing to go back to and not cancelled); AppClosedByBack is then set.</summary>
        public static bool PressBack()
        {
            return Run(() =>
            {
                var frame = RootFrame ?? (Application.Current != null ? Application.Current.RootVisual as PhoneApplicationFrame : null);
                if (frame == null) return false;
                var cancelled = frame.RaiseBackKeyPress();
                if (cancelled) return true;
                if (frame.CanGoBack) { frame.GoBack(); return true; }
                AppClosedByBack = true;
                PhoneApplicationService.Current.RaiseClosing();
                return false;
            });
        }

        public static bool AppClosedByBack { get; set; }

        /// <summary>Raises PhoneApplicationService.Deactivated (app sent to the background).</summary>
        public static void Deactivate() { Run(() => PhoneApplicationService.Current.RaiseDeactivated()); }

        /// <summary>Raises PhoneApplicationService.Activated (app back from the background, not tombstoned).</summary>
        public static void Activate() { Run(() => PhoneApplicationService.Current.RaiseActivated(true)); }

        /// <summary>Raises PhoneApplicationService.Closing.</summary>
        public static void Close() { Run(() => PhoneApplicationService.Current.RaiseClosing()); }

        // ---- message boxes ----

        /// <summary>Answers the next message boxes will give, in order. When empty, a box answers DefaultMessageBoxAnswer.</summary>
        public static readonly Queue<MessageBoxResult> MessageBoxAnswers = new Queue<MessageBoxResult>();

        public static MessageBoxResult DefaultMessageBoxAnswer = MessageBoxResult.OK;

        /// <summary>Every message box shown, in order.</summary>
        public static readonly List<ShownMessageBox> MessageBoxes = new List<ShownMessageBox>();

        internal static MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button)
        {
            MessageBoxResult r;
            lock (MessageBoxAnswers) r = MessageBoxAnswers.Count > 0 ? MessageBoxAnswers.Dequeue() : DefaultMessageBoxAnswer;
            if (button == MessageBoxButton.OK && r != MessageBoxResult.None) r = MessageBoxResult.OK;
            lock (MessageBoxes) MessageBoxes.Add(new ShownMessageBox { Text = text, Caption = caption, Button = button, Result = r });
            return r;
        }

        // ---- launchers, choosers, clipboard, media ----

        /// <summary>Every launcher or chooser shown (the task objects themselves, e.g. a WebBrowserTask with its Uri).</summary>
        public static readonly List<object> Launched = new List<object>();

        /// <summary>Results the next choosers give, in order (e.g. a PhotoResult for a PhotoChooserTask). When empty or of another type, the chooser is cancelled.</summary>
        public static readonly Queue<TaskEventArgs> ChooserAnswers = new Queue<TaskEventArgs>();

        internal static void RecordLaunch(object task) { lock (Launched) Launched.Add(task); }

        internal static T NextChooserAnswer<T>() where T : TaskEventArgs
        {
            lock (ChooserAnswers)
            {
                if (ChooserAnswers.Count > 0 && ChooserAnswers.Peek() is T) return (T)ChooserAnswers.Dequeue();
                return null;
            }
        }

        /// <summary>What is on the clipboard (Clipboard.SetText writes it).</summary>
        public static string ClipboardText { get; set; }

        /// <summary>Pictures saved by MediaLibrary.SavePicture.</summary>
        public static readonly List<SavedPicture> SavedPictures = new List<SavedPicture>();

        /// <summary>When set, MediaLibrary.SavePicture throws InvalidOperationException (phone tethered to the desktop sync client).</summary>
        public static bool MediaLibraryBusy { get; set; }

        // ---- the device ----

        public static string DeviceManufacturer = "Stand-in";
        public static string DeviceName = "Phone";
        public static byte[] DeviceUniqueId = { 0x54, 0x65, 0x6c, 0x64, 0x65, 0x72, 0x69, 0x61, 0x2d, 0x50, 0x68, 0x6f, 0x6e, 0x65, 0x2d, 0x30, 0x30, 0x30, 0x30, 0x31 };

        /// <summary>Emulator or Device (Microsoft.Devices.Environment.DeviceType).</summary>
        public static Microsoft.Devices.DeviceType DeviceType = Microsoft.Devices.DeviceType.Device;

        /// <summary>The phone's own contacts (Microsoft.Phone.UserData.Contacts searches them).</summary>
        public static readonly List<Microsoft.Phone.UserData.Contact> Contacts = new List<Microsoft.Phone.UserData.Contact>();

        // ---- push ----

        /// <summary>Host part of the channel URIs push channels get: https://{PushHost}/channel/{guid}.</summary>
        public static string PushHost = "push.service.example";

        /// <summary>When set, opening a push channel raises ErrorOccurred with ChannelOpenFailed instead of ChannelUriUpdated.</summary>
        public static bool PushOpenFails { get; set; }

        /// <summary>Delivers a toast to the open channel of that name (raises ShellToastNotificationReceived on the UI queue). False if no such channel is open.</summary>
        public static bool DeliverToast(string channelName, IDictionary<string, string> toast)
        {
            var ch = Microsoft.Phone.Notification.HttpNotificationChannel.Find(channelName);
            if (ch == null || ch.ChannelUri == null) return false;
            ch.DeliverToast(toast);
            return true;
        }

        /// <summary>Delivers a raw notification (raises HttpNotificationReceived on the UI queue). False if no such channel is open.</summary>
        public static bool DeliverRaw(string channelName, byte[] body)
        {
            var ch = Microsoft.Phone.Notification.HttpNotificationChannel.Find(channelName);
            if (ch == null || ch.ChannelUri == null) return false;
            ch.DeliverRaw(body);
            return true;
        }

        /// <summary>Forgets everything recorded and every answer set (not the UI thread, the app or the settings).</summary>
        public static void ResetRecords()
        {
            lock (MessageBoxAnswers) MessageBoxAnswers.Clear();
            lock (MessageBoxes) MessageBoxes.Clear();
            lock (Launched) Launched.Clear();
            lock (ChooserAnswers) ChooserAnswers.Clear();
            lock (SavedPictures) SavedPictures.Clear();
            lock (UnhandledExceptions) UnhandledExceptions.Clear();
            ClipboardText = null;
            AppClosedByBack = false;
        }
    }
}
