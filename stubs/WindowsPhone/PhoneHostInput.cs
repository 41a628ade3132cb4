// Stand-in for the user's finger and the screen: PhoneHost methods that tap, click, type, gesture and rotate, and feed what the browser and layout would.
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    public static partial class PhoneHost
    {
        /// <summary>Answers WebBrowser.InvokeScript(name, args); when null, scripts answer "".</summary>
        public static Func<WebBrowser, string, string[], object> ScriptHandler { get; set; }

        /// <summary>The page the root frame shows, or null.</summary>
        public static PhoneApplicationPage CurrentPage
        {
            get { var f = RootFrame; return f != null ? f.Content as PhoneApplicationPage : null; }
        }

        /// <summary>Taps an element (UIElement.Tap; with doubleTap, DoubleTap) on the UI thread.</summary>
        public static void Tap(UIElement element, bool doubleTap = false)
        {
            Run(() => element.RaiseTap(new Input.GestureEventArgs(), doubleTap));
        }

        /// <summary>Clicks a button (Click, then its Command; a toggle button flips IsChecked first).</summary>
        public static void Click(ButtonBase button)
        {
            Run(() => button.PerformClick());
        }

        /// <summary>Taps the application bar button or menu item with that text on the shown page. False if there is none or it is disabled.</summary>
        public static bool TapAppBar(string text)
        {
            return Run(() =>
            {
                var page = CurrentPage;
                var bar = page != null ? page.ApplicationBar : null;
                if (bar == null || !bar.IsVisible) return false;
                var item = bar.Buttons.Cast<object>().Concat(bar.MenuItems.Cast<object>()).OfType<ApplicationBarMenuItem>().FirstOrDefault(b => b.Text == text);
                if (item == null || !item.IsEnabled) return false;
                item.PerformClick();
                return true;
            });
        }

        /// <summary>Focuses the control and types the text into it (replacing what was there), as the keyboard would.</summary>
        public static void TypeText(Control box, string text)
        {
            Run(() =>
            {
                box.Focus();
                var t = box as TextBox;
                if (t != null) { t.Text = text; t.SelectionStart = text.Length; return; }
                var p = box as PasswordBox;
                if (p != null) { p.Password = text; return; }
                throw new ArgumentException("Not a text box.", "box");
            });
        }

        /// <summary>Presses and releases a key on the element (KeyDown then KeyUp).</summary>
        public static void PressKey(UIElement element, Key key)
        {
            Run(() =>
            {
                element.RaiseKey(true, new KeyEventArgs(key));
                element.RaiseKey(false, new KeyEventArgs(key));
            });
        }

        /// <summary>Raises a manipulation on the element (any of the three may be null).</summary>
        public static void Manipulate(UIElement element, ManipulationStartedEventArgs started, ManipulationDeltaEventArgs delta, ManipulationCompletedEventArgs completed)
        {
            Run(() => element.RaiseManipulation(started, delta, completed));
        }

        /// <summary>Raises a toolkit gesture on the element's GestureListener (a drag or flick args object, or a plain one for Tap).</summary>
        public static void Gesture(DependencyObject element, Microsoft.Phone.Controls.GestureEventArgs gesture)
        {
            Run(() => { gesture.OriginalSource = element; GestureService.GetGestureListener(element).Raise(gesture); });
        }

        /// <summary>The page inside the browser calls window.external.notify(value).</summary>
        public static void BrowserNotify(WebBrowser browser, string value)
        {
            Run(() => browser.RaiseScriptNotify(value));
        }

        /// <summary>Turns the phone: the shown page gets OrientationChanged.</summary>
        public static void SetOrientation(PageOrientation orientation)
        {
            Run(() => { var p = CurrentPage; if (p != null) p.ChangeOrientation(orientation); });
        }
    }
}
