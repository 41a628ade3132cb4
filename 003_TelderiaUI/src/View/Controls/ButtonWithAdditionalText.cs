/*
 * A Button with one extra string dependency property, AdditionalText, whose default is an empty
 * string, so styles and bindings can carry a second text beside Content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    public class ButtonWithAdditionalText : Button
    {
        public ButtonWithAdditionalText()
        {
        }

        public static readonly DependencyProperty AdditionalTextProperty = DependencyProperty.Register(
            "AdditionalText",
            typeof(string),
            typeof(ButtonWithAdditionalText),
            new PropertyMetadata(""));

        public string AdditionalText
        {
            get { return (string)GetValue(AdditionalTextProperty); }
            set { SetValue(AdditionalTextProperty, value); }
        }
    }
}
