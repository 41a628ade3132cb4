using System.Windows;

namespace Telderia.UI.ViewModel.Page
{
    public partial class PreferenceViewModel
    {
        /// <summary>
        /// Tells the user why the notification period was not accepted.
        /// </summary>
        private void ErrorNotificationAppear(string error)
        {
            MessageBox.Show(error, string.Empty, MessageBoxButton.OK);
        }
    }
}
