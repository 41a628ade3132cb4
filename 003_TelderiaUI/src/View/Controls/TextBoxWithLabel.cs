/*
 * Keeps a bindable MeaningText property and the box's own Text in step both ways: setting
 * MeaningText writes it into Text, and each text edit writes Text back into MeaningText. The loop
 * ends after one round, because a dependency property raises its change callback only when the
 * value really changes. On focus the caret moves to the end of the text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telderia.UI.View.Controls
{
    public class TextBoxWithLabel : TextBox
    {
        /// <summary>
        /// Dependency property Label
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
          DependencyProperty.Register("Label", typeof(string), typeof(TextBoxWithLabel),
          new PropertyMetadata(""));

        /// <summary>
        /// Label getter setter
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set
            {
                SetValue(LabelProperty, value);
            }
        }
        /// <summary>
        /// Callback для свойства <see cref="MeaningTextProperty"/>
        /// </summary>
        private static void MeaningTextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextBoxWithLabel)d).Text = (string) e.NewValue;
        }
        /// <summary>
        /// Dependency property 
        /// </summary>
        public static readonly DependencyProperty MeaningTextProperty =
            DependencyProperty.Register("MeaningText", typeof(string), typeof(TextBoxWithLabel),
            new PropertyMetadata(MeaningTextChangedCallback));

        /// <summary>
        /// Getter Setter Text
        /// </summary>
        public string MeaningText
        {
            get { return (string)GetValue(MeaningTextProperty); }
            set
            {
                SetValue(MeaningTextProperty, value);
            }
        }


        public TextBoxWithLabel()
        {
            AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDownCallback), true);

            TextChanged += TextChangedCallback;
            GotFocus += GotFocusCallback;
        }

        private void GotFocusCallback(object sender, RoutedEventArgs e)
        {
            // Puts the caret after the last character with nothing selected, so "abc" gives
            // position 3 and empty text gives 0.
            SelectionStart = Text.Length;
            SelectionLength = 0;        
        }

        private void TextChangedCallback(object sender, TextChangedEventArgs e)
        {
            // Lets a binding on MeaningText see typed text; when the edit came from MeaningText
            // itself, the value is equal and no callback runs.
            MeaningText = Text;         
        }

        private void OnKeyDownCallback(object sender, KeyEventArgs e)
        {
        }
    }
}
