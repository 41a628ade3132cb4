/*
 * Splits a text value into a leading part and the remainder. The length of the leading part is
 * taken from RunText as it stands when Text changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    public class RunTextBlock : Control
    {
        public static DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RunTextBlock), new PropertyMetadata(string.Empty, TextChanged));

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// The split runs only when RunText is non-empty and Text is at least that long. Otherwise
        /// both parts stay as they were.
        /// </summary>
        private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (RunTextBlock)d;
            if (!string.IsNullOrEmpty(control.RunText) && !string.IsNullOrEmpty(control.Text) && control.Text.Length >= control.RunText.Length)
            {
                // The prefix comes from Text, not from the old RunText value. For example, RunText
                // "xy" with Text "abcd" becomes RunText "ab" and RestText "cd".
                control.RunText = control.Text.Substring(0, control.RunText.Length);
                control.RestText = control.Text.Substring(control.RunText.Length);
            }
        }

        /// <summary>
        /// This property has no change callback. Setting RunText after Text does not split
        /// anything, so RunText must be set before Text.
        /// </summary>
        public static DependencyProperty RunTextProperty = DependencyProperty.Register("RunText", typeof(string), typeof(RunTextBlock), new PropertyMetadata(string.Empty));

        public string RunText
        {
            get
            {
                return (string)GetValue(RunTextProperty);
            }
            set
            {
                SetValue(RunTextProperty, value);
            }
        }

        public static DependencyProperty RestTextProperty = DependencyProperty.Register("RestText", typeof(string), typeof(RunTextBlock), new PropertyMetadata(string.Empty));

        public string RestText
        {
            get
            {
                return (string)GetValue(RestTextProperty);
            }
            set
            {
                SetValue(RestTextProperty, value);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }
    }
}
