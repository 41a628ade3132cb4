/*
 * Registers a string dependency property named "propertyName" with a null default under
 * CustomImage; the class declares nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
	public class CustomImage
	{
		public static readonly DependencyProperty PropertyNameProperty = DependencyProperty.Register("propertyName", typeof(string), typeof(CustomImage), new PropertyMetadata(null));

		public CustomImage()
		{
		}
	}
}
