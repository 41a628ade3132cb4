// Stand-in for Silverlight's Application, ResourceDictionary, SilverlightHost, MessageBox and Clipboard.
using System.Collections;
using System.Collections.Generic;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>The app object: Current, Resources, RootVisual, Host.</summary>
    public class Application
    {
        private static Application _current;
        private readonly ResourceDictionary _resources = new ResourceDictionary();
        private readonly Interop.SilverlightHost _host = new Interop.SilverlightHost();

        public Application()
        {
            _current = this;
        }

        /// <summary>The last Application created.</summary>
        public static Application Current { get { return _current; } }

        public ResourceDictionary Resources { get { return _resources; } }

        public UIElement RootVisual { get; set; }

        public Interop.SilverlightHost Host { get { return _host; } }

        /// <summary>
        /// Silverlight's Application also has Startup and Exit events; this stub has only this
        /// event. It is raised only through RaiseUnhandledException, always with Handled false, and
        /// a handler that sets Handled changes nothing afterwards.
        /// </summary>
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void RaiseUnhandledException(Exception e)
        {
            var h = UnhandledException;
            if (h != null) h(this, new ApplicationUnhandledExceptionEventArgs(e, false));
        }
    }

    /// <summary>Keyed resources.</summary>
    public class ResourceDictionary : DependencyObject, IDictionary<object, object>
    {
        /// <summary>
        /// Silverlight's ResourceDictionary also has MergedDictionaries and Source; this stub has
        /// neither, so a lookup searches only this one dictionary.
        /// </summary>
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        /// <summary>The resource of that key, or null.</summary>
        public object this[object key]
        {
            get
            {
                object v;
                lock (_items) return _items.TryGetValue(key, out v) ? v : null;
            }
            set { lock (_items) _items[key] = value; }
        }

        public void Add(object key, object value) { lock (_items) _items.Add(key, value); }
        public bool Contains(object key) { lock (_items) return _items.ContainsKey(key); }
        public bool ContainsKey(object key) { return Contains(key); }
        public bool Remove(object key) { lock (_items) return _items.Remove(key); }
        public void Clear() { lock (_items) _items.Clear(); }
        public int Count { get { lock (_items) return _items.Count; } }
        public ICollection<object> Keys { get { lock (_items) return new List<object>(_items.Keys); } }
        public ICollection<object> Values { get { lock (_items) return new List<object>(_items.Values); } }
        public bool TryGetValue(object key, out object value) { lock (_items) return _items.TryGetValue(key, out value); }
        bool ICollection<KeyValuePair<object, object>>.IsReadOnly { get { return false; } }
        void ICollection<KeyValuePair<object, object>>.Add(KeyValuePair<object, object> item) { Add(item.Key, item.Value); }
        bool ICollection<KeyValuePair<object, object>>.Contains(KeyValuePair<object, object> item) { return Contains(item.Key); }
        void ICollection<KeyValuePair<object, object>>.CopyTo(KeyValuePair<object, object>[] array, int index) { lock (_items) ((ICollection<KeyValuePair<object, object>>)_items).CopyTo(array, index); }
        bool ICollection<KeyValuePair<object, object>>.Remove(KeyValuePair<object, object> item) { return Remove(item.Key); }
        public IEnumerator<KeyValuePair<object, object>> GetEnumerator() { lock (_items) return new List<KeyValuePair<object, object>>(_items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum MessageBoxButton { OK = 0, OKCancel = 1 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    /// <summary>Message boxes: recorded in PhoneHost.MessageBoxes; the answer comes from PhoneHost.MessageBoxAnswers.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return PhoneHost.ShowMessageBox(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return PhoneHost.ShowMessageBox(messageBoxText, caption, button);
        }
    }

    /// <summary>The clipboard: PhoneHost.ClipboardText.</summary>
    public static class Clipboard
    {
        public static void SetText(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            PhoneHost.ClipboardText = text;
        }
    }
}

namespace System.Windows.Interop
{
    /// <summary>The plug-in host; only Content (screen size and scale) is read.</summary>
    public sealed class SilverlightHost
    {
        private readonly Content _content = new Content();
        public Content Content { get { return _content; } }
    }

    /// <summary>The screen: 480x800 logical pixels; ScaleFactor in percent (read by reflection), settable by the host.</summary>
    public sealed class Content
    {
        public Content()
        {
            ActualWidth = 480;
            ActualHeight = 800;
            ScaleFactor = 100;
        }
        /// <summary>
        /// In Silverlight these three properties are read-only and follow the device. Here they
        /// keep the constructor's values (480, 800, 100) until the host assigns new ones.
        /// </summary>
        public double ActualWidth { get; set; }
        public double ActualHeight { get; set; }
        public int ScaleFactor { get; set; }
    }
}
