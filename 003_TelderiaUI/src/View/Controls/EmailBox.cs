using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    /// <summary>
    /// Recipients box: the addresses as one text, separated by commas or semicolons.
    /// </summary>
    public class EmailBox : TextBox
    {
        public string EmailList
        {
            get { return Text; }
        }

        public void SetFocus()
        {
            Focus();
        }
    }
}
