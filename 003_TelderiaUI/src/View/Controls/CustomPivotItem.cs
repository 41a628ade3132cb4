/*
 * A ContentControl that adds Header and HeaderTemplate dependency properties, both null by
 * default, so a pivot-like container can show a templated header for each item.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    public class CustomPivotItem : ContentControl
    {
        public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(CustomPivotItem), new PropertyMetadata(null));
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(CustomPivotItem), new PropertyMetadata(null));

        public CustomPivotItem()
            : base()
        {
            // Makes the control use the implicit style keyed to CustomPivotItem instead of the one
            // inherited from ContentControl.
            DefaultStyleKey = typeof(CustomPivotItem);
        }

        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetValue(HeaderTemplateProperty, value); }
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }
}
