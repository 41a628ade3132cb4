/*
 * Selection can be driven three ways, all meeting in SetSelectedIndex: setting ItemsSource or
 * SelectedItem (both look up the item's index), setting SelectedIndex, or calling GoNext and
 * GoPrev. The content control is created on the first selection and then reused, with only its
 * DataContext changing. SwipeLeft and SwipeRight are hooks called with the incoming item before
 * the index moves.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Toolkit.Controls
{
    /// <summary>
    /// Shows one item of a long list at a time in a content control made by
    /// CreateContentControl, and moves to the next or previous item.
    /// </summary>
    public abstract class LongListPivot : ContentControl, IReadItem
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(LongListPivot), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(LongListPivot), new PropertyMetadata(null, OnSelectedItemChanged));

        /// <summary>
        /// A cast view of ItemsSource, walked again by every Count, ElementAt and ToList, so a lazy
        /// source is enumerated each time.
        /// </summary>
        protected IEnumerable<object> itemsource;

        /// <summary>
        /// The content control showing the selected item.
        /// </summary>
        protected FrameworkElement item;

        /// <summary>
        /// -1 means nothing is selected; it is also the value right after a new ItemsSource.
        /// </summary>
        private int _selectedIndex = -1;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public virtual int SelectedIndex
        {
            get { return _selectedIndex; }
            // The public setter always reloads DataContext; subclasses can call SetSelectedIndex
            // with reload false to keep the current content's context.
            set { SetSelectedIndex(value, true); }
        }

        public abstract FrameworkElement CreateContentControl();

        public virtual void SwipeLeft(object newItem)
        {
        }

        public virtual void SwipeRight(object newItem)
        {
        }

        /// <summary>
        /// Selects the item at index; reload gives the content control the item as its
        /// DataContext again.
        /// </summary>
        protected void SetSelectedIndex(int index, bool reload)
        {
            // This runs before any state changes, so an out-of-range index throws and leaves the
            // selection as it was; a null source throws too.
            var newItem = itemsource.ElementAt(index);
            _selectedIndex = index;
            if (item == null)
            {
                item = CreateContentControl();
                Content = item;
            }
            if (reload) item.DataContext = newItem;
            // This re-enters OnSelectedItemChanged, but the index found there already matches, so
            // nothing more happens unless the item also appears earlier in the list.
            SelectedItem = newItem;
        }

        public void GoNext()
        {
            // Example: with 3 items at index 2, 2+1 >= 3, so nothing happens; the hook runs only
            // when a move follows.
            if (itemsource == null || _selectedIndex + 1 >= itemsource.Count()) return;
            SwipeLeft(itemsource.ElementAt(_selectedIndex + 1));
            SelectedIndex = _selectedIndex + 1;
        }

        public void GoPrev()
        {
            if (itemsource == null || _selectedIndex <= 0) return;
            SwipeRight(itemsource.ElementAt(_selectedIndex - 1));
            SelectedIndex = _selectedIndex - 1;
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pivot = (LongListPivot)d;
            pivot.itemsource = e.NewValue != null ? ((IEnumerable)e.NewValue).Cast<object>() : null;
            // Resetting to -1 forces a reselect even when the old SelectedItem sits at the same
            // index in the new list. If it is absent, the index stays -1 while the old content
            // remains shown.
            pivot._selectedIndex = -1;
            pivot.SelectSelectedItem();
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LongListPivot)d).SelectSelectedItem();
        }

        private void SelectSelectedItem()
        {
            if (itemsource == null) return;
            // IndexOf uses Equals and returns the first match. Example: with items [a, b, a],
            // selecting index 2 sets SelectedItem to a, which is found at 0, so the selection
            // jumps back to 0.
            int index = itemsource.ToList().IndexOf(SelectedItem);
            // A SelectedItem that is not in the list leaves the index unchanged.
            if (index >= 0 && index != _selectedIndex) SelectedIndex = index;
        }
    }
}
