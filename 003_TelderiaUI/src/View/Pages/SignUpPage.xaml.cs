/*
 * Code-behind for the sign-up page, built on PageWithScrollViewer. On arrival it shows the system
 * tray and calls the view model's NavigatedTo for every navigation mode except Back, so returning
 * from another page does not rerun it. Two manipulation handlers give a ListPicker pressed
 * styling: background and border take the ControlPressedBackgroundBrush resource while a touch
 * manipulation runs and ControlNormalBackgroundBrush once it completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Toolkit.Controls;
using Microsoft.Phone.Shell;
using Telderia.UI.ViewModel.Page;

namespace Telderia.UI.View.Pages
{
    public partial class SignUpPage : PageWithScrollViewer
    {
        public SignUpPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            SystemTray.IsVisible = true;            

            // New, Forward, Refresh and Reset arrivals all reach NavigatedTo; only Back skips it.
            if (e.NavigationMode != System.Windows.Navigation.NavigationMode.Back)
            {
                (DataContext as SignUpPageViewModel).NavigatedTo();
            }
        }

        private void secretBox_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            Microsoft.Phone.Controls.ListPicker picker = sender as Microsoft.Phone.Controls.ListPicker;
            // Senders other than a ListPicker are ignored.
            if (picker != null)
            {
                picker.Background = Application.Current.Resources["ControlPressedBackgroundBrush"] as SolidColorBrush;
                picker.BorderBrush = Application.Current.Resources["ControlPressedBackgroundBrush"] as SolidColorBrush;
            }
        }

        private void secretBox_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            Microsoft.Phone.Controls.ListPicker picker = sender as Microsoft.Phone.Controls.ListPicker;
            // Restores both brushes to the normal resource, undoing the pressed look set when the
            // manipulation started.
            if (picker != null)
            {
                picker.Background = Application.Current.Resources["ControlNormalBackgroundBrush"] as SolidColorBrush;
                picker.BorderBrush = Application.Current.Resources["ControlNormalBackgroundBrush"] as SolidColorBrush;
            }
        }
    }
}
