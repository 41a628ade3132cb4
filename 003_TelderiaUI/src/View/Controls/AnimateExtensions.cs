using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Telderia.UI.View.Controls
{
    public static class AnimateExtensions
    {
        /// <summary>
        /// Animates a double property of the element ("Opacity" or
        /// "(RenderTransform).(TranslateTransform.X)") to the value over the duration, then calls
        /// completed with the element.
        /// </summary>
        public static void Animate(this FrameworkElement element, string propertyPath, int milliseconds, double to, Action<FrameworkElement> completed = null)
        {
            var animation = new DoubleAnimation { To = to, Duration = new Duration(TimeSpan.FromMilliseconds(milliseconds)) };
            Storyboard.SetTarget(animation, element);
            Storyboard.SetTargetProperty(animation, new PropertyPath(propertyPath));
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Completed += (s, e) =>
            {
                if (propertyPath == "Opacity") element.Opacity = to;
                else ((TranslateTransform)element.RenderTransform).X = to;
                if (completed != null) completed(element);
            };
            storyboard.Begin();
        }
    }
}
