using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Controls;

namespace Toolkit.UI
{
    /// <summary>
    /// Shows a message box control in a popup over the page and hands its result to the caller.
    /// The Back key closes the box with no result (default).
    /// </summary>
    public class MessageBoxService<TMessageBox, TResult> where TMessageBox : UserControl, IMessageBox<TResult>, new()
    {
        private static int _openedCount;

        private PhoneApplicationFrame _frame;
        private Popup _popup;
        private TMessageBox _messageBox;
        private Action<TResult> _callback;

        /// <summary>
        /// A box of this type is open, shown by any service instance.
        /// </summary>
        public static bool IsOpened
        {
            get { return _openedCount > 0; }
        }

        public bool IsShown
        {
            get { return _popup != null; }
        }

        public void Show(PhoneApplicationFrame frame, Action<TResult> callback, object data = null)
        {
            _frame = frame;
            _callback = callback;
            _messageBox = new TMessageBox { Data = data };
            _messageBox.OnResultGet += MessageBox_OnResultGet;
            _popup = new Popup { Child = _messageBox };
            _frame.BackKeyPress += Frame_BackKeyPress;
            _openedCount++;
            _popup.IsOpen = true;
        }

        private void MessageBox_OnResultGet(TResult result)
        {
            Close(result);
        }

        private void Frame_BackKeyPress(object sender, CancelEventArgs e)
        {
            // The box eats the Back key; it stays open until the page has seen the key, so the page
            // can tell that Back was meant for the box.
            e.Cancel = true;
            _frame.Dispatcher.BeginInvoke(() => Close(default(TResult)));
        }

        private void Close(TResult result)
        {
            if (_popup == null) return;
            _messageBox.OnResultGet -= MessageBox_OnResultGet;
            _frame.BackKeyPress -= Frame_BackKeyPress;
            _popup.IsOpen = false;
            _popup.Child = null;
            _popup = null;
            _messageBox = null;
            _openedCount--;

            var callback = _callback;
            _callback = null;
            if (callback != null) callback(result);
        }
    }
}
