/*
 * Handles the profile page's navigation and e-mail box focus. On each arrival it shows the system
 * tray, lets the base page handle navigation, then calls NavigatedTo on the ProfilePageViewModel
 * held in DataContext. The e-mail box's border swaps between two application brush resources as it
 * gains and loses focus.
 */
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows;
using Microsoft.Phone.Info;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telderia.UI.View.Pages
{
    public partial class ProfilePage : PhoneApplicationPage
    {
        public ProfilePage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            SystemTray.IsVisible = true;
            // The cast needs DataContext to be a ProfilePageViewModel; any other object throws
            // InvalidCastException.
            base.OnNavigatedTo(e);
            ((ProfilePageViewModel)DataContext).NavigatedTo();
        }

        private void EMailTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            TextBox emailBox = sender as TextBox;
            if (emailBox == null) return;
            // Selecting the whole address lets the first keystroke replace it.
            emailBox.SelectAll();
            emailBox.BorderBrush = Application.Current.Resources["StandartForegroundBrush"] as SolidColorBrush;
        }

        private void EMailTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox emailBox = sender as TextBox;
            if (emailBox == null) return;
            emailBox.BorderBrush = Application.Current.Resources["StandartBackgroundBrush"] as SolidColorBrush;
        }
    }
}
