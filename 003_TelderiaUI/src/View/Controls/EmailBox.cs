using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telderia.Model;
using Telderia.UI.ViewModel;

namespace Telderia.UI.View.Controls
{
    /// <summary>
    /// Recipients box: the addresses as one text, separated by commas or semicolons. While an
    /// address is typed, the contacts of ItemsSource it matches are offered under the box; a picked
    /// one's recipient text replaces the typed part.
    /// </summary>
    public class EmailBox : TextBox
    {
        private static readonly char[] Separators = { ',', ';' };

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable<Contact>), typeof(EmailBox), null);

        private readonly Popup _popup;

        public EmailBox()
        {
            Suggestions = new ListBox();
            Suggestions.SelectionChanged += Suggestions_SelectionChanged;
            _popup = new Popup { Child = Suggestions };
            TextChanged += (sender, e) => Filter();
        }

        public IEnumerable<Contact> ItemsSource
        {
            get { return (IEnumerable<Contact>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// The contacts offered, a ContactWithFiltrationView each.
        /// </summary>
        public ListBox Suggestions { get; private set; }

        public string EmailList
        {
            get { return Text; }
        }

        public void SetFocus()
        {
            Focus();
        }

        /// <summary>
        /// What is typed after the last separator filters the contacts by ContactWithFiltration's
        /// rule; the addresses already in the box are not offered.
        /// </summary>
        private void Filter()
        {
            var typed = Text.Substring(Text.LastIndexOfAny(Separators) + 1).Trim();
            Suggestions.Items.Clear();
            if (typed.Length > 0 && ItemsSource != null)
            {
                foreach (var contact in ItemsSource)
                {
                    var item = new ContactWithFiltration { Contact = contact, FilterValue = typed, SelectedEmails = Text };
                    if (item.IsPassFiltration)
                        Suggestions.Items.Add(new ContactWithFiltrationView { DataContext = item });
                }
            }
            _popup.IsOpen = Suggestions.Items.Count > 0;
        }

        private void Suggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = Suggestions.SelectedItem as ContactWithFiltrationView;
            if (row == null)
                return;
            Text = Text.Substring(0, Text.LastIndexOfAny(Separators) + 1) + ((ContactWithFiltration)row.DataContext).Contact;
            SelectionStart = Text.Length;
        }
    }
}
