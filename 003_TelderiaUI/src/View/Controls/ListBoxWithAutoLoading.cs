/*
 * Extends a list box so that scrolling raises events. Once the template's ScrollViewer has loaded,
 * its VerticalOffset is bound one-way onto a private dependency property. Every change of that
 * property compares the offset with the scrollable height: near the bottom it raises LoadNew, at
 * the very top it raises ReachTop, and in both cases it copies the offset into ScrollPos. Setting
 * ChangeableItemTemplate swaps the item template and re-applies the items source, so existing
 * items are rebuilt with the new template. No scroll event can fire until OnApplyTemplate has
 * found the ScrollViewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telderia.UI.View.Controls
{
    public class ListBoxWithAutoLoading : ListBox
    {
        /// <summary>
        /// Tolerance for treating a floating offset as zero; offsets below it count as the top.
        /// </summary>
        private const double Eps = 0.0000001;

        public static readonly DependencyProperty ChangeableItemTemplateProperty =
            DependencyProperty.Register("ChangeableItemTemplate", typeof(DataTemplate), typeof(ListBoxWithAutoLoading), new PropertyMetadata(null,ChangeableItemTemplateChanged)); 

        /// <summary>
        /// Private target of the one-way binding from the ScrollViewer's VerticalOffset; its change
        /// callback is what runs on every scroll.
        /// </summary>
        private static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof(double), typeof(ListBoxWithAutoLoading),
                new PropertyMetadata(OnVerticallOffsetPropertyChanged));
       

        public static readonly DependencyProperty ScrollPosProperty =
            DependencyProperty.Register(
                "ScrollPos",typeof(double),typeof(ListBoxWithAutoLoading), null);

       
       



        private ScrollViewer _scrollViewer;

        public event EventHandler LoadNew;
        public event EventHandler ReachTop;
        public event EventHandler<CustomEventArgs> ScrollOffset;

        /// <summary>
        /// Runs when the value changes through SetValue, styles or bindings, which bypass the CLR
        /// setter, so the template swap and item rebuild are repeated here.
        /// </summary>
        private static void ChangeableItemTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listBox = (ListBoxWithAutoLoading)d;
            listBox.ItemTemplate = e.NewValue as DataTemplate;
            listBox.InternalItemsUpdate();
        }

        public DataTemplate ChangeableItemTemplate
        {
            get { return GetValue(ChangeableItemTemplateProperty) as DataTemplate; }
            set
            {
                SetValue(ChangeableItemTemplateProperty, value);
                ItemTemplate = value;
                InternalItemsUpdate();
            }
        }


        /// <summary>
        /// Когда в словаре приходят свои шаблоны, то по любому нужно заново вызывать формирование списка, чтобы перебиндить этот темплейт-селектор
        /// </summary>
        private void InternalItemsUpdate()
        {
            // With no items there is nothing to rebuild. Otherwise the source is cleared and
            // restored, so the list regenerates every item container with the current template. A
            // bound source is restored by re-applying its Binding; a plain source is assigned back
            // directly.
            if (ItemsSource!=null)
            {
                BindingExpression be = GetBindingExpression(ItemsSourceProperty);
                if (be != null)
                {
                    Binding b = be.ParentBinding;
                    // Assigning null replaces the binding, which is why the Binding is taken first
                    // and set again afterwards.
                    ItemsSource = null;
                    SetBinding(ItemsSourceProperty, b);
                }
                else
                {
                    var newitems = ItemsSource;
                    ItemsSource = null;
                    ItemsSource = newitems;    
                }
                
            }
        }

        public double ScrollPos
        {
            get { return (double) GetValue(ScrollPosProperty); }
            set { SetValue(ScrollPosProperty, value); }
        }

        public ListBoxWithAutoLoading()
        {
            DefaultStyleKey = typeof (ListBoxWithAutoLoading);
        }

        #region Event handling

        private static void OnVerticallOffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listBox = d as ListBoxWithAutoLoading;
            if (listBox == null) return;
            listBox.OnVerticallOffsetPropertyChanged(e);
        }
        #endregion


        #region Properties handling

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template part must be named ScrollViewer; without it, no scroll event is ever
            // raised.
            _scrollViewer = GetTemplateChild("ScrollViewer") as ScrollViewer;
            if (_scrollViewer != null)
            {
                // The offset binding is set up only once the viewer has loaded, in
                // ScrollViewerLoaded.
                _scrollViewer.Loaded += ScrollViewerLoaded;
            }
        }

        public void ScrollToBegin()
        {
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollToVerticalOffset(0);
            }
        }
        private void ScrollViewerLoaded(object sender, RoutedEventArgs e)
        {
            var mScr = sender as ScrollViewer;
            if (mScr == null) return;
            var binding = new Binding
                              {
                                  Source = mScr,
                                  Path = new PropertyPath("VerticalOffset"),
                                  Mode = BindingMode.OneWay
                              };
            SetBinding(VerticalOffsetProperty, binding);
        }

        protected virtual void OnVerticallOffsetPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_scrollViewer == null) return;
            // With nothing to scroll, no event is raised and ScrollPos is not updated.
            if (_scrollViewer.ScrollableHeight > 0)
            {
                // LoadNew fires within a quarter viewport of the bottom. With ScrollableHeight
                // 1000 and ViewportHeight 800, any offset from 800 on counts. It fires on every
                // offset change inside that zone, so handlers can receive it many times in a row.
                if (_scrollViewer.VerticalOffset >= _scrollViewer.ScrollableHeight - _scrollViewer.ViewportHeight / 4)
                {
                    if (LoadNew != null)
                        LoadNew(this, null);
                }
                else
                    if (_scrollViewer.VerticalOffset < Eps)
                    {
                        if (ReachTop != null) ReachTop(this, null);
                    }


                // ScrollPos follows the offset on every change while there is scrollable content,
                // including the changes that raised an event.
                ScrollPos = _scrollViewer.VerticalOffset;


            }
        }

        #endregion
    }
}
