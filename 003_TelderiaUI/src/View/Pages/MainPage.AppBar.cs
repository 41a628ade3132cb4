/*
 * Rebuilds the page's application bar from scratch on each call. It picks icon buttons by the
 * swipe control's selected index and always appends the same two menu items. Clicks either
 * navigate through PageNavigationHelper or execute commands of the MainPageViewModel taken from
 * DataContext.
 */
using System;
using Microsoft.Phone.Shell;
using Telderia.UI.Services;
using Telderia.UI.ViewModel.Page;

namespace Telderia.UI.View.Pages
{
    public partial class MainPage
    {
        /// <summary>
        /// Builds the app bar of the swipe panel shown: accounts (0) add an account, folders (1)
        /// refresh, the mail list (2) writes, refreshes and searches; contacts and settings are in the
        /// menu of every panel.
        /// </summary>
        private void DefineApplicationBar()
        {
            // The cast throws if DataContext is not a MainPageViewModel. The lambdas below capture
            // this instance, so the bar keeps using it even if DataContext later changes.
            var viewModel = (MainPageViewModel)DataContext;
            var appBar = new ApplicationBar();
            // Any index other than 0 or 1, including -1, falls to the default mail-list buttons.
            switch (SwipeControl.SelectedIndex)
            {
                case 0:
                    AddButton(appBar, "add", "/Images/appbar.add.png", PageNavigationHelper.ShowSelectServicePage);
                    break;
                case 1:
                    AddButton(appBar, "refresh", "/Images/appbar.refresh.png", () => viewModel.Refresh.Execute(null));
                    break;
                default:
                    AddButton(appBar, "new", "/Images/appbar.new.png", () => viewModel.WriteMail.Execute(null));
                    AddButton(appBar, "refresh", "/Images/appbar.refresh.png", () => viewModel.Refresh.Execute(null));
                    AddButton(appBar, "search", "/Images/appbar.search.png", () => viewModel.Search.Execute(null));
                    break;
            }

            var contacts = new ApplicationBarMenuItem("contacts");
            contacts.Click += (s, e) => PageNavigationHelper.ShowContactsPage();
            appBar.MenuItems.Add(contacts);

            var settings = new ApplicationBarMenuItem("settings");
            settings.Click += (s, e) => PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.Main);
            appBar.MenuItems.Add(settings);

            // Assigning a new bar replaces the previous one with its handlers, so repeated calls
            // do not pile up buttons.
            ApplicationBar = appBar;
        }

        private static void AddButton(ApplicationBar appBar, string text, string icon, Action click)
        {
            // A string that is not a valid relative URI makes the Uri constructor throw here.
            var button = new ApplicationBarIconButton(new Uri(icon, UriKind.Relative)) { Text = text };
            button.Click += (s, e) => click();
            appBar.Buttons.Add(button);
        }
    }
}
