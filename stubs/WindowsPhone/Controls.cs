// Stand-in for Silverlight's System.Windows.Controls (+ .Primitives, System.Windows.Documents): the control classes as plain objects holding their values; template parts come only from PhoneHost.SetTemplatePart.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    /// <summary>A control: appearance values, focus; no template, so no template parts.</summary>
    public abstract class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));

        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Thickness Padding { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }
        public bool IsTabStop { get; set; } = true;
        protected object DefaultStyleKey { get; set; }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            if (dp == IsEnabledProperty)
            {
                var h = IsEnabledChanged;
                if (h != null) h(this, new DependencyPropertyChangedEventArgs(dp, oldValue, newValue));
            }
        }

        /// <summary>Focuses the control (FocusManager), raising LostFocus on the old and GotFocus on the new one.</summary>
        public bool Focus()
        {
            // Silverlight also refuses focus when IsTabStop is false or the control is not in the
            // visual tree. Here only IsEnabled and Visibility are checked, so a control with
            // IsTabStop false still takes focus.
            if (!IsEnabled || Visibility != Visibility.Visible) return false;
            FocusManager.SetFocus(this);
            return true;
        }

        /// <summary>
        /// Always null in this stub, whatever the name. Silverlight returns the named element from
        /// the applied control template, so an OnApplyTemplate that looks up its parts finds none
        /// here.
        /// </summary>
        protected DependencyObject GetTemplateChild(string childName) { return null; }

        /// <summary>
        /// Always returns true. Silverlight returns true only when the call built a new visual tree
        /// from the template, and false otherwise.
        /// </summary>
        public bool ApplyTemplate()
        {
            EnsureTemplate();
            return true;
        }
    }

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata(null, (d, e) => ((ContentControl)d).ContentChanged(e.OldValue, e.NewValue)));

        public ContentControl() { }

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        /// <summary>
        /// Only stored. Silverlight builds the template's elements for the content, but this stub
        /// never loads the template, so templated content gets no generated children.
        /// </summary>
        public DataTemplate ContentTemplate { get; set; }

        private void ContentChanged(object oldContent, object newContent)
        {
            Adopt(oldContent, newContent);
            OnContentChanged(oldContent, newContent);
        }

        protected virtual void OnContentChanged(object oldContent, object newContent) { }

        internal override IEnumerable<UIElement> ChildElements
        {
            get { var c = Content as UIElement; return c != null ? new[] { c } : Enumerable.Empty<UIElement>(); }
        }
    }

    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
        {
            get { return _content; }
            set
            {
                var old = _content;
                _content = value;
                Adopt(old, value);
            }
        }

        private List<UIElement> _named;

        internal override IEnumerable<UIElement> ChildElements
        {
            get
            {
                var c = _content != null ? new[] { _content } : Enumerable.Empty<UIElement>();
                return _named == null ? c : c.Concat(_named);
            }
        }

        /// <summary>Named elements made by InitializeComponent (internal fields of the XAML's class) that nothing has put into
        /// the tree become children here when the control loads, so they get Loaded and inherit the DataContext as in the XAML tree.</summary>
        internal override void RaiseLoaded()
        {
            if (!IsLoaded && _named == null)
            {
                _named = new List<UIElement>();
                for (var t = GetType(); t != null && t.Assembly != typeof(UserControl).Assembly; t = t.BaseType)
                    foreach (var f in t.GetFields(Reflection.BindingFlags.Instance | Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.Public | Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsAssembly || !typeof(UIElement).IsAssignableFrom(f.FieldType)) continue;
                        var e = f.GetValue(this) as UIElement;
                        if (e == null || e == this || e.VisualParent != null || _named.Contains(e)) continue;
                        _named.Add(e);
                        e.VisualParent = this;
                    }
            }
            base.RaiseLoaded();
        }
    }

    public sealed class ContentPresenter : FrameworkElement
    {
        private object _content;
        public object Content
        {
            get { return _content; }
            set { var old = _content; _content = value; Adopt(old, value); }
        }
        public DataTemplate ContentTemplate { get; set; }
        internal override IEnumerable<UIElement> ChildElements { get { var c = _content as UIElement; return c != null ? new[] { c } : Enumerable.Empty<UIElement>(); } }
    }

    /// <summary>Children of a panel; adding sets the child's parent.</summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement _owner;
        internal UIElementCollection(UIElement owner) { _owner = owner; }
        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); _owner.Adopt(null, item); }
        protected override void SetItem(int index, UIElement item) { var old = this[index]; base.SetItem(index, item); _owner.Adopt(old, item); }
        protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); _owner.Adopt(old, null); }
        protected override void ClearItems() { var all = this.ToList(); base.ClearItems(); foreach (var o in all) _owner.Adopt(o, null); }
    }

    public abstract class Panel : FrameworkElement
    {
        private readonly UIElementCollection _children;
        protected Panel() { _children = new UIElementCollection(this); }
        public UIElementCollection Children { get { return _children; } }
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> ChildElements { get { return _children; } }
    }

    /// <summary>
    /// Silverlight's Grid has RowDefinitions, ColumnDefinitions and the Row and Column attached
    /// properties. This stub has none of them, so a Grid here only holds its Children.
    /// </summary>
    public class Grid : Panel { }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
    }

    public sealed class Border : FrameworkElement
    {
        private UIElement _child;
        public UIElement Child
        {
            get { return _child; }
            set { var old = _child; _child = value; Adopt(old, value); }
        }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        internal override IEnumerable<UIElement> ChildElements { get { return _child != null ? new[] { _child } : Enumerable.Empty<UIElement>(); } }
    }

    public class Button : ButtonBase { }

    public class HyperlinkButton : ButtonBase
    {
        /// <summary>
        /// Silverlight navigates to NavigateUri when the button is clicked. Here the value is only
        /// stored: a click raises Click and runs Command, and nothing is opened.
        /// </summary>
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }
    }

    public class CheckBox : ToggleButton { }

    public class TextBlock : FrameworkElement
    {
        private readonly InlineCollection _inlines = new InlineCollection();
        private string _text = "";

        /// <summary>The text; with Inlines set, their runs joined.</summary>
        public string Text
        {
            get { return _inlines.Count > 0 ? string.Concat(_inlines.OfType<Run>().Select(r => r.Text)) : _text; }
            set { _inlines.Clear(); _text = value ?? ""; }
        }

        public InlineCollection Inlines { get { return _inlines; } }
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
    }

    public sealed class TextChangedEventArgs : RoutedEventArgs { }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    /// <summary>A text box: setting Text raises TextChanged.</summary>
    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata("", (d, e) => ((TextBox)d).TextSet()));

        public string Text
        {
            get { return (string)GetValue(TextProperty) ?? ""; }
            set { SetValue(TextProperty, value ?? ""); }
        }

        /// <summary>
        /// Silverlight rejects negative values for these and keeps them within Text. Here both are
        /// plain properties that take any number; only TextSet pulls SelectionStart back, for
        /// example from 10 to 4 when Text becomes four characters long.
        /// </summary>
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }

        public event TextChangedEventHandler TextChanged;

        private void TextSet()
        {
            if (SelectionStart > Text.Length) SelectionStart = Text.Length;
            var h = TextChanged;
            if (h != null) h(this, new TextChangedEventArgs { OriginalSource = this });
        }

        public void SelectAll() { SelectionStart = 0; SelectionLength = Text.Length; }
    }

    public sealed class PasswordBox : Control
    {
        private string _password = "";
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value ?? "";
                var h = PasswordChanged;
                if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
        public event RoutedEventHandler PasswordChanged;
    }

    /// <summary>
    /// An empty shell: it has none of Silverlight's RichTextBox members, such as Blocks or
    /// Selection.
    /// </summary>
    public sealed class RichTextBox : Control { }

    public sealed class Image : FrameworkElement
    {
        private ImageSource _source;

        /// <summary>The shown image; a BitmapImage's ImageFailed/ImageOpened are passed on.</summary>
        public ImageSource Source
        {
            get { return _source; }
            set
            {
                var old = _source as Media.Imaging.BitmapImage;
                if (old != null) { old.ImageFailed -= PassFailed; old.ImageOpened -= PassOpened; }
                _source = value;
                var b = value as Media.Imaging.BitmapImage;
                if (b != null) { b.ImageFailed += PassFailed; b.ImageOpened += PassOpened; }
            }
        }

        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
        public event EventHandler<RoutedEventArgs> ImageOpened;

        private void PassFailed(object sender, ExceptionRoutedEventArgs e) { var h = ImageFailed; if (h != null) h(this, e); }
        private void PassOpened(object sender, RoutedEventArgs e) { var h = ImageOpened; if (h != null) h(this, e); }
    }

    /// <summary>A scroll viewer without layout: offsets are what was scrolled to; extents are set by the host (PhoneHost.SetScrollExtent).</summary>
    public sealed class ScrollViewer : ContentControl
    {
        public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.Register("VerticalOffset", typeof(double), typeof(ScrollViewer), new PropertyMetadata(0.0));

        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            private set { SetValue(VerticalOffsetProperty, value); }
        }

        public double HorizontalOffset { get; private set; }
        public double ScrollableHeight { get; internal set; }
        public double ScrollableWidth { get; internal set; }
        public double ViewportHeight { get; internal set; }
        public double ViewportWidth { get; internal set; }
        public double ExtentHeight { get; internal set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; } = ScrollBarVisibility.Visible;
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; } = ScrollBarVisibility.Disabled;

        /// <summary>
        /// Silverlight keeps the offset between 0 and ScrollableHeight. Here the upper cap applies
        /// only while ScrollableHeight is above zero, so with no extent set,
        /// ScrollToVerticalOffset(300) leaves VerticalOffset at 300 where Silverlight would give 0.
        /// </summary>
        public void ScrollToVerticalOffset(double offset)
        {
            VerticalOffset = Math.Max(0, ScrollableHeight > 0 ? Math.Min(offset, ScrollableHeight) : offset);
        }

        public void ScrollToHorizontalOffset(double offset)
        {
            HorizontalOffset = Math.Max(0, ScrollableWidth > 0 ? Math.Min(offset, ScrollableWidth) : offset);
        }
    }

    public sealed class ItemsPresenter : FrameworkElement { }

    /// <summary>The items of an ItemsControl: its own list, or a read-only view of ItemsSource.</summary>
    public sealed class ItemCollection : IList<object>, IList, INotifyCollectionChanged
    {
        private readonly List<object> _own = new List<object>();
        private readonly ItemsControl _owner;
        private IEnumerable _source;

        internal ItemCollection(ItemsControl owner) { _owner = owner; }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        internal void SetSource(IEnumerable source)
        {
            var oldObs = _source as INotifyCollectionChanged;
            if (oldObs != null) oldObs.CollectionChanged -= SourceChanged;
            _source = source;
            var obs = source as INotifyCollectionChanged;
            if (obs != null) obs.CollectionChanged += SourceChanged;
            Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) { Changed(e); }

        private void Changed(NotifyCollectionChangedEventArgs e)
        {
            _owner.ItemsChangedInternal(e);
            var h = CollectionChanged;
            if (h != null) h(this, e);
        }

        private IList<object> View { get { return _source != null ? _source.Cast<object>().ToList() : _own; } }

        private void CheckWritable() { if (_source != null) throw new InvalidOperationException("Operation not supported while ItemsSource is set."); }

        public object this[int index]
        {
            get { return View[index]; }
            set { CheckWritable(); var old = _own[index]; _own[index] = value; Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, old, index)); }
        }

        public int Count { get { return _source != null ? _source.Cast<object>().Count() : _own.Count; } }
        public bool IsReadOnly { get { return _source != null; } }
        public int IndexOf(object item) { return View.IndexOf(item); }
        public bool Contains(object item) { return View.Contains(item); }
        public void Add(object item) { CheckWritable(); _own.Add(item); Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, _own.Count - 1)); }
        public void Insert(int index, object item) { CheckWritable(); _own.Insert(index, item); Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index)); }
        public bool Remove(object item) { CheckWritable(); var i = _own.IndexOf(item); if (i < 0) return false; RemoveAt(i); return true; }
        public void RemoveAt(int index) { CheckWritable(); var old = _own[index]; _own.RemoveAt(index); Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, old, index)); }
        public void Clear() { CheckWritable(); _own.Clear(); Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); }
        public void CopyTo(object[] array, int arrayIndex) { View.CopyTo(array, arrayIndex); }
        public IEnumerator<object> GetEnumerator() { return View.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        int IList.Add(object value) { Add(value); return Count - 1; }
        bool IList.IsFixedSize { get { return false; } }
        void IList.Remove(object value) { Remove(value); }
        void ICollection.CopyTo(Array array, int index) { ((ICollection)View.ToList()).CopyTo(array, index); }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return _own; } }
    }

    /// <summary>Makes (and remembers) the container of each item.</summary>
    public sealed class ItemContainerGenerator
    {
        private readonly ItemsControl _owner;
        private readonly Dictionary<object, DependencyObject> _containers = new Dictionary<object, DependencyObject>();

        internal ItemContainerGenerator(ItemsControl owner) { _owner = owner; }

        public DependencyObject ContainerFromIndex(int index)
        {
            if (index < 0 || index >= _owner.Items.Count) return null;
            return ContainerFromItem(_owner.Items[index]);
        }

        /// <summary>
        /// Silverlight's generator returns null for items whose container the panel has not yet
        /// realized. This one builds the container on the first request and caches it by item, so
        /// equal items at different indexes share one container, and IndexFromContainer then gives
        /// the first of those indexes.
        /// </summary>
        public DependencyObject ContainerFromItem(object item)
        {
            if (item == null) return null;
            if (!_owner.Items.Contains(item)) return null;
            DependencyObject c;
            if (_containers.TryGetValue(item, out c)) return c;
            c = _owner.MakeContainer(item);
            _containers[item] = c;
            return c;
        }

        public int IndexFromContainer(DependencyObject container)
        {
            var item = ItemFromContainer(container);
            return item == null ? -1 : _owner.Items.IndexOf(item);
        }

        public object ItemFromContainer(DependencyObject container)
        {
            foreach (var kv in _containers) if (kv.Value == container) return kv.Key;
            return null;
        }

        internal void Forget(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset) _containers.Clear();
            else if (e.OldItems != null) foreach (var o in e.OldItems) if (o != null) _containers.Remove(o);
        }
    }

    /// <summary>Items (own or from ItemsSource) and their containers; no panel or layout.</summary>
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata(null, (d, e) => ((ItemsControl)d)._items.SetSource((IEnumerable)e.NewValue)));

        private readonly ItemCollection _items;
        private readonly ItemContainerGenerator _generator;

        public ItemsControl()
        {
            _items = new ItemCollection(this);
            _generator = new ItemContainerGenerator(this);
        }

        public ItemCollection Items { get { return _items; } }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate { get; set; }
        public ItemContainerGenerator ItemContainerGenerator { get { return _generator; } }

        internal void ItemsChangedInternal(NotifyCollectionChangedEventArgs e)
        {
            _generator.Forget(e);
            OnItemsChanged(e);
        }

        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

        protected virtual bool IsItemItsOwnContainerOverride(object item) { return item is UIElement; }

        protected virtual DependencyObject GetContainerForItemOverride() { return new ContentPresenter(); }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            var cp = element as ContentPresenter;
            if (cp != null) { cp.Content = item; cp.ContentTemplate = ItemTemplate; }
            var cc = element as ContentControl;
            if (cc != null && cc != item) { cc.Content = item; cc.ContentTemplate = ItemTemplate; }
        }

        internal DependencyObject MakeContainer(object item)
        {
            DependencyObject c = IsItemItsOwnContainerOverride(item) ? (DependencyObject)item : GetContainerForItemOverride();
            if (c != item) PrepareContainerForItemOverride(c, item);
            var e = c as UIElement;
            if (e != null && e.VisualParent == null) Adopt(null, e);
            return c;
        }

        internal override IEnumerable<UIElement> ChildElements
        {
            get
            {
                return Enumerable.Range(0, _items.Count).Select(i => _generator.ContainerFromIndex(i) as UIElement).Where(u => u != null).ToList();
            }
        }
    }

    public class ListBoxItem : ContentControl
    {
        /// <summary>
        /// In Silverlight, setting IsSelected selects the item in its ListBox, and selection
        /// changes update it. Here it is a plain flag that Selector neither reads nor sets.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    public class ListBox : Selector
    {
        /// <summary>
        /// Unlike Silverlight's ListBox, there is no SelectionMode or SelectedItems; selection is
        /// always single and goes through Selector's SelectedItem and SelectedIndex.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is ListBoxItem; }

        protected override DependencyObject GetContainerForItemOverride() { return new ListBoxItem(); }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems ?? new List<object>();
            AddedItems = addedItems ?? new List<object>();
        }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>A clickable control; the host clicks it with PhoneHost.Click (Click, then Command).</summary>
    public abstract class ButtonBase : ContentControl
    {
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            var h = Click;
            if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
            var c = Command;
            // Silverlight ties IsEnabled to the command's CanExecute and follows
            // CanExecuteChanged. Here CanExecute is asked only at click time, and a false answer
            // skips Execute but leaves the button enabled, so Click is still raised.
            if (c != null && c.CanExecute(CommandParameter)) c.Execute(CommandParameter);
        }

        internal void PerformClick() { if (IsEnabled && Visibility == Visibility.Visible) OnClick(); }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, (d, e) => ((ToggleButton)d).CheckedChanged((bool?)e.NewValue)));

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        private void CheckedChanged(bool? v)
        {
            // Silverlight raises Indeterminate when IsChecked becomes null. This stub has no such
            // event, so that change raises nothing.
            var h = v == true ? Checked : v == false ? Unchecked : null;
            if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
        }

        protected override void OnClick()
        {
            // There is no IsThreeState, so a click never produces null: true becomes false, and
            // both false and null become true. Silverlight turns null into false on a two-state
            // click.
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    /// <summary>Single selection over the items.</summary>
    public abstract class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata(null, (d, e) => ((Selector)d).Select(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1, (d, e) => ((Selector)d).IndexSet((int)e.NewValue)));
        private bool _syncing;

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        private void IndexSet(int index)
        {
            if (_syncing) return;
            SelectedItem = index >= 0 && index < Items.Count ? Items[index] : null;
        }

        private void Select(object oldItem, object newItem)
        {
            if (!_syncing)
            {
                _syncing = true;
                try { SelectedIndex = newItem == null ? -1 : Items.IndexOf(newItem); }
                finally { _syncing = false; }
            }
            var h = SelectionChanged;
            if (h != null)
                h(this, new SelectionChangedEventArgs(oldItem != null ? new List<object> { oldItem } : new List<object>(), newItem != null ? new List<object> { newItem } : new List<object>()) { OriginalSource = this });
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (SelectedItem != null && !Items.Contains(SelectedItem)) SelectedItem = null;
        }
    }

    /// <summary>A popup over the page: Child and IsOpen (Opened/Closed raised); nothing is drawn.</summary>
    public sealed class Popup : FrameworkElement
    {
        private UIElement _child;
        private bool _isOpen;

        /// <summary>Popups now open (stand-in addition, for the host).</summary>
        public static readonly List<Popup> OpenPopups = new List<Popup>();

        public UIElement Child
        {
            get { return _child; }
            set { var old = _child; _child = value; Adopt(old, value); }
        }

        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                lock (OpenPopups) { if (value) OpenPopups.Add(this); else OpenPopups.Remove(this); }
                if (value) RaiseLoaded(); else RaiseUnloaded();
                var h = value ? Opened : Closed;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public event EventHandler Opened;
        public event EventHandler Closed;

        internal override IEnumerable<UIElement> ChildElements { get { return _child != null ? new[] { _child } : Enumerable.Empty<UIElement>(); } }
    }
}

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
    }

    public abstract class Inline : TextElement { }

    public sealed class Run : Inline
    {
        public Run() { Text = ""; }
        public string Text { get; set; }
    }

    public sealed class InlineCollection : Collection<Inline> { }
}
