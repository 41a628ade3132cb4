// Stand-in for Silverlight/WP page navigation: System.Windows.Navigation, Controls.Frame and Controls.Page, Microsoft.Phone.Controls.PhoneApplicationFrame/PhoneApplicationPage and the toolkit's TransitionFrame (no transitions). Pages come from PageRegistry.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    /// <summary>A back-stack entry (the page instance is kept, as on the phone).</summary>
    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, Page page) { Source = source; Page = page; }
        public Uri Source { get; private set; }
        internal Page Page { get; private set; }
        public override string ToString() { return Source.OriginalString; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> q) { QueryString = q; }
        public IDictionary<string, string> QueryString { get; private set; }
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        /// <summary>
        /// Always true in this stub. On the phone it is false when the navigation comes from
        /// outside the app, such as a return from another app.
        /// </summary>
        public bool IsNavigationInitiator { get { return true; } }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public sealed class NavigatingCancelEventArgs : CancelEventArgs
    {
        internal NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        /// <summary>
        /// Always true in this stub. On the phone it is false for navigations that cannot be
        /// stopped, such as leaving the app.
        /// </summary>
        public bool IsCancelable { get { return true; } }
        public bool IsNavigationInitiator { get { return true; } }
    }

    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    public sealed class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception e)
        {
            Uri = uri;
            Exception = e;
        }
        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    /// <summary>A page's view of its frame.</summary>
    public sealed class NavigationService
    {
        private readonly Frame _frame;
        internal NavigationService(Frame frame) { _frame = frame; }

        public bool Navigate(Uri source) { return _frame.Navigate(source); }
        public void GoBack() { _frame.GoBack(); }
        public bool CanGoBack { get { return _frame.CanGoBack; } }
        public Uri Source { get { return _frame.Source; } }
        public Uri CurrentSource { get { return _frame.CurrentSource; } }
        public IEnumerable<JournalEntry> BackStack { get { return _frame.Journal.ToList(); } }
        public JournalEntry RemoveBackEntry() { return _frame.RemoveBackEntryInternal(); }
        public event NavigatedEventHandler Navigated { add { _frame.Navigated += value; } remove { _frame.Navigated -= value; } }
        public event NavigatingCancelEventHandler Navigating { add { _frame.Navigating += value; } remove { _frame.Navigating -= value; } }
    }

    /// <summary>Maps page URIs (path part, e.g. "/View/Pages/MainPage.xaml") to page classes. The XAML step registers every page.</summary>
    public static class PageRegistry
    {
        private static readonly Dictionary<string, Type> Pages = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string uri, Type pageType)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            if (pageType == null) throw new ArgumentNullException("pageType");
            lock (Pages) Pages[Key(uri)] = pageType;
        }

        /// <summary>The page class for that URI, or null.</summary>
        public static Type Resolve(Uri uri)
        {
            var key = Key(uri.OriginalString);
            lock (Pages)
            {
                Type t;
                return Pages.TryGetValue(key, out t) ? t : null;
            }
        }

        private static string Key(string uri)
        {
            var path = uri.Split('?', '#')[0];
            var comp = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (comp >= 0) path = path.Substring(comp + ";component".Length);
            return path.StartsWith("/") ? path : "/" + path;
        }

        internal static IDictionary<string, string> ParseQuery(Uri uri)
        {
            var q = new Dictionary<string, string>();
            var s = uri.OriginalString;
            var i = s.IndexOf('?');
            if (i < 0) return q;
            var query = s.Substring(i + 1);
            var hash = query.IndexOf('#');
            if (hash >= 0) query = query.Substring(0, hash);
            foreach (var part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                var k = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
                var v = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
                if (!q.ContainsKey(k)) q[k] = v;
            }
            return q;
        }
    }
}

namespace System.Windows.Controls
{
    /// <summary>A page shown in a frame.</summary>
    public class Page : UserControl
    {
        private static readonly NavigationContext EmptyContext = new NavigationContext(new Dictionary<string, string>());

        public NavigationContext NavigationContext { get; internal set; }
        public NavigationService NavigationService { get; internal set; }
        public string Title { get; set; }

        public Page() { NavigationContext = EmptyContext; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }

        internal void CallNavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void CallNavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void CallNavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
    }

    /// <summary>Shows pages: Navigate and GoBack run on the UI queue (asynchronously, as on the phone), keep the back stack and raise the page callbacks and Navigated.</summary>
    public class Frame : ContentControl
    {
        internal readonly List<JournalEntry> Journal = new List<JournalEntry>();
        private readonly NavigationService _service;

        public Frame() { _service = new NavigationService(this); }

        /// <summary>
        /// In this stub, setting Source only stores the URI; only Go sets it besides callers. In
        /// Silverlight, setting Frame.Source starts a navigation to that URI.
        /// </summary>
        public Uri Source { get; set; }
        public Uri CurrentSource { get; private set; }
        public bool CanGoBack { get { return Journal.Count > 0; } }
        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Uri source)
        {
            if (source == null) throw new ArgumentNullException("source");
            Dispatcher.BeginInvoke(() => Go(source, NavigationMode.New));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back: the back stack is empty.");
            Dispatcher.BeginInvoke(() => { if (CanGoBack) Go(null, NavigationMode.Back); });
        }

