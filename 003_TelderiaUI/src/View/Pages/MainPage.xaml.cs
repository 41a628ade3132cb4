/*
 * Main mail screen that sends the user to service selection when no account is set, and otherwise
 * loads its view model and reopens a stored draft. SwipeControl panels are switched by index from
 * header taps. Each panel change, or the rate control hiding, rebuilds the application bar.
 * Arriving here binds the system tray to the view model and clears the back stack. A pending
 * RefreshOnLoad triggers a single mail list update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using HockeyApp;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Microsoft.Phone.Controls;
using System.Windows.Data;
using DorvaTec;
using Microsoft.Phone.Shell;
using Telderia.Model;
using Telderia.UI.ViewModel.Page;
using Telderia.UI.View.Controls;
using Microsoft.Phone.Tasks;
using Toolkit;
using Toolkit.Controls;

namespace Telderia.UI.View.Pages
{
    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();

            CrashHandler.Instance.HandleCrashes();
            Loaded += MainPage_Loaded;
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Without an account only service selection and preload actions with false run; the
            // view model is not loaded.
            if (App.Locator.ApiHandlersFabric.AccountService.AccountInfo == null)
            {
                PageNavigationHelper.ShowSelectServicePage();
                App.InvokePreloadActions(false);
            }
            else
            {
                var pageViewModel = DataContext as MainPageViewModel;
                if (pageViewModel != null)
                    pageViewModel.Load();

                // A draft kept in the cache handler opens the write mail page right after loading,
                // as a new mail with no source.
                if (WriteMailPageViewModel.HasStoredDraft(App.Locator.ApiHandlersFabric.CacheHandler))
                    PageNavigationHelper.ShowWriteMailPage(SendType.New, null,
                                                           PageNavigationHelper.NavigateMethod.Navigate);
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The one-way binding lets the view model's IsSystemTrayVisible drive the tray, and
            // setting it to true below shows the tray on every arrival.
            var binding = new Binding("IsSystemTrayVisible") { Mode = BindingMode.OneWay, Source = DataContext };
            SetBinding(SystemTray.IsVisibleProperty, binding);

            (DataContext as MainPageViewModel).IsSystemTrayVisible = true;

            // Removing every back entry makes this page the root of history, so back has no
            // earlier page to return to.
            while (NavigationService.CanGoBack)
            {
                NavigationService.RemoveBackEntry();
            }

            var mainPageViewModel = DataContext as MainPageViewModel;

            if (mainPageViewModel != null && mainPageViewModel.RefreshOnLoad)
            {
                mainPageViewModel.UpdateMailList(null);
                // Resetting the flag after the update means later arrivals do not refresh the list
                // again until something sets it once more.
                mainPageViewModel.RefreshOnLoad = false;
            }
        }

        private void AccButton_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Indexes 0, 1 and 2 select SwipeControl panels; Folders_OnTap and Account_OnTap both
            // pick index 2.
            SwipeControl.SelectedIndex = 0;
        }

        private void Folders_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            SwipeControl.SelectedIndex = 2;
        }

        private void FoldersButtonItem_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            SwipeControl.SelectedIndex = 1;
        }

        private void Folders_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MailList.ScrollToBegin();
        }

        /// <summary>
        /// A tapped mail opens; the selection is cleared so that the same mail opens again on the
        /// next tap.
        /// </summary>
        private void Mail_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var mail = MailList.SelectedItem as Mail;
            // Clearing SelectedItem below raises this handler again with no selection, and this
            // check ends that second call.
            if (mail == null) return;
            MailList.SelectedItem = null;
            ((MainPageViewModel)DataContext).OpenMail.Execute(mail);
        }

        private void SwipeControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DefineApplicationBar();
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter moves focus from the text box to the page.
            if (e.Key == Key.Enter) Focus();
        }

        private void TextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void Account_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            SwipeControl.SelectedIndex = 2;
            // Besides switching to index 2, the mail list scrolls back to its start.
            MailList.ScrollToBegin();
        }

        private void RateControl_OnVisibilityChanged(object sender, RateMePlease.VisibilityEventArgs args)
        {
            if (args.IsVisible)
            {
                // While the rate control is visible the application bar stays hidden; once it
                // hides, DefineApplicationBar builds the bar again.
                if (ApplicationBar.IsVisible) ApplicationBar.IsVisible = false;
            }
            else
            {
                DefineApplicationBar();
            }
        }
    }
}
