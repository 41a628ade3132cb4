using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    public partial class ContactWithFiltrationView : UserControl
    {
        public ContactWithFiltrationView()
        {
            // Loads the XAML layout, a single empty StackPanel named LayoutRoot.
            InitializeComponent();
        }
    }
}
