/*
 * When the account service has no AccountInfo on arrival, the page empties the navigation back
 * stack, so back cannot return to earlier pages.
 */
using System.Windows;
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Controls;

namespace Telderia.UI.View.Pages
{
    public partial class SelectServicePage : PhoneApplicationPage
    {
        public SelectServicePage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (App.Locator.ApiHandlersFabric.AccountService.AccountInfo == null)
            {
                // Entries are removed one at a time until CanGoBack turns false.
                while (NavigationService.CanGoBack)
                {
                    NavigationService.RemoveBackEntry();
                }
            }
        }
    }
}
