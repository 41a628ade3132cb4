/*
 * Code-behind for a folder login dialog that reports results through OnResultGet. The view model
 * in DataContext raises its own result event, which is passed on unchanged; a rightward swipe
 * raises a GoNext result directly.
 */
using System.Windows.Controls;
using System;

using Telderia.UI.Model;
using System.Windows;

namespace Telderia.UI.MessageBoxes
{
    public partial class LoginToFolderMessageBox : UserControl, Toolkit.UI.IMessageBox<LoginMessageBoxResult>
    {
        public event System.Action<LoginMessageBoxResult> OnResultGet;
        public object Data { get; set; }
        public LoginToFolderMessageBox()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // Focus moves to the password box once loaded, so typing can start at once.
                passwordBox.Focus();
            };
            (DataContext as Telderia.UI.ViewModel.MessageBoxes.FolderLoginViewModel).OnResultGet += ResultGetted;
        }

        private void ResultGetted(LoginMessageBoxResult result)
        {
            if (OnResultGet != null)
                OnResultGet(result);
        }

        /// <summary>
        /// Enter logs in with the password typed.
        /// </summary>
        private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            var viewModel = (Telderia.UI.ViewModel.MessageBoxes.FolderLoginViewModel)DataContext;
            // The typed password is copied into the view model before Login runs, so the command
            // sees the current text.
            viewModel.Password = passwordBox.Password;
            viewModel.Login.Execute(null);
        }

        private void GestureListener_DragCompleted(object sender, Microsoft.Phone.Controls.DragCompletedGestureEventArgs e)
        {
            e.Handled = true;
            if (e.Direction == Orientation.Horizontal)
            {
                // Only a rightward horizontal drag counts; leftward or vertical drags are marked
                // handled but raise nothing.
                if (e.HorizontalChange > 0)
                {
                    if (OnResultGet != null)
                        OnResultGet(new LoginMessageBoxResult { GoNext = true });
                }
            }
        }
    }
}
