/*
 * Backs the contact profile page. On navigation it takes the contact handed over through the
 * object locator and splits its address string into a display name and an address. It then shows
 * the cached contact with that address, or a new contact built from the parsed parts, and derives
 * an avatar image address from the raw string. The commands act on the displayed Contact: copy its
 * address, open a new mail addressed to it, or search the mail list for it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Telderia.Api;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using Toolkit.Services;

namespace Telderia.UI.ViewModel.Page
{
    public class ProfilePageViewModel : NotificationObject
    {
        private Contact _contact;

        private readonly ObjectLocator _objectLocator;

        private readonly ApiHandlersFabric _apiHandlersFabric;

        public ProfilePageViewModel(ObjectLocator objectLocator, ApiHandlersFabric apiHandlersFabric)
        {
            _objectLocator = objectLocator;
            _apiHandlersFabric = apiHandlersFabric;
            // AccountInfo is dereferenced here, so the page needs a signed-in account when this
            // view model is built.
            var accountInfo = apiHandlersFabric.AccountService.AccountInfo;
            Account = accountInfo.Account;

            Copy = new DelegateCommand(() =>
                {
                    Clipboard.SetText(Contact.Email);
                    MessageBox.Show(Strings.Profile_CopyMsgText);
                });

            NavigateToWriteMailPage = new DelegateCommand(
                () =>
                PageNavigationHelper.ShowWriteMailPage(SendType.New,
                                      new MailViewModel(null, apiHandlersFabric, App.Locator.MainPageViewModel, _objectLocator)
                                          {
                                              MailHeader = new Mail { To = Contact.Email }
                                          }, PageNavigationHelper.NavigateMethod.Navigate));
            // The contact's mail: the mail list searches for the address.
            GetAllLetters = new DelegateCommand(()=>
                {
                    App.Locator.MainPageViewModel.SearchText = Contact.Email;
                    App.Locator.MainPageViewModel.Search.Execute(null);
                    PageNavigationHelper.ShowMainListPage(false);
                });
        }

        /// <summary>
        /// The setter raises no change; NavigatedTo raises it after assigning. If a later address
        /// gives no avatar match, the previous path stays.
        /// </summary>
        public string AvatarPath { get; set; }

        public string Account { get; set; }

        public Contact Contact
        {
            get { return _contact; }
            set
            {
                _contact = value;
                RaisePropertyChanged("Contact");
            }
        }

        public ICommand Copy { get; set; }

        public ICommand NavigateToWriteMailPage { get; set; }

        public ICommand GetAllLetters { get; set; }

        public void NavigatedTo()
        {
            var tmpContact = _objectLocator.Get<Contact>();
            // A contact with no address leaves the page showing whatever Contact and AvatarPath it
            // had before.
            if (tmpContact.Email == null)
            {
                return;
            }
            string name = string.Empty;
            string email = string.Empty;

            //парсим  то что пришло.
            var addressMatches = Regex.Matches(tmpContact.Email,
                                                         @"(([^\<]+)\<)?([^\<]+@[^\>]+)\>?");

            if (addressMatches.Count != 0)
            {
                if (addressMatches[0].Groups.Count > 3)
                {
                    name = addressMatches[0].Groups[2].Value.Trim();
                    email = addressMatches[0].Groups[3].Value.Trim();
                }

            }

            // The cache is matched on the parsed address, so a "Name <address>" string finds its
            // cached contact. SingleOrDefault throws if two cached contacts share that address.
            var contact = _apiHandlersFabric.CacheHandler.GetContacts().SingleOrDefault(c => c.Email.Equals(email));

            if (contact == null)
            {
                contact = new Contact
                    {
                        Email = email,
                        Nick = name
                    };
            }
            Contact = contact;

            var avatarMatches = Regex.Matches(tmpContact.Email, @"\<?([^\<^@]+)@([^\.]+)\.");

            if (avatarMatches.Count != 0 && avatarMatches[0].Groups.Count > 2)
            {
                var contactName = avatarMatches[0].Groups[1].Value.Trim();
                var domain = avatarMatches[0].Groups[2].Value;
                AvatarPath = string.Format("https://avt.foto.alpha.example/{0}/{1}/_avatar180", domain, contactName);
                RaisePropertyChanged(() => AvatarPath);
            }
        }
    }
}
