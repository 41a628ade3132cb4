/*
 * Holds the shared state of the login forms: the email and password fields, the two error flags
 * and three mutually exclusive domain suggestion lists. Typing in Email decides which list is
 * visible. Choosing an entry through SelectedMail rewrites the address from the @ onward and
 * closes all lists.
 */
using Microsoft.Practices.Prism.ViewModel;

namespace Telderia.UI.ViewModel.Page {
    public class BaseLoginViewModel : BaseViewModel {
        protected const string CorpQualifier = "@c",
                               MailQualifier = "@m";

        private bool _showMailList;
        public bool ShowMailList {
            get { return _showMailList; }
            set {
                _showMailList = value;
                RaisePropertyChanged("ShowMailList");
            }
        }

        private bool _showCorpMail;
        public bool ShowCorpMail {
            get { return _showCorpMail; }
            set {
                _showCorpMail = value;
                RaisePropertyChanged("ShowCorpMail");
            }
        }

        private bool _showUaMail;
        public bool ShowUaMail {
            get { return _showUaMail; }
            set {
                _showUaMail = value;
                RaisePropertyChanged("ShowUaMail");
            }
        }

        private string _selectedMail;
        public string SelectedMail {
            get { return _selectedMail; }
            set {
                _selectedMail = value;
                // A null value skips the rewrite; the reset inside UpdateEmail relies on this to
                // stop the recursion.
                if (SelectedMail != null) {
                    UpdateEmail(value);
                    RaisePropertyChanged("Email");
                }
                RaisePropertyChanged("SelectedMail");
                // The lists are closed after the email is rewritten, so a list that the new Email
                // text would open is hidden again.
                ShowMailList = false;
                ShowCorpMail = false;
                ShowUaMail = false;
            }
        }

        protected void UpdateEmail(string value) {
            if (Email != null) {
                // With Email "user@m" and value V, the result is "user" followed by V. Without an
                // @, the value is simply appended.
                if (Email.IndexOf('@') < 0) Email = Email + value;
                else Email = Email.Remove(Email.IndexOf('@')) + value;
            }
            // Clearing SelectedMail lets the same entry be picked again. It re-enters the setter
            // with null, which only closes the lists.
            SelectedMail = null;
            RaisePropertyChanged("Email");
        }

        private string _email;
        public virtual string Email {
            get { return _email; }
            set {
                // Only a non-empty, changed value picks a list. "@c" in the text shows the corp
                // list and takes precedence over "@m", which shows the ShowUaMail list; any other
                // text shows the general list. Empty or unchanged values close all lists, and the
                // setter raises nothing, so callers must announce Email themselves.
                if (!string.IsNullOrEmpty(value) && _email != value) {
                    if (value.Contains(CorpQualifier)) {
                        ShowMailList = false;
                        ShowUaMail = false;
                        ShowCorpMail = true;
                    }
                    else if (value.Contains(MailQualifier)) {
                        ShowCorpMail = false;
                        ShowMailList = false;
                        ShowUaMail = true;
                    }
                    else {
                        ShowUaMail = false;
                        ShowCorpMail = false;
                        ShowMailList = true;
                    }
                    ShowErrorCredentials = false;
                }
                else {
                    ShowCorpMail = false;
                    ShowMailList = false;
                    ShowUaMail = false;
                }
                _email = value;
            }
        }

        public virtual string Password { get; set; }

        private bool _showErrorCredentials;
        public bool ShowErrorCredentials {
            get { return _showErrorCredentials; }
            set {
                _showErrorCredentials = value;
                RaisePropertyChanged("ShowErrorCredentials");
            }
        }

        private bool _showErrorEmptyPassword;
        public bool ShowErrorEmptyPassword {
            get { return _showErrorEmptyPassword; }
            set {
                _showErrorEmptyPassword = value;
                RaisePropertyChanged("ShowErrorEmptyPassword");
            }
        }
        /// <summary>
        /// A whitespace-only email or password counts as missing.
        /// </summary>
        protected bool ValidationCredentials() {
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password)) return false;
            return true;
        }
    }
}
