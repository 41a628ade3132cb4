/*
 * Login page that takes its account provider and a prefilled email from the navigation query
 * string, and decides where the hardware back key leads. Back runs normally when the first
 * back-stack entry is the service selection page or when an account is already set. Otherwise
 * history is cleared and the service selection page is shown instead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Toolkit.Controls;
using Toolkit.UI;
using Microsoft.Phone.Shell;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Telderia.Model;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Telderia.UI.View.Controls;
using Telderia.UI.ViewModel.Page;

namespace Telderia.UI.View.Pages
{
    public partial class LoginPage : Toolkit.Controls.PageWithScrollViewer
    {
        public LoginPage()
        {
            InitializeComponent();
            BackKeyPress += LoginPage_BackKeyPress;
        }

        void LoginPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            var first = NavigationService.BackStack.FirstOrDefault();
            // Matching the page name in the entry's URI text lets back return to service selection
            // through the default navigation.
            if ((first != null) && (first.Source.ToString().Contains("SelectServicePage")))
            {
                return;
            }

            if (App.Locator.ApiHandlersFabric.AccountService.AccountInfo == null)
            {
                while (NavigationService.CanGoBack)
                {
                    NavigationService.RemoveBackEntry();
                }
                // Cancelling stops the default back navigation, which now has no entry left, so
                // the service selection page replaces it.
                e.Cancel = true;
                PageNavigationHelper.ShowSelectServicePage();
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            var viewModel = DataContext as LoginPageViewModel;
            if (viewModel == null)
            { return; }

            if (NavigationContext.QueryString.ContainsKey("serviceName"))
            {
                // Parsing ignores case; a serviceName that names no AccountProviderType member
                // makes Enum.Parse throw.
                viewModel.AccountProviderType =
                    (AccountProviderType)Enum.Parse(typeof(AccountProviderType), NavigationContext.QueryString["serviceName"], true);
            }

            if (NavigationContext.QueryString.ContainsKey("email"))
            {
                viewModel.Email = NavigationContext.QueryString["email"];
            }
        }
    }
}
