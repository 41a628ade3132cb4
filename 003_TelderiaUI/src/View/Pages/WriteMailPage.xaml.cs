/*
 * Mail composing page that sets the first focus by send type and scrolls the body text box to keep
 * typing in view. A tap on the body records its vertical position and scrolls there. A later
 * shrink of the scroll content below 690 repeats that scroll once. Enter in the body scrolls down
 * by however much the body grew since it was last measured.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Telderia.Model;
using Telderia.UI.View.Controls;
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using Toolkit.Extensions;

namespace Telderia.UI.View.Pages
{
	public partial class WriteMailPage : ScrollablePage
    {
		public WriteMailPage()
        {
			InitializeComponent();
			txbBody.Tap += txbBody_Tap;
			txbBody.GotFocus += txbBody_GotFocus;
			scrollContent.SizeChanged += scrollContent_SizeChanged;
		}

		/// <summary>
		/// The flag is static, so all instances of this page share it.
		/// </summary>
		private static bool isTapOccured;
		void scrollContent_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Only the first qualifying size change after a tap scrolls, because the flag is then
			// cleared.
			if (e.NewSize.Height < 690 && isTapOccured)
			{
				scrollContent.ScrollToVerticalOffset(startheight);
				isTapOccured = false;
			}
		}
		private double InputHeight;
		double startheight;
		void txbBody_Tap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			isTapOccured = true;
			startheight = e.GetPosition(txbBody).Y;
			scrollContent.ScrollToVerticalOffset(e.GetPosition(txbBody).Y);
			InputHeight = txbBody.ActualHeight;
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
			SystemTray.IsVisible = true;
            (DataContext as WriteMailPageViewModel).NavigatedTo();
        }

		private void AttachItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			this.Focus();
		}

		private void AttachItem_Click(object sender, RoutedEventArgs e)
		{
			this.Focus();
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// Reply and ReplyAll start in the body. Forward starts in the recipients box when it
			// is empty, and in the subject otherwise. Draft starts in the recipients box. Other
			// actions leave focus unchanged.
			switch ((this.DataContext as WriteMailPageViewModel).Info.Action)
			{
				case SendType.Reply:
				case SendType.ReplyAll:
					txbBody.Focus();
					break;
				case SendType.Forward:
					if (string.IsNullOrEmpty(toEmailBox.EmailList))
					{
						toEmailBox.SetFocus();
					}
					else
					{
						subjectEmailBox.Focus();
					}
					break;
				case SendType.Draft:
					toEmailBox.SetFocus();
					break;
			}
		}

		private void txbBody_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				double actualHeight = txbBody.ActualHeight;
				// Example: with InputHeight 200 and a body now 232 high, the content scrolls 32
				// further down; a body that did not grow leaves the offset as it is.
				if (actualHeight > InputHeight)
				{
					scrollContent.ScrollToVerticalOffset(scrollContent.VerticalOffset + actualHeight - InputHeight);
				}
				InputHeight = actualHeight;
			}
		}

		private void txbBody_GotFocus(object sender, RoutedEventArgs e)
		{
			InputHeight = txbBody.ActualHeight;
		}

		private void subjectEmailBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				txbBody.Focus();
				e.Handled = true;
			}
		}

		private void DeleteAttachButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			// Marking the tap handled stops it from bubbling to parent elements.
			e.Handled = true;
		}
	}
}
