/*
 * Keeps a form's scroll viewer usable while the on-screen keyboard (SIP) is up. On Loaded the page
 * binds two dependency properties, one to Y of the first TranslateTransform in the root frame's
 * render transform group and one to the scroll viewer's VerticalOffset. Their static change
 * callbacks feed instance handlers that shift LayoutRoot's top margin and sum scroll deltas. Focus
 * handlers on every TextBox and PasswordBox under the viewer shrink it to the SIP height and
 * restore the full height once focus leaves all text inputs. Both elements are found by name, so
 * ScrollViewerName and LayoutRootName must be set before Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.Phone.Controls;

namespace Telderia.UI.View.Pages
{
    public class ScrollablePage : PhoneApplicationPage
    {
        /// <summary>
        /// The callback negates the bound Y, so a frame moved up (negative Y) reaches the instance
        /// handler as a positive offset.
        /// </summary>
        public static readonly DependencyProperty RootFrameTransformProperty =
            DependencyProperty.Register("RootFrameTransform", typeof(double), typeof(ScrollablePage), new PropertyMetadata(OnRootFrameTransformChanged));

        /// <summary>
        /// Only the difference between the new and old offset is passed on, never the absolute
        /// offset.
        /// </summary>
        public static readonly DependencyProperty ScrollViewerVerticalOffsetProperty =
            DependencyProperty.Register("ScrollViewerVerticalOffset", typeof(double), typeof(ScrollablePage), new PropertyMetadata(OnScrollViewerVerticalOffsetChanged));

        private double _lastScrollOffset;
        /// <summary>
        /// Holds the previous negated frame shift; zero means the frame is not shifted, and
        /// comparing against it tells growth from shrinkage.
        /// </summary>
        private double _lastDelta;
        private double _currentScrollOffset;
        private bool _isSip;
        private bool _isAutoScroll;

        private ScrollViewer _scrollViewer;
        private FrameworkElement _layoutRoot;
        private Binding _transformBinding;

        private const double DefaultScrollViewerFullModeHeight = 760;
        private const double DefaultScrollViewerSipModeHeight = 410;

        /// <summary>
        /// When true, the next lost focus on an input puts focus back on that control instead of
        /// restoring the full height, then clears itself; Loaded also clears it.
        /// </summary>
        public bool IsFromDormant { get; set; }

        private ScrollViewer FormScrollViewer
        {
            // Cached after the first successful lookup; while the lookup yields null it is
            // repeated on every access.
            get { return _scrollViewer ?? (_scrollViewer = FindName(ScrollViewerName) as ScrollViewer); }
        }

        private FrameworkElement LayoutRoot
        {
            get { return _layoutRoot ?? (_layoutRoot = FindName(LayoutRootName) as FrameworkElement); }
        }

        /// <summary>
        /// Only replaced by the default on Loaded when still 0, so a value set earlier from XAML or
        /// code is kept.
        /// </summary>
        public double ScrollViewerFullModeHeight { get; set; }

        public double ScrollViewerSipModeHeight { get; set; }

        public string ScrollViewerName { get; set; }

        public string LayoutRootName { get; set; }

        public ScrollablePage()
        {
            // Bindings and handler wiring come before the height defaults; SIP state is reset each
            // time Loaded fires.
            Loaded += (sender, e) =>
            {
                _isSip = false;
                IsFromDormant = false;
                BindToLayoutRootTransformation();
                BindToScrollViewerVerticalOffset();
                PrepareSipControls();
                // Zero means unset: a page setting only ScrollViewerSipModeHeight = 300 keeps 300
                // and gets 760 for full mode.
                if (ScrollViewerFullModeHeight == 0)
                {
                    ScrollViewerFullModeHeight = DefaultScrollViewerFullModeHeight;
                }
                if (ScrollViewerSipModeHeight == 0)
                {
                    ScrollViewerSipModeHeight = DefaultScrollViewerSipModeHeight;
                }
            };
        }

        private void BindToLayoutRootTransformation()
        {
            var rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            // Without a PhoneApplicationFrame no binding is made, so LayoutRoot's margin never
            // follows the frame.
            if (rootFrame == null) return;

            // The direct cast needs the frame's RenderTransform to be a TransformGroup, else it
            // throws; a first child that is not a TranslateTransform leaves the source null.
            _transformBinding = new Binding("Y")
            {
                Source = (((TransformGroup) (rootFrame.RenderTransform)).Children[0] as TranslateTransform)
            };

            SetBinding(RootFrameTransformProperty, _transformBinding);
        }

        private void BindToScrollViewerVerticalOffset()
        {
            Binding scrollViewerVerticalOffsetBinding = new Binding("Z");
            scrollViewerVerticalOffsetBinding.Source = FormScrollViewer;
            // The path set here is the one the binding follows, so the property tracks
            // VerticalOffset.
            scrollViewerVerticalOffsetBinding.Path = new PropertyPath("VerticalOffset");
            SetBinding(ScrollViewerVerticalOffsetProperty, scrollViewerVerticalOffsetBinding);
        }

        private void PrepareSipControls()
        {
            // Only inputs already in the scroll viewer's visual tree at Loaded get the shared pair
            // of focus handlers.
            foreach (TextBox textBox in FindVisualChildren<TextBox>(FormScrollViewer))
            {
                textBox.GotFocus += OnSipControlGotFocus;
                textBox.LostFocus += OnSipControlLostFocus; 
            }
            foreach (PasswordBox passwordBox in FindVisualChildren<PasswordBox>(FormScrollViewer))
            {
                passwordBox.GotFocus += OnSipControlGotFocus;
                passwordBox.LostFocus += OnSipControlLostFocus; 
            }
        }

        private void EnsureVisible(UIElement cc)
        {
        }

        public void OnSipControlGotFocus(object sender, RoutedEventArgs e)
        {
            // Already in SIP mode, so moving focus between fields does not resize the viewer
            // again.
            if (_isSip)
            {
                UIElement ctr = sender as UIElement;
                if (ctr != null)
                {
                    EnsureVisible(ctr);
                }
                return;
            }

            FormScrollViewer.Height = ScrollViewerSipModeHeight;
            // Forces layout now, so the VerticalOffset read below reflects the shrunken height.
            FormScrollViewer.UpdateLayout();

            // The starting offset is captured only while the frame is unshifted.
            if (_lastDelta == 0)
            {
                _lastScrollOffset = FormScrollViewer.VerticalOffset;
                _currentScrollOffset = FormScrollViewer.VerticalOffset;
            }

            var control = sender as UIElement;
            if(control!=null)
            EnsureVisible(control);
            _isSip = true;
        }

        public void OnSipControlLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsFromDormant)
            {
                var control = sender as Control;
                if(control!=null)
                control.Focus();
                IsFromDormant = false;
                return;
            }

            var currentControl = FocusManager.GetFocusedElement();

            // If FocusManager reports another TextBox or PasswordBox as focused, SIP mode and the
            // small height stay, so hopping between fields causes no resize.
            if(currentControl is TextBox || currentControl is PasswordBox)
                return;

            FormScrollViewer.Height = ScrollViewerFullModeHeight;
            _isSip = false;
        }

        private static void OnRootFrameTransformChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ScrollablePage scrollablePage = (ScrollablePage) source;
            // A frame moved up 336 has Y = -336, giving a delta of 336.
            double delta = -1 * (double) e.NewValue;
            scrollablePage.OnRootFrameTransformChanged(delta);
        }

        private static void OnScrollViewerVerticalOffsetChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ScrollablePage scrollablePage = (ScrollablePage)source;
            scrollablePage.OnScrollViewerVerticalOffsetChanged((double)e.NewValue - (double)e.OldValue);
        }

        private void OnRootFrameTransformChanged(double verticalOffest)
        {
            // Moving LayoutRoot down by the amount the frame moved up leaves page content at its
            // on-screen position: an offset of 336 gives a top margin of 336.
            LayoutRoot.Margin = new Thickness(0,verticalOffest,0,0);

            // A positive offset larger than the last counts as the keyboard appearing: 0 then 336
            // sets SIP mode.
            if (verticalOffest > 0 && verticalOffest > _lastDelta)//Show sip
            {
                _isAutoScroll = false;
                _isSip = true;
            }

            // Zero, negative or smaller positive offsets (336 then 200) count as hiding; an equal
            // positive offset matches neither branch, and SIP mode is left to the focus handlers.
            if (verticalOffest <= 0 || (verticalOffest > 0 && verticalOffest < _lastDelta))//Hide sip
            {
                _isAutoScroll = false;
            }
            // Kept for the next comparison and for the got-focus check of whether the frame is
            // shifted.
            _lastDelta = verticalOffest;
        }

        private void OnScrollViewerVerticalOffsetChanged(double delta)
        {
            // Deltas are summed only in SIP mode; offsets 100 then 160 add 60.
            if (!_isSip || _isAutoScroll)
            {
                return;
            }
            _currentScrollOffset += delta;
        }

        /// <summary>
        /// Depth-first: each child is added before its own descendants, so results follow
        /// visual-tree order; an element with no children yields an empty list.
        /// </summary>
        private static IList<T> FindVisualChildren<T>(DependencyObject obj)
            where T : DependencyObject
        {
            List<T> children = new List<T>();
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                {
                    children.Add((T)child);
                }

                var childrenOfChildren = FindVisualChildren<T>(child);
                if (childrenOfChildren.Count > 0)
                {
                    children.AddRange(childrenOfChildren);
                }
            }

            return children;
        }
    }
}
