/*
 * Start-up page that routes by account state once it has loaded. With no account, it opens service
 * selection and runs preload actions with false. With an account, it runs them with true and opens
 * the write mail page when a draft is stored, or the main list otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Telderia.Model;
using Telderia.UI.Services;
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Telderia.UI.View.Pages
{
    public partial class RoutingPage : PhoneApplicationPage
    {
         public RoutingPage()
        {
            InitializeComponent();
            Loaded += RoutingPage_Loaded;
        }



        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            string fromPush;
            NavigationContext.QueryString.TryGetValue("fromPush", out fromPush);
        }

        void RoutingPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.Locator.ApiHandlersFabric.AccountService.AccountInfo == null)
            {
                PageNavigationHelper.ShowSelectServicePage();
                App.InvokePreloadActions(false);
            }
            else
            {
                App.InvokePreloadActions(true);
                // A stored draft takes priority over the main list and opens as a new mail with no
                // source.
                if (WriteMailPageViewModel.HasStoredDraft(App.Locator.ApiHandlersFabric.CacheHandler))
                    PageNavigationHelper.ShowWriteMailPage(SendType.New, null, PageNavigationHelper.NavigateMethod.Navigate);
                else
                    PageNavigationHelper.ShowMainListPage(false);
            }
        }

    }
}
