/*
 * Wraps a Contact for a filtered suggestion list. It decides whether the contact matches the typed
 * prefix, and it splits the display name and the email into the matched prefix and the rest for
 * highlighting. Setting FilterValue is the only trigger that re-announces the derived properties.
 */
using Telderia.Model;
using Microsoft.Practices.Prism.ViewModel;
using System;
using System.Linq;
using Toolkit.Extensions;

namespace Telderia.UI.ViewModel
{
    public class ContactWithFiltration : NotificationObject
    {
        public Contact Contact { get; set; }

        private string _filterValue;
        public string FilterValue
        {
            get { return _filterValue; }
            set
            {
                _filterValue = value;
                RaisePropertyChanged("IsPassFiltration");
                RaisePropertyChanged("HighlightedNickPart");
                RaisePropertyChanged("OtherNickPart");
                RaisePropertyChanged("HighlightedEmailPart");
                RaisePropertyChanged("OtherEmailPart");
            }
        }

        /// <summary>
        /// Changing this raises nothing, so the exclusion takes effect the next time FilterValue is
        /// set.
        /// </summary>
        public string SelectedEmails { get; set; }

        public bool IsPassFiltration
        {
            get
            {
                // A null filter lets every contact through, even ones already selected.
                if (Contact == null || FilterValue == null) return true;

                // Contacts whose email already appears in SelectedEmails are hidden before any
                // prefix test. Past this check, an empty filter passes every contact, because
                // every string starts with the empty string.
                if (!string.IsNullOrEmpty(SelectedEmails) && SelectedEmails.GetEmails().Contains(Contact.Email)) return false;

                return Contact.DisplayName.StartsWith(FilterValue, StringComparison.InvariantCultureIgnoreCase) || Contact.Email.StartsWith(FilterValue, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public string HighlightedNickPart
        {
            get
            {
                return GetHighlightedPart(Contact.DisplayName);
            }
        }
        public string OtherNickPart
        {
            get
            {
                return GetOtherPart(Contact.DisplayName);
            }
        }

        public string HighlightedEmailPart
        {
            get
            {
                return GetHighlightedPart(Contact.Email);
            }
        }
        public string OtherEmailPart
        {
            get
            {
                return GetOtherPart(Contact.Email);
            }
        }

        /// <summary>
        /// The prefix is cut from the contact's own string, so its casing follows the contact.
        /// DisplayName "Support Desk" with filter "su" gives "Su", and GetOtherPart gives "pport
        /// Desk"; a non-matching string gives an empty highlight and the whole string as the rest.
        /// </summary>
        private string GetHighlightedPart(string str)
        {
            if (string.IsNullOrEmpty(FilterValue) || !str.StartsWith(FilterValue, StringComparison.InvariantCultureIgnoreCase))
                return string.Empty;

            return str.Substring(0, FilterValue.Length);
        }

        private string GetOtherPart(string str)
        {
            string highlightedPart = GetHighlightedPart(str);
            return string.IsNullOrEmpty(highlightedPart)
                       ? str
                       : str.Substring(highlightedPart.Length);
        }

        public static ContactWithFiltration Create(Contact contact)
        {
            return new ContactWithFiltration {Contact=contact};
        }
    }
}
