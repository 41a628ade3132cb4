/*
 * Each of the three buttons raises OnResultGet once with a DraftMessageBoxResult wrapping its
 * choice. Cancel maps to None, so a listener has to read None as staying in the editor.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Telderia.UI.Model;

namespace Telderia.UI.MessageBoxes
{
    /// <summary>
    /// Asked when leaving the editor: keep the message as a draft, delete it, or stay.
    /// </summary>
    public partial class DraftMessageBox : UserControl, Toolkit.UI.IMessageBox<DraftMessageBoxResult>
    {
        public event Action<DraftMessageBoxResult> OnResultGet;
        public object Data { get; set; }

        public DraftMessageBox()
        {
            InitializeComponent();
        }

        private void DraftButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnResult(DraftMessageBoxResults.Draft);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnResult(DraftMessageBoxResults.Delete);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnResult(DraftMessageBoxResults.None);
        }

        private void ReturnResult(DraftMessageBoxResults result)
        {
            // With no subscriber a click does nothing, and no code here closes the box, so closing
            // it is up to the listener.
            if (OnResultGet != null)
                OnResultGet(new DraftMessageBoxResult { Result = result });
        }
    }
}
