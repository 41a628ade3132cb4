/*
 * Shows one page at a time from a list of CustomPivotItem pages, with one header for the selected
 * page, and changes page when the user drags horizontally. Horizontal manipulation on the parent
 * Grid moves the header list at half speed and the page presenter at full speed. On release, a
 * drag past the threshold slides the content out and raises SwipeLeft or SwipeRight, which moves
 * SelectedIndex by one with wrap-around, then slides the content back in from the other side.
 * SelectedIndex and SelectedItem drive each other through their change callbacks, which share a
 * one-shot _ignorePropertyChange flag that suppresses a single callback when the code writes a
 * value it does not want processed. OnApplyTemplate must run before any gesture, because it looks
 * up the template parts the manipulation handlers use and subscribes those handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls.Primitives;
using Microsoft.Phone.Controls;

namespace Telderia.UI.View.Controls
{
    /// <summary>
    /// Pages are obtained as CustomPivotItem containers through GetContainer. The template must
    /// provide an ItemsPresenter named PivotItemPresenter and an ItemsControl named
    /// HeadersListElement for the headers and drag effects to work.
    /// </summary>
    public class SwipeContentControl : TemplatedItemsControl<CustomPivotItem>
    {
        /// <summary>
        /// Raised only from UpdateSelectedItem, after the header, SelectedIndex and swipe flags
        /// already reflect the new selection. On the first selection the removed list holds null.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        #region DependencyProperties
        /// <summary>
        /// Every change goes to OnSelectedIndexPropertyChanged, which validates the index and
        /// derives SelectedItem from it, unless _ignorePropertyChange swallows the change.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(SwipeContentControl), new PropertyMetadata(new PropertyChangedCallback(OnSelectedIndexPropertyChanged)));

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>
        /// Changes run UpdateSelectedItem, which does all the visible work of a selection change:
        /// headers, index sync, swipe flags, SelectionChanged and page visibility.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(SwipeContentControl), new PropertyMetadata(null, new PropertyChangedCallback(OnSelectedItemPropertyChanged)));

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Held for the template. There is no change callback, and the control's own code never
        /// reads Title or TitleTemplate.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(object), typeof(SwipeContentControl), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleTemplateProperty = DependencyProperty.Register("TitleTemplate", typeof(DataTemplate), typeof(SwipeContentControl), new PropertyMetadata(null));

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate)GetValue(TitleTemplateProperty); }
            set { SetValue(TitleTemplateProperty, value); }
        }
        #endregion DependencyProperties

        #region HookHandlers
        /// <summary>
        /// Subscribed in the constructor to SwipeContentControl_SwipeLeft, which advances to the
        /// next index. It is raised only through OnSwipeLeft, once the slide-out of a leftward
        /// swipe finishes.
        /// </summary>
        private event EventHandler SwipeLeft;
        /// <summary>
        /// Virtual, so a subclass can run code before or instead of raising SwipeLeft; skipping the
        /// raise also skips the index change.
        /// </summary>
        protected virtual void OnSwipeLeft()
        {
            if (this.SwipeLeft != null)
            {
                this.SwipeLeft(this, new EventArgs());
            }
        }

        /// <summary>
        /// Counterpart of SwipeLeft for a rightward swipe, whose handler goes to the previous
        /// index.
        /// </summary>
        private event EventHandler SwipeRight;
        protected virtual void OnSwipeRight()
        {
            if (this.SwipeRight != null)
            {
                this.SwipeRight(this, new EventArgs());
            }
        }

        /// <summary>
        /// Both flags start false and gate the gestures. A leftward drag leads to the next page
        /// only when CanSwipeLeft is true, and a rightward drag leads to the previous page only
        /// when CanSwipeRight is true. DefineNavigation and OnApplyTemplate set them.
        /// </summary>
        public static readonly DependencyProperty CanSwipeLeftProperty = DependencyProperty.Register("CanSwipeLeft", typeof(bool), typeof(SwipeContentControl), new PropertyMetadata(false));
        public static readonly DependencyProperty CanSwipeRightProperty = DependencyProperty.Register("CanSwipeRight", typeof(bool), typeof(SwipeContentControl), new PropertyMetadata(false));

        public bool CanSwipeLeft
        {
            get { return (bool)GetValue(CanSwipeLeftProperty); }
            set { SetValue(CanSwipeLeftProperty, value); }
        }

        public bool CanSwipeRight
        {
            get { return (bool)GetValue(CanSwipeRightProperty); }
            set { SetValue(CanSwipeRightProperty, value); }
        }
        #endregion HookHandlers

        public SwipeContentControl()
        {
            // DragDelta and DragCompleted cast RenderTransform to TranslateTransform and move its
            // X, so it must be one.
            this.RenderTransform = new TranslateTransform();

            // Makes the default style, and so the template, be looked up under this type.
            this.DefaultStyleKey = typeof(SwipeContentControl);

            this.SwipeLeft += new EventHandler(SwipeContentControl_SwipeLeft);
            this.SwipeRight += new EventHandler(SwipeContentControl_SwipeRight);

            this.Loaded += new RoutedEventHandler(SwipeContentControl_Loaded);
        }

        void SwipeContentControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Derives the flags from SelectedIndex, where left means toward a higher index: at index 0
        /// only left is allowed, and at the last index only right. The checks run in order, so with
        /// a single item index 0 is also the last index and the second check wins, leaving left
        /// false and right true. Example with 4 items: index 0 gives left only, 3 gives right only,
        /// and 1 or 2 give both. An index of -1 matches no check and leaves the flags as they were.
        /// </summary>
        private void DefineNavigation()
        {
            if (this.SelectedIndex == 0)
            {
                CanSwipeLeft = true;
                CanSwipeRight = false;
            }

            if (this.SelectedIndex == this.Items.Count - 1)
            {
                CanSwipeLeft = false;
                CanSwipeRight = true;
            }

            if ((this.SelectedIndex > 0) && (this.SelectedIndex < this.Items.Count - 1))
            {
                CanSwipeLeft = true;
                CanSwipeRight = true;
            }
        }

        /// <summary>
        /// A rightward swipe goes to the previous page. DefineNavigation runs again after the
        /// change, even though UpdateSelectedItem has usually run it already.
        /// </summary>
        private void SwipeContentControl_SwipeRight(object sender, EventArgs e)
        {
            NavigateByIndexChange(-1);

            this.DefineNavigation();
        }

        private void SwipeContentControl_SwipeLeft(object sender, EventArgs e)
        {
            NavigateByIndexChange(1);

            this.DefineNavigation();
        }

        /// <summary>
        /// Moves the selection by indexDelta, wrapping at both ends. With 4 items, index 3 plus 1
        /// gives 4, which becomes 0; index 0 minus 1 gives -1, which becomes 3. An index of -1
        /// means nothing is selected, so nothing moves. The write to SelectedIndex goes through
        /// OnSelectedIndexPropertyChanged and UpdateSelectedIndex, which sets SelectedItem and so
        /// runs the full selection update.
        /// </summary>
        private void NavigateByIndexChange(int indexDelta)
        {
            int index = this.SelectedIndex;

            if (index == -1)
            {
                return;
            }
            index += indexDelta;
            if (index >= this.Items.Count)
            {
                index = 0;
            }
            else if (index < 0)
            {
                index = this.Items.Count - 1;
            }
            this.SelectedIndex = index;
        }

        /// <summary>
        /// Template part whose TranslateTransform the manipulation handlers move by the full drag
        /// distance.
        /// </summary>
        ItemsPresenter _itemsPresenter;
        /// <summary>
        /// Template part holding the header controls built by UpdateHeaders; it moves by half the
        /// drag distance.
        /// </summary>
        ItemsControl _headersList;
        /// <summary>
        /// Fixed at 2 and read only in OnApplyTemplate, for the first swipe flags. With 5 items it
        /// lies between 0 and 4, so both flags become true. With 3 items it is the last index,
        /// giving right only. With 2 items or fewer no branch matches, and the flags keep their
        /// values until a selection change runs DefineNavigation.
        /// </summary>
        int visibilityItem = 2;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _itemsPresenter = GetTemplateChild("PivotItemPresenter") as ItemsPresenter;

            if (_itemsPresenter != null)
            {
                // A fresh TranslateTransform, so the manipulation handlers can cast it and move X
                // starting from 0.
                _itemsPresenter.RenderTransform = new TranslateTransform();
            }

            _headersList = GetTemplateChild("HeadersListElement") as ItemsControl;

            if (_headersList != null)
            {
                _headersList.RenderTransform = new TranslateTransform();
            }

            // Headers are built here because UpdateHeaders does nothing while _headersList is
            // null, which is the case for items added before the template was applied.
            this.UpdateHeaders();

            if (visibilityItem == 0)
            {
                CanSwipeLeft = true;
                CanSwipeRight = false;
            }
            else
            if ((visibilityItem > 0) && (visibilityItem < this.Items.Count - 1))
            {
                CanSwipeLeft = true;
                CanSwipeRight = true;
            }
            else
            if (visibilityItem == this.Items.Count - 1)
            {
                CanSwipeLeft = false;
                CanSwipeRight = true;
            }

            // The parent must be a Grid, or the cast throws. The drag is tracked on the parent's
            // manipulation events, so a drag anywhere in that Grid moves this control's parts.
            if (this.Parent != null)
            {
                ((Grid)this.Parent).ManipulationDelta += new System.EventHandler<System.Windows.Input.ManipulationDeltaEventArgs>(this.SwipeContentControl_ManipulationDelta);
                ((Grid)this.Parent).ManipulationCompleted += new System.EventHandler<System.Windows.Input.ManipulationCompletedEventArgs>(this.SwipeContentControl_ManipulationCompleted);
            }

            // A negative index is set to 0, which runs the change callback. Otherwise the existing
            // index goes through UpdateSelectedIndex again, so SelectedItem is derived from it now
            // that items exist. If SelectedItem already equals that item, no SelectedItem callback
            // fires, so pages and headers are updated below in either case.
            if (this.Items.Count > 0)
            {
                if (this.SelectedIndex < 0)
                {
                    this.SelectedIndex = 0;
                }
                else
                {
                    this.UpdateSelectedIndex(-1, this.SelectedIndex);
                }
            }
            // With no items both calls do nothing: the loop makes no pass, and
            // SetSelectedHeaderIndex checks the count.
            UpdateVisibleContent(this.SelectedIndex);
            SetSelectedHeaderIndex(this.SelectedIndex);
        }

        /// <summary>
        /// Each item's page is its container: the item itself for a CustomPivotItem.
        /// </summary>
        void UpdateVisibleContent(int index)
        {
            // Only the page at index becomes visible. Every other page is hidden, and when index
            // is -1 all pages are hidden.
            for (int i = 0; i < this.Items.Count; i++)
            {
                UpdateItemVisibility(this.GetContainer(this.Items[i]), i == index);
            }
        }

        /// <summary>
        /// Finds the panel hosting the item containers as the visual parent of the container at
        /// index 0 and caches it in _itemsPanel, so later calls return true at once. It returns
        /// false while no container exists for index 0, as with an empty list.
        /// </summary>
        bool TryHasItemsHost()
        {
            if (_itemsPanel != null)
                return _itemsPanel != null;

            if (this.ItemContainerGenerator != null)
            {
                DependencyObject firstContainer = this.ItemContainerGenerator.ContainerFromIndex(0);

                if (firstContainer != null)
                {
                    _itemsPanel = VisualTreeHelper.GetParent(firstContainer) as System.Windows.Controls.Panel;
                    return _itemsPanel != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Hidden pages keep their place in layout: they are made transparent and ignore touches
        /// rather than being collapsed. A page that was collapsed elsewhere is made visible again
        /// when selected, but this method never collapses one.
        /// </summary>
        protected virtual void UpdateItemVisibility(CustomPivotItem element, bool toVisible)
        {
            if (element != null)
            {
                element.Opacity = toVisible ? 1.0 : 0.0;
                element.IsHitTestVisible = toVisible;
                if (toVisible == true && element.Visibility == Visibility.Collapsed)
                {
                    element.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// _ignorePropertyChange is a one-shot flag. Code that wants its next write left
        /// unprocessed sets it, and the next callback, here or in OnSelectedItemPropertyChanged,
        /// clears it and returns. A write that does not change the value raises no callback, so the
        /// flag stays set until the next real change.
        /// </summary>
        private static void OnSelectedIndexPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SwipeContentControl pivot = d as SwipeContentControl;

            if (pivot._ignorePropertyChange)
            {
                pivot._ignorePropertyChange = false;
                return;
            }

            pivot.UpdateSelectedIndex((int)e.OldValue, (int)e.NewValue);
        }

        /// <summary>
        /// Applies the same one-shot flag check as for SelectedIndex, then runs the full selection
        /// update.
        /// </summary>
        private static void OnSelectedItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SwipeContentControl pivot = d as SwipeContentControl;

            if (pivot._ignorePropertyChange)
            {
                pivot._ignorePropertyChange = false;
                return;
            }

            pivot.UpdateSelectedItem(e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Derives SelectedItem from the new index. When items exist, an index outside 0..Count-1
        /// puts the old index back, with the flag set so that write is not processed, and throws
        /// ArgumentException; with 3 items, setting 5 restores the previous index and throws. With
        /// no items any index is accepted and SelectedItem becomes null.
        /// </summary>
        private void UpdateSelectedIndex(int oldIndex, int newIndex)
        {
            object item = null;
            int count = this.Items.Count;

            if (newIndex >= 0 && newIndex < count)
            {
                item = this.Items[newIndex];
            }
            else if (count > 0)
            {
                this._ignorePropertyChange = true;
                this.SelectedIndex = oldIndex;
                throw new ArgumentException("SelectedIndex");
            }

            if (newIndex < 0 && this.Items.Count > 0)
            {
                this._ignorePropertyChange = true;
                this.SelectedIndex = 0;
                throw new ArgumentException("SelectedIndex");
            }

            // If the item is already the SelectedItem no callback fires, which keeps
            // SetSelectedIndexInternal from running the selection update twice.
            this.SelectedItem = item;
        }

        /// <summary>
        /// Shows the header at selectedIndex and collapses the rest. It relies on
        /// _headersList.Items holding one PivotHeaderItem per item in the same order, as
        /// UpdateHeaders builds it, and on selectedIndex lying within that range.
        /// </summary>
        private void SetSelectedHeaderIndex(int selectedIndex)
        {
            try
            {
                // Set for the duration of the header writes; the finally block clears it even if a
                // cast or an index throws.
                this._updatingHeaderItems = true;

                if (this._headersList != null && this.Items.Count > 0)
                {
                    ((PivotHeaderItem)_headersList.Items[selectedIndex]).Visibility = Visibility.Visible;

                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        if (i != selectedIndex)
                        {
                            ((PivotHeaderItem)_headersList.Items[i]).Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            finally
            {
                this._updatingHeaderItems = false;
            }
        }

        /// <summary>
        /// Writes newIndex - 1 first with the flag set, so that write is swallowed, then writes
        /// newIndex, which is processed. Example: with SelectedIndex 0 and newIndex 2, the value 1
        /// is written and ignored, then 2 runs UpdateSelectedIndex(1, 2). That call assigns
        /// Items[2], the item already selected, so no second SelectedItem callback follows.
        /// </summary>
        private void SetSelectedIndexInternal(int newIndex)
        {
            this._ignorePropertyChange = true;
            this.SelectedIndex = newIndex - 1;
            this.SelectedIndex = newIndex;
        }

        /// <summary>
        /// Rejects null while items exist: the old value is restored with the flag set, and
        /// ArgumentException is thrown. Otherwise the indices come from Items.IndexOf, and
        /// SelectedIndex is brought into line when it differs.
        /// </summary>
        private void UpdateSelectedItem(object oldValue, object newValue)
        {
            if (newValue == null && this.Items.Count > 0)
            {
                this._ignorePropertyChange = true;
                this.SelectedItem = oldValue;
                throw new ArgumentException("SelectedItem");
            }

            int oldIndex = this.Items.IndexOf(oldValue);
            int newIndex = this.Items.IndexOf(newValue);
            CustomPivotItem newContainer = this.GetContainer(newValue);
            CustomPivotItem oldContainer = this.GetContainer(oldValue);

            // The header, index, swipe flags, event and page visibility are updated in this
            // order, so SelectionChanged handlers already see a matching SelectedIndex and header.
            this.SetSelectedHeaderIndex(newIndex);

            if (this.SelectedIndex != newIndex)
            {
                this.SetSelectedIndexInternal(newIndex);
            }

            // Runs after the index is synced, so the flags match the new page before handlers see
            // the event.
            this.DefineNavigation();

            // Each is a one-element list; the old value may be null on the first selection.
            List<object> removed = new List<object>() { oldValue };
            List<object> added = new List<object>() { newValue };


            OnSelectionChanged(new SelectionChangedEventArgs(removed, added));
            UpdateVisibleContent(this.SelectedIndex);
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // The delegate is copied to a local so the null check and the call use the same value.
            SelectionChangedEventHandler handler = this.SelectionChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Rebuilds all headers on any collection change, then forces a synchronous layout pass
        /// before the selection is derived again.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            this.UpdateHeaders();

            base.OnItemsChanged(e);

            this.UpdateLayout();

            // Items that come after the template was applied with none are selected as
            // OnApplyTemplate selects them.
            if (this._itemsPresenter != null && this.SelectedItem == null && this.Items.Count > 0)
            {
                this.UpdateSelectedIndex(-1, this.SelectedIndex < 0 ? 0 : this.SelectedIndex);
            }
        }

        /// <summary>
        /// _updatingHeaderItems is true only while header items are being written.
        /// _ignorePropertyChange is the one-shot flag shared by both property callbacks, and
        /// _itemsPanel caches what TryHasItemsHost finds.
        /// </summary>
        private bool _updatingHeaderItems = false, _ignorePropertyChange = false;
        private Panel _itemsPanel = null;

        /// <summary>
        /// Builds one new header per item, in item order, and replaces the whole header source, so
        /// header indices match item indices; an empty list sets the source to null. Each header's
        /// visibility comes from its binding until SetSelectedHeaderIndex sets it.
        /// </summary>
        private void UpdateHeaders()
        {
            if (this._headersList != null)
            {
                List<PivotHeaderItem> headerItems = new List<PivotHeaderItem>();

                int count = this.Items.Count;
                for (int i = 0; i < count; i++)
                {
                    object item = this.Items[i];
                    headerItems.Add(this.CreateHeaderBindingControl(item));
                }

                try
                {
                    this._updatingHeaderItems = true;
                    this._headersList.ItemsSource = (count == 0) ? null : headerItems;
                }
                finally
                {
                    this._updatingHeaderItems = false;
                }
            }
        }

        /// <summary>
        /// For a CustomPivotItem, the header content is bound one way to the item's Header and
        /// shown with its HeaderTemplate, and the header Visibility follows the item's Visibility.
        /// For any other item both bindings have no path, so the content is the item itself and
        /// Visibility binds to the item object. If SetBinding throws, null is returned and added to
        /// the header list as it is.
        /// </summary>
        private PivotHeaderItem CreateHeaderBindingControl(object item)
        {
            // Every header starts enabled and marked selected; which one shows is decided by
            // Visibility alone.
            PivotHeaderItem headerItem = new PivotHeaderItem() { IsEnabled = true, IsSelected = true };

            Binding headerBinding = new Binding() { Source = item };
            Binding visibilityBinding = new Binding() { Source = item };
            var pivotItem = item as CustomPivotItem;
            if (pivotItem != null)
            {
                headerBinding.Path = new PropertyPath("Header");
                headerItem.ContentTemplate = pivotItem.HeaderTemplate;
                visibilityBinding.Path = new PropertyPath("Visibility");
            }
            try
            {
                headerBinding.Mode = BindingMode.OneWay;
                visibilityBinding.Mode = BindingMode.OneWay;
                headerItem.SetBinding(ContentControl.ContentProperty, headerBinding);
                headerItem.SetBinding(FrameworkElement.VisibilityProperty, visibilityBinding);
                return headerItem;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides on release whether the drag was a swipe. Headers move at half the drag distance,
        /// so the header threshold of 60 matches the page threshold of 120: a 130-pixel rightward
        /// drag with CanSwipeRight can leave the header at 65 and the pages at 130, so both slide
        /// out. A positive X means a rightward drag. Below the threshold, or when the direction is
        /// not allowed, a displaced part is animated back to 0.
        /// </summary>
        public void SwipeContentControl_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            TranslateTransform headerTransform = (TranslateTransform)_headersList.RenderTransform;

            if (headerTransform.X > 60 && this.CanSwipeRight)
            {
                // The parts move one width plus 20 past the edge, so they are fully out of view
                // before they jump.
                double offset = this.ActualWidth + 20;

                _headersList.Animate("Opacity", 100, 0);
                // After the slide-out, the callback puts the header on the opposite side at
                // -offset and slides it back to 0 while fading it in, so the new header enters
                // from the left.
                _headersList.Animate("(RenderTransform).(TranslateTransform.X)", 100, offset, (element) =>
                {
                    headerTransform = (TranslateTransform)_headersList.RenderTransform;
                    headerTransform.X = -offset;

                    _headersList.Animate("Opacity", 100, 1);
                    _headersList.Animate("(RenderTransform).(TranslateTransform.X)", 100, 0);
                }
                );
            }
            else if (headerTransform.X < -60 && this.CanSwipeLeft)
            {
                double offset = this.ActualWidth + 20;

                _headersList.Animate("Opacity", 100, 0);
                _headersList.Animate("(RenderTransform).(TranslateTransform.X)", 100, -offset, (element) =>
                {
                    headerTransform = (TranslateTransform)_headersList.RenderTransform;
                    headerTransform.X = offset;

                    _headersList.Animate("Opacity", 100, 1);
                    _headersList.Animate("(RenderTransform).(TranslateTransform.X)", 100, 0);
                });
            }
            else
                if (headerTransform.X != 0)
                {
                    _headersList.Animate("(RenderTransform).(TranslateTransform.X)", 100, 0);
                }

            TranslateTransform transform = (TranslateTransform)_itemsPresenter.RenderTransform;

            // OnSwipeRight runs in the completion callback, while the old page is off-screen at
            // opacity 0. The selection and the visible page change unseen before the presenter
            // slides back in from the left.
            if (transform.X > 120 && this.CanSwipeRight)
            {
                double offset = this.ActualWidth + 20;


                _itemsPresenter.Animate("Opacity", 100, 0);
                _itemsPresenter.Animate("(RenderTransform).(TranslateTransform.X)", 100, offset, (element) =>
                {
                    OnSwipeRight();

                    transform = (TranslateTransform)_itemsPresenter.RenderTransform;
                    transform.X = -offset;


                    _itemsPresenter.Animate("Opacity", 100, 1);
                    _itemsPresenter.Animate("(RenderTransform).(TranslateTransform.X)", 150, 0);
                }
                );
            }
            else
                if (transform.X < -120 && this.CanSwipeLeft)
                {
                    // Mirror of the rightward case: the presenter leaves to the left, OnSwipeLeft
                    // advances the index, and the new page enters from the right.
                    double offset = this.ActualWidth + 20;

                    _itemsPresenter.Animate("Opacity", 100, 0);
                    _itemsPresenter.Animate("(RenderTransform).(TranslateTransform.X)", 100, -offset, (element) =>
                    {
                        OnSwipeLeft();

                        transform = (TranslateTransform)_itemsPresenter.RenderTransform;
                        transform.X = offset;

                        _itemsPresenter.Animate("Opacity", 100, 1);
                        _itemsPresenter.Animate("(RenderTransform).(TranslateTransform.X)", 150, 0);
                    });
                }
                else
                    if (transform.X != 0)
                    {
                        _itemsPresenter.Animate("(RenderTransform).(TranslateTransform.X)", 200, 0);
                    }
        }

        /// <summary>
        /// Moves both parts with each movement step. In a blocked direction a part at rest stays at
        /// 0, but a part already displaced keeps following the finger, so it can be dragged back.
        /// In an allowed direction, while the part is at rest, steps between -15 and 15 are ignored
        /// as a dead zone. Each return ends the whole method, so a return in a header block also
        /// leaves the pages unmoved: a first step of 10 moves nothing, and a step of 20 moves the
        /// header by 10 and the pages by 20.
        /// </summary>
        void SwipeContentControl_ManipulationDelta(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
        {
            TranslateTransform headerTransform = (TranslateTransform)_headersList.RenderTransform;

            if (e.DeltaManipulation.Translation.X < 0 && !CanSwipeLeft || e.DeltaManipulation.Translation.X > 0 && !CanSwipeRight)
            {
                if (headerTransform.X == 0)
                    return;

                // Halved so the headers trail the pages.
                headerTransform.X += e.DeltaManipulation.Translation.X / 2;
            }

            if (e.DeltaManipulation.Translation.X < 0 && CanSwipeLeft || e.DeltaManipulation.Translation.X > 0 && CanSwipeRight)
            {
                if (headerTransform.X == 0 && (e.DeltaManipulation.Translation.X > -15 && e.DeltaManipulation.Translation.X < 15))
                    return;

                headerTransform.X += e.DeltaManipulation.Translation.X / 2;
            }

            if (e.DeltaManipulation.Translation.X < 0 && !CanSwipeLeft || e.DeltaManipulation.Translation.X > 0 && !CanSwipeRight)
            {
                TranslateTransform itemsTransform = (TranslateTransform)_itemsPresenter.RenderTransform;
                if (itemsTransform.X == 0)
                    return;

                itemsTransform.X += e.DeltaManipulation.Translation.X;
            }

            if (e.DeltaManipulation.Translation.X < 0 && CanSwipeLeft || e.DeltaManipulation.Translation.X > 0 && CanSwipeRight)
            {
                TranslateTransform itemsTransform = (TranslateTransform)_itemsPresenter.RenderTransform;
                if (itemsTransform.X == 0 && (e.DeltaManipulation.Translation.X > -15 && e.DeltaManipulation.Translation.X < 15))
                    return;

                itemsTransform.X += e.DeltaManipulation.Translation.X;
            }
        }

        /// <summary>
        /// Applies the same dead zone as ManipulationDelta, but to the whole control's
        /// RenderTransform, driven by toolkit gesture events. Unlike ManipulationDelta, a drag in a
        /// blocked direction is ignored even when the control is already displaced.
        /// </summary>
        void DragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            TranslateTransform transform = (TranslateTransform)this.RenderTransform;

            if (e.HorizontalChange < 0 && CanSwipeLeft
                || e.HorizontalChange > 0 && CanSwipeRight)
            {
                if (transform.X == 0 && (e.HorizontalChange > -15 && e.HorizontalChange < 15))
                    return;

                transform.X += e.HorizontalChange;
            }
        }

        /// <summary>
        /// Uses the same thresholds and sequence as the page part of ManipulationCompleted, applied
        /// to the whole control. After OnSwipeRight or OnSwipeLeft, one more animation to the same
        /// off-screen position runs before the control jumps to the opposite side and slides back
        /// in.
        /// </summary>
        void DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            TranslateTransform transform = (TranslateTransform)this.RenderTransform;

            if (transform.X > 120 && this.CanSwipeRight)
            {
                double offset = this.ActualWidth + 20;

                this.Animate("Opacity", 100, 0);
                this.Animate("(RenderTransform).(TranslateTransform.X)", 100, offset, (element) =>
                {
                    OnSwipeRight();

                    this.Animate("(RenderTransform).(TranslateTransform.X)", 100, offset, (element2) =>
                    {
                        transform = (TranslateTransform)this.RenderTransform;
                        transform.X = -offset;

                        this.Animate("Opacity", 100, 1);
                        this.Animate("(RenderTransform).(TranslateTransform.X)", 150, 0);
                    }
                    );
                }
                );
            }
            else
                if (transform.X < -120 && this.CanSwipeLeft)
                {
                    double offset = this.ActualWidth + 20;

                    this.Animate("Opacity", 100, 0);
                    this.Animate("(RenderTransform).(TranslateTransform.X)", 100, -offset, (element) =>
                    {
                        OnSwipeLeft();

                        this.Animate("(RenderTransform).(TranslateTransform.X)", 100, -offset, (element2) =>
                        {
                            transform = (TranslateTransform)this.RenderTransform;
                            transform.X = offset;

                            this.Animate("Opacity", 100, 1);
                            this.Animate("(RenderTransform).(TranslateTransform.X)", 150, 0);
                        }
                        );
                    });
                }
                else
                    if (transform.X != 0)
                    {
                        this.Animate("(RenderTransform).(TranslateTransform.X)", 200, 0);
                    }
        }
    }
}
