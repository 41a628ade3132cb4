/*
 * Each button reports a SendType through OnResultGet, wrapped in a ReplyMessageBoxResult. The
 * reply-all button stays hidden until Data is set to a boxed true, so a caller must set Data after
 * construction to offer it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Telderia.Model;
using Telderia.UI.Model;

namespace Telderia.UI.MessageBoxes
{
    /// <summary>
    /// Picks how to answer a message: reply, reply all (offered when Data is true) or forward.
    /// </summary>
    public partial class ReplyMessageBox : UserControl, Toolkit.UI.IMessageBox<ReplyMessageBoxResult>
    {
        private object _data;

        public event Action<ReplyMessageBoxResult> OnResultGet;

        public object Data
        {
            get { return _data; }
            set
            {
                _data = value;
                // Only a boolean true shows the button; true.Equals gives false for null, for
                // false and for the string "true", and all of them collapse it.
                ReplyAllButton.Visibility = true.Equals(value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public ReplyMessageBox()
        {
            InitializeComponent();
            // Hidden by default, so a box whose Data is never set offers only reply and forward.
            ReplyAllButton.Visibility = Visibility.Collapsed;
        }

        private void ReplyButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnResult(SendType.Reply);
        }

        private void ReplyAllButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnResult(SendType.ReplyAll);
        }

        private void ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            ReturnResult(SendType.Forward);
        }

        private void ReturnResult(SendType result)
        {
            if (OnResultGet != null)
                OnResultGet(new ReplyMessageBoxResult { Result = result });
        }
    }
}