        internal JournalEntry RemoveBackEntryInternal()
        {
            if (Journal.Count == 0) throw new InvalidOperationException("The back stack is empty.");
            var e = Journal[0];
            Journal.RemoveAt(0);
            return e;
        }

        internal override bool DeferChildLoad { get { return true; } }

        private void Go(Uri uri, NavigationMode mode)
        {
            var oldPage = Content as Page;
            var target = mode == NavigationMode.Back ? Journal[0].Source : uri;

            var navigating = new NavigatingCancelEventArgs(target, mode);
            var hNavigating = Navigating;
            if (hNavigating != null) hNavigating(this, navigating);
            if (oldPage != null && !navigating.Cancel) oldPage.CallNavigatingFrom(navigating);
            if (navigating.Cancel) return;

            Page page;
            if (mode == NavigationMode.Back)
            {
                page = Journal[0].Page;
                Journal.RemoveAt(0);
            }
            else
            {
                try
                {
                    var type = PageRegistry.Resolve(uri);
                    if (type == null) throw new InvalidOperationException("No page is registered for " + uri.OriginalString + ".");
                    page = (Page)Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    var inner = ex is Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    var failed = new NavigationFailedEventArgs(uri, inner);
                    var hf = NavigationFailed;
                    if (hf != null) hf(this, failed);
                    if (failed.Handled) return;
                    Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
                    return;
                }
                page.NavigationContext = new NavigationContext(PageRegistry.ParseQuery(uri));
            }
            page.NavigationService = _service;

            var args = new NavigationEventArgs(page, target, mode);
            if (oldPage != null)
            {
                oldPage.CallNavigatedFrom(args);
                if (mode == NavigationMode.New) Journal.Insert(0, new JournalEntry(CurrentSource, oldPage));
            }

            CurrentSource = target;
            Source = target;
            if (!IsLoaded) RaiseLoaded();
            Content = page;

            var hNavigated = Navigated;
            if (hNavigated != null) hNavigated(this, args);
            page.CallNavigatedTo(args);

            // The page's Loaded comes after the layout pass, i.e. later on the queue.
            Dispatcher.BeginInvoke(() => { if (Content == page) page.RaiseLoaded(); });
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34
    }

    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
        public PageOrientation Orientation { get; private set; }
    }

    /// <summary>The phone's frame: back stack access and the Back key. The last one created is PhoneHost.RootFrame.</summary>
    public class PhoneApplicationFrame : Frame
    {
        /// <summary>As on the phone, the frame's transform is a group led by the translation the keyboard moves.</summary>
        public PhoneApplicationFrame()
        {
            PhoneHost.RootFrame = this;
            var transform = new System.Windows.Media.TransformGroup();
            transform.Children.Add(new System.Windows.Media.TranslateTransform());
            RenderTransform = transform;
        }

        public IEnumerable<JournalEntry> BackStack { get { return Journal.ToList(); } }

        public JournalEntry RemoveBackEntry() { return RemoveBackEntryInternal(); }

        public PageOrientation Orientation { get { var p = Content as PhoneApplicationPage; return p != null ? p.Orientation : PageOrientation.PortraitUp; } }

        public event EventHandler<CancelEventArgs> BackKeyPress;

        /// <summary>Raises BackKeyPress on the frame, then the page's OnBackKeyPress; true when cancelled.</summary>
        internal bool RaiseBackKeyPress()
        {
            var e = new CancelEventArgs();
            var h = BackKeyPress;
            if (h != null) h(this, e);
            var page = Content as PhoneApplicationPage;
            if (page != null) page.CallBackKeyPress(e);
            return e.Cancel;
        }
    }

    /// <summary>The toolkit's frame with page transitions (none here).</summary>
    public class TransitionFrame : PhoneApplicationFrame { }

    /// <summary>A phone page: application bar, state, orientation, Back key.</summary>
    public class PhoneApplicationPage : Page
    {
        private readonly Dictionary<string, object> _state = new Dictionary<string, object>();

        public Microsoft.Phone.Shell.IApplicationBar ApplicationBar { get; set; }
        public IDictionary<string, object> State { get { return _state; } }
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        /// <summary>
        /// Defaults to 0, which is none of the named values. On the phone a page's
        /// SupportedOrientations defaults to Portrait.
        /// </summary>
        public SupportedPageOrientation SupportedOrientations { get; set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
            var h = BackKeyPress;
            if (h != null) h(this, e);
        }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            var h = OrientationChanged;
            if (h != null) h(this, e);
        }

        internal void CallBackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }

        internal void ChangeOrientation(PageOrientation o)
        {
            Orientation = o;
            OnOrientationChanged(new OrientationChangedEventArgs(o));
        }
    }
}
