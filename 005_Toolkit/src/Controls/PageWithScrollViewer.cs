/*
 * Mirrors the Y offset of the application frame's first TranslateTransform onto the page. On load
 * it finds the first ScrollViewer under the page content, hooks focus events on every TextBox
 * beneath it, and only then binds TranslateY to that transform. Each TranslateY change shifts the
 * content against the offset and, while a TextBox has focus, shrinks and rescrolls the
 * ScrollViewer. If the content, ScrollViewer, frame or TransformGroup is missing, setup stops and
 * nothing is bound.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace Toolkit.Controls {
  // Hack for soft keyboards overlaying app
  public class PageWithScrollViewer : PhoneApplicationPage {

    /// <summary>
    /// Each change calls UpdateTopMargin, which needs _layoutRoot and _scrollViewer; the binding is
    /// set only after both are found.
    /// </summary>
    public static readonly DependencyProperty TranslateYProperty =
        DependencyProperty.Register("TranslateY", typeof(double), typeof(PageWithScrollViewer),
        new PropertyMetadata(0.0, OnTranslateYPropertyChanged));
    private const double KeyboardPortraitHeight = 339;

    /// <summary>
    /// Set by GotFocus and cleared by LostFocus of any hooked TextBox.
    /// </summary>
    private bool _isInFocus;
    private double _lastOffset;
    private FrameworkElement _layoutRoot;

    private ScrollViewer _scrollViewer;

    public double TranslateY {
      get { return (double)GetValue(TranslateYProperty); }
      set { SetValue(TranslateYProperty, value); }
    }

    private static void OnTranslateYPropertyChanged(DependencyObject d,
      DependencyPropertyChangedEventArgs e) {
      ((PageWithScrollViewer)d).UpdateTopMargin((double)e.NewValue);
    }

    public PageWithScrollViewer() {
      Loaded += PageWithScrollViewer_Loaded;
    }

    private void PageWithScrollViewer_Loaded(object sender, RoutedEventArgs e) {
      _layoutRoot = Content as FrameworkElement;

      if (_layoutRoot == null) {
        return;
      }

      // The search is depth-first, so this is the first ScrollViewer in child order.
      _scrollViewer = FindVisualChildren<ScrollViewer>(_layoutRoot).FirstOrDefault();

      if (_scrollViewer == null) {
        return;
      }
      PrepareTextBoxControls();
      BindToPageTranslate();
    }

    private void BindToPageTranslate() {
      var root = System.Windows.Application.Current.RootVisual as PhoneApplicationFrame;
      if (root == null) return;

      var group = root.RenderTransform as TransformGroup;
      if (group == null) return;

      // Only the group's first child is used; if it is not a TranslateTransform the cast yields
      // null.
      var translate = group.Children[0] as TranslateTransform;

      var binding = new Binding("Y") { Source = translate };
      this.SetBinding(TranslateYProperty, binding);
    }

    private void UpdateTopMargin(double translateY) {
      // For Y = -200: top margin 200, bottom margin -200 + 339 = 139, scroll offset _lastOffset +
      // 200.
      _layoutRoot.Margin = new Thickness(0, -translateY, 0, 0);

      if (_isInFocus) {
        _scrollViewer.Margin = new Thickness(0, 0, 0, translateY + KeyboardPortraitHeight);
        _scrollViewer.ScrollToVerticalOffset(_lastOffset - translateY);
      }
    }

    private void PrepareTextBoxControls() {
      // Only TextBoxes in the tree at load time are hooked.
      foreach (var textBox in FindVisualChildren<TextBox>(_scrollViewer)) {
        textBox.GotFocus += ScrollViewer_GotFocus;
        textBox.LostFocus += ScrollViewer_LostFocus;
      }
    }

    private void ScrollViewer_LostFocus(object sender, RoutedEventArgs e) {
      _isInFocus = false;
      _scrollViewer.Margin = new Thickness(0, 0, 0, 0);
    }

    private void ScrollViewer_GotFocus(object sender, RoutedEventArgs e) {
      _isInFocus = true;
      // This offset is the base that later scroll compensation adds to.
      _lastOffset = _scrollViewer.VerticalOffset;
    }

    /// <summary>
    /// Parents are added before their descendants, and matches nested inside matches are included
    /// too.
    /// </summary>
    private static IList<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject {
      var childrenList = new List<T>();
      var count = VisualTreeHelper.GetChildrenCount(obj);
      for (var i = 0; i < count; i++) {
        var child = VisualTreeHelper.GetChild(obj, i);

        if (child is T) {
          childrenList.Add((T)child);
        }

        var children = FindVisualChildren<T>(child);

        if (children.Count > 0) {
          childrenList.AddRange(children);
        }
      }
      return childrenList;
    }
  }
}
