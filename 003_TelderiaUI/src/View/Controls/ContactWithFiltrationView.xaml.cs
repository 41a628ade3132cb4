using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    public partial class ContactWithFiltrationView : UserControl
    {
        public ContactWithFiltrationView()
        {
            // Loads the XAML layout: the name and the address, the typed part of each in bold.
            InitializeComponent();
        }
    }
}
