/*
 * Adds an email field with a domain suggestion list to the login view model. Focusing the field,
 * changing its text and leaving it each set ShowMailList, ShowCorpMail and ShowUaMail. Leaving the
 * field can also complete a bare name with the first listed domain. DomainList is set from
 * outside, and while it is null or empty the suggestion list stays hidden.
 */
namespace Telderia.UI.ViewModel.Page
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Practices.Prism.Commands;

    using Telderia.Api;

    using DorvaTec;

    public class OtherLoginViewModel : LoginViewModel
    {
        public IAccountProvider _accountProvider;

        private string _email;

        private IList<string> _domainList;

        private bool _showDomains;


        public OtherLoginViewModel(ViewModelLocator viewModelLocator, ApiHandlersFabric apiHandlerFabric)
            : base(viewModelLocator, apiHandlerFabric)
        {
            // On focus the login error is cleared. Only a null Email returns early; an empty
            // string still goes on, and the suggestions open only if there are domains to offer.
            EmailGotFocus = new DelegateCommand(
                () =>
                    {
                        ShowErrorLogin = false;
                        if (Email == null)
                        {
                            return;
                        }

                        ShowMailList = _domainList != null && _domainList.Count != 0;
                    });

            EmailLostFocus = new DelegateCommand(
                () =>
                    {
                        // Appends the first domain string exactly as stored, with no separator
                        // added. If the list is empty, FirstOrDefault gives null and string
                        // concatenation leaves Email unchanged. The explicit RaisePropertyChanged
                        // is needed because the Email setter raises nothing.
                        if (!string.IsNullOrEmpty(Email) && Email.IndexOf('@') == -1 && DomainList != null)
                        {
                            Email += DomainList.FirstOrDefault();
                            RaisePropertyChanged("Email");
                        }

                        ShowMailList = false;
                        ShowCorpMail = false;
                        ShowUaMail = false;
                    });
        }

        public override string Email
        {
            get
            {
                return _email;
            }

            set
            {
                // A non-empty, changed value reopens the suggestions and clears the credentials
                // error. A null, empty or unchanged value hides all three lists.
                if (!string.IsNullOrEmpty(value) && _email != value)
                {
                    ShowMailList = _domainList != null && _domainList.Count != 0;
                    ShowErrorCredentials = false;
                }
                else
                {
                    ShowCorpMail = false;
                    ShowMailList = false;
                    ShowUaMail = false;
                    
                }

                _email = value;
            }
        }

        public IList<string> DomainList
        {
            get
            {
                return _domainList;
            }
            set
            {
                _domainList = value;
                RaisePropertyChanged();
            }
        }


    }
}
