/*
 * Swaps an Image's source for the no-avatar profile picture whenever loading fails, by handling
 * ImageFailed while the behavior is attached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Telderia.UI.Behaviors
{
    public class AvatarImageBehavior : Behavior<Image>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.ImageFailed += AssociatedObjectImageFailed;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Removing the handler on detach stops a detached behavior from still reacting to the
            // image's load failures.
            this.AssociatedObject.ImageFailed -= AssociatedObjectImageFailed;
        }

        void AssociatedObjectImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            var image = sender as Image;
            if (image != null)
            {
                image.Source = new System.Windows.Media.Imaging.BitmapImage(Services.MultiResImageChooser.ProfileNoAvatar);
            }
        }
    }
}
