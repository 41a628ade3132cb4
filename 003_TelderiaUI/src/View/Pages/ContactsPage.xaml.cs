using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Telderia.Model;
using Telderia.UI.Services;

namespace Telderia.UI.View.Pages
{
    /// <summary>
    /// The address book of the current account, by name; a contact opens its profile.
    /// </summary>
    public partial class ContactsPage : PhoneApplicationPage
    {
        public ContactsPage()
        {
            InitializeComponent();
        }

        private void ContactsList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var contact = ContactsList.SelectedItem as Contact;
            if (contact == null)
                return;
            ContactsList.SelectedItem = null;
            PageNavigationHelper.ShowProfilePage(contact.Email);
        }
    }
}
