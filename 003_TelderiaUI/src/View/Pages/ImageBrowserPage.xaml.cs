/*
 * Hides the system tray each time this page is shown and passes the arrival on to its view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Toolkit.Extensions;
using Telderia.Model;
using Telderia.UI.Services;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using Telderia.UI.ViewModel;
using Telderia.UI.ViewModel.Page;

namespace Telderia.UI.View.Pages
{
	public partial class ImageBrowserPage : PhoneApplicationPage
    {
		public ImageBrowserPage()
        {
			InitializeComponent();
		}

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            SystemTray.IsVisible = false;
            // With a DataContext of any other type nothing more happens, so NavigatedTo runs only
            // for an ImageBrowserPageViewModel.
            var viewModel = DataContext as ImageBrowserPageViewModel;
            if (viewModel != null)
            {
                viewModel.NavigatedTo();
            }
        }
	}
}
