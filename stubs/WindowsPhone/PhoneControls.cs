// Stand-in for the phone's controls (Microsoft.Phone.Controls: WebBrowser, TemplatedItemsControl, Primitives.PivotHeaderItem) and the phone toolkit's (GestureService/GestureListener and gesture args, ListPicker, PerformanceProgressBar).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    public class NotifyEventArgs : EventArgs
    {
        internal NotifyEventArgs(string value) { Value = value; }
        public string Value { get; private set; }
    }

    /// <summary>A browser that loads nothing: Navigate raises Navigating (cancellable) and then Navigated on the UI queue;
    /// NavigateToString keeps the HTML for SaveToString; InvokeScript asks PhoneHost.ScriptHandler; the host raises ScriptNotify with PhoneHost.BrowserNotify.</summary>
    public class WebBrowser : Control
    {
        private readonly Border _surface = new Border();
        private string _html = "";

        public WebBrowser() { Adopt(null, _surface); }

        public bool IsScriptEnabled { get; set; }
        public Uri Source { get; set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NotifyEventArgs> ScriptNotify;

        internal override IEnumerable<UIElement> ChildElements { get { return new UIElement[] { _surface }; } }

        public void Navigate(Uri uri) { Navigate(uri, null, null); }

        public void Navigate(Uri uri, byte[] postData, string additionalHeaders)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            // postData and additionalHeaders are ignored here, whereas the phone's browser sends
            // them with the request; only the URI reaches Go.
            Dispatcher.BeginInvoke(() => Go(uri, null));
        }

        public void NavigateToString(string html)
        {
            Dispatcher.BeginInvoke(() => Go(null, html ?? ""));
        }

        private void Go(Uri uri, string html)
        {
            if (uri != null)
            {
                var e = new NavigatingEventArgs(uri);
                var h = Navigating;
                if (h != null) h(this, e);
                if (e.Cancel) return;
                Source = uri;
                _html = "";
            }
            else _html = html;
            var args = new NavigationEventArgs(null, uri, NavigationMode.New);
            var n = Navigated;
            if (n != null) n(this, args);
        }

        /// <summary>
        /// After Navigate to a URI this stub returns "" because nothing is loaded, whereas the
        /// phone returns the HTML of the loaded page; only NavigateToString sets what comes back.
        /// </summary>
        public string SaveToString() { return _html; }

        /// <summary>Runs a script function: the answer comes from PhoneHost.ScriptHandler ("" when none is set).</summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            var handler = PhoneHost.ScriptHandler;
            return handler != null ? handler(this, scriptName, args ?? new string[0]) : "";
        }

        /// <summary>
        /// Returns a completed task without clearing anything; the phone's browser really clears
        /// its cookies.
        /// </summary>
        public Task ClearCookiesAsync() { return Task.CompletedTask; }

        /// <summary>
        /// Also a completed task that clears nothing, unlike the phone, which empties the browser
        /// cache.
        /// </summary>
        public Task ClearInternetCacheAsync() { return Task.CompletedTask; }

        internal void RaiseScriptNotify(string value)
        {
            var h = ScriptNotify;
            if (h != null) h(this, new NotifyEventArgs(value));
        }
    }

    /// <summary>An items control whose item containers are T.</summary>
    public abstract class TemplatedItemsControl<T> : ItemsControl where T : FrameworkElement, new()
    {
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is T; }

        protected override DependencyObject GetContainerForItemOverride() { return new T(); }

        protected T GetContainer(object item) { return ItemContainerGenerator.ContainerFromItem(item) as T; }
    }

    // ---- the phone toolkit ----

    /// <summary>A toolkit gesture (not System.Windows.Input.GestureEventArgs).</summary>
    public class GestureEventArgs : EventArgs
    {
        private readonly Point _position;
        public GestureEventArgs() { }
        internal GestureEventArgs(Point position) { _position = position; }
        public bool Handled { get; set; }
        public object OriginalSource { get; internal set; }
        /// <summary>
        /// relativeTo is ignored here, so the same point comes back for every element; the toolkit
        /// maps the position into the coordinates of the element passed.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) { return _position; }
    }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public DragDeltaGestureEventArgs(double horizontalChange, double verticalChange, Orientation direction)
        {
            HorizontalChange = horizontalChange;
            VerticalChange = verticalChange;
            Direction = direction;
        }
        public double HorizontalChange { get; private set; }
        public double VerticalChange { get; private set; }
        public Orientation Direction { get; private set; }
    }

    public class DragCompletedGestureEventArgs : GestureEventArgs
    {
        public DragCompletedGestureEventArgs(double horizontalChange, double verticalChange, Orientation direction, double horizontalVelocity, double verticalVelocity)
        {
            HorizontalChange = horizontalChange;
            VerticalChange = verticalChange;
            Direction = direction;
            HorizontalVelocity = horizontalVelocity;
            VerticalVelocity = verticalVelocity;
        }
        public double HorizontalChange { get; private set; }
        public double VerticalChange { get; private set; }
        public Orientation Direction { get; private set; }
        public double HorizontalVelocity { get; private set; }
        public double VerticalVelocity { get; private set; }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public FlickGestureEventArgs(double horizontalVelocity, double verticalVelocity)
        {
            HorizontalVelocity = horizontalVelocity;
            VerticalVelocity = verticalVelocity;
        }
        public double HorizontalVelocity { get; private set; }
        public double VerticalVelocity { get; private set; }
        public Orientation Direction { get { return Math.Abs(HorizontalVelocity) >= Math.Abs(VerticalVelocity) ? Orientation.Horizontal : Orientation.Vertical; } }
    }

    /// <summary>Gesture events of one element; the host raises them with PhoneHost.Gesture.</summary>
    public class GestureListener : DependencyObject
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<FlickGestureEventArgs> Flick;

        internal void Raise(GestureEventArgs e)
        {
            if (e is DragDeltaGestureEventArgs) { var h = DragDelta; if (h != null) h(this, (DragDeltaGestureEventArgs)e); }
            else if (e is DragCompletedGestureEventArgs) { var h = DragCompleted; if (h != null) h(this, (DragCompletedGestureEventArgs)e); }
            else if (e is FlickGestureEventArgs) { var h = Flick; if (h != null) h(this, (FlickGestureEventArgs)e); }
            else { var h = Tap; if (h != null) h(this, e); }
        }

    }

    public static class GestureService
    {
        public static readonly DependencyProperty GestureListenerProperty = DependencyProperty.RegisterAttached("GestureListener", typeof(GestureListener), typeof(GestureService), new PropertyMetadata(null));

        /// <summary>The element's listener, made on first use.</summary>
        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            var l = obj.GetValue(GestureListenerProperty) as GestureListener;
            if (l == null) obj.SetValue(GestureListenerProperty, l = new GestureListener());
            return l;
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value) { obj.SetValue(GestureListenerProperty, value); }
    }

    /// <summary>A picker: single selection over its items.</summary>
    public class ListPicker : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(ListPicker), new PropertyMetadata(null, (d, e) => ((ListPicker)d).Selected(e.OldValue, e.NewValue)));
        public object Header { get; set; }

        public object SelectedItem
        {
            get
            {
                var v = GetValue(SelectedItemProperty);
                return v ?? (Items.Count > 0 ? Items[0] : null);
            }
            set { SetValue(SelectedItemProperty, value); }
        }

        public int SelectedIndex
        {
            get { var s = SelectedItem; return s == null ? -1 : Items.IndexOf(s); }
            set
            {
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                SelectedItem = value < 0 ? null : Items[value];
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        private void Selected(object oldItem, object newItem)
        {
            var h = SelectionChanged;
            if (h != null)
                h(this, new SelectionChangedEventArgs(oldItem != null ? new List<object> { oldItem } : new List<object>(), newItem != null ? new List<object> { newItem } : new List<object>()));
        }
    }

    public class ListPickerItem : ContentControl
    {
        public bool IsSelected { get; set; }
    }

    public class PerformanceProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
        public double Value { get; set; }
    }
}

namespace Microsoft.Phone.Controls.Primitives
{
    /// <summary>A pivot header.</summary>
    public class PivotHeaderItem : ContentControl
    {
        public bool IsSelected { get; set; }
    }
}
