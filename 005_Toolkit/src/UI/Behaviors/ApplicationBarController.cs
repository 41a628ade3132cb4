/*
 * Adds, removes and enables one icon button per controller on a phone page's application bar, and
 * finds each button by its Text. The button is first built when the page loads if IsVisible is
 * true. Later changes to IsVisible and IsEnabled go through static property callbacks that find
 * the button again by Text. Each step uses the page resource named by AppBarKey when it resolves
 * to an ApplicationBar, and otherwise the page's own bar. When a bar already holds four buttons,
 * new ones wait in a static queue and are added one at a time as buttons are hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Practices.Prism.Commands;

using Toolkit.Linq;

namespace Toolkit.UI.Behaviors {
    public class ApplicationBarController : Behavior<PhoneApplicationPage> {
        #region Properties

        /// <summary>
        /// The default is a do-nothing command, so clicking a button whose Command was never set
        /// has no effect.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command",
            typeof(ICommand),
            typeof(ApplicationBarController),
            new PropertyMetadata(new DelegateCommand(() => { })));

        public ICommand Command {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
            "IsVisible",
            typeof(bool),
            typeof(ApplicationBarController),
            new PropertyMetadata(true, IsVisiblePropertyChanged_Callback));

        private static void IsVisiblePropertyChanged_Callback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var controller = d as ApplicationBarController;

            // Changes made before the behavior is attached, or before the page has a bar, are
            // ignored here; the button is then built from the current values on Loaded.
            if (controller == null ||
                controller.AssociatedObject == null ||
                controller.AssociatedObject.ApplicationBar == null) {
                return;
            }

            bool newValue = (bool)e.NewValue;

            if (newValue) {
                CreateButtonInApplicationBar(controller);
            }
            else {
                var appBar = controller.AssociatedObject.ApplicationBar;

                // If it exist an external appBar, this is the one use
                if (!string.IsNullOrEmpty(controller.AppBarKey)) {
                    var externalAppBar = ((FrameworkElement)controller.AssociatedObject).Resources[controller.AppBarKey] as ApplicationBar;
                    if (externalAppBar != null) {
                        appBar = externalAppBar;
                    }
                }

                // Text acts as the button's identity: the first button whose label equals Text is
                // the one removed.
                var button = appBar.Buttons.Cast<ApplicationBarIconButton>().FirstOrDefault(x => x.Text == controller.Text);
                if (button != null) {
                    appBar.Buttons.Remove(button);

                    // Removing frees a slot, so the oldest button queued for this bar takes it.
                    var queued = ButtonsToAdd.FirstOrDefault(x => x.Item1 == appBar);
                    // Only the bar that just lost a button is checked, so buttons waiting for
                    // other pages' bars stay queued.
                    if (queued != null) {
                        appBar.Buttons.Add(queued.Item2);
                        ButtonsToAdd.Remove(queued);
                    }
                }
            }
        }

        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
            "IsEnabled",
            typeof(bool),
            typeof(ApplicationBarController),
            new PropertyMetadata(true, IsEnabledChangedCallback));

        public bool IsEnabled {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        private static void IsEnabledChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var controller = d as ApplicationBarController;

            if (controller == null ||
                controller.AssociatedObject == null ||
                controller.AssociatedObject.ApplicationBar == null) {
                return;
            }

            // If it exist an external appBar, this is the one use
            var externalAppBar = string.IsNullOrEmpty(controller.AppBarKey) ? null : ((FrameworkElement)controller.AssociatedObject).Resources[controller.AppBarKey] as ApplicationBar;
            var appBar = externalAppBar ?? controller.AssociatedObject.ApplicationBar;
            // A button that is not on the bar, such as one still waiting in the queue, is not
            // found here and keeps the IsEnabled value it was built with.
            var button = appBar.Buttons.Cast<ApplicationBarIconButton>().FirstOrDefault(x => x.Text == controller.Text);

            if (button != null) {
                button.IsEnabled = (bool)e.NewValue;
            }
        }


        /// <summary>
        /// This is a plain property, not a dependency property, so it cannot be bound; it is read
        /// again each time a bar is resolved.
        /// </summary>
        public string AppBarKey { get; set; }

        public static readonly DependencyProperty IndexProperty = DependencyProperty.Register(
            "Index",
            typeof(int),
            typeof(ApplicationBarController),
            new PropertyMetadata(-1));

        /// <summary>
        /// The default of -1 means append at the end rather than insert at a position.
        /// </summary>
        public int Index {
            get { return (int)GetValue(IndexProperty); }
            set { SetValue(IndexProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text",
            typeof(string),
            typeof(ApplicationBarController),
            new PropertyMetadata(null));

        public bool IsVisible {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        public string Text {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Read only when the button is built, so changing it afterwards does not update an
        /// existing button.
        /// </summary>
        public Uri Icon { get; set; }
        #endregion

        protected override void OnAttached() {
            // The handler runs on every Loaded; CreateButtonInApplicationBar returns early when a
            // button with this Text is already on the bar, so repeated loads do not add it twice.
            AssociatedObject.Loaded += (x, y) => {
                if (IsVisible) {
                    CreateButtonInApplicationBar(this);
                }
            };
        }

        /// <summary>
        /// Static, so this queue is shared by every controller on every page; each button is queued
        /// with the bar it waits for.
        /// </summary>
        private static List<Tuple<IApplicationBar, ApplicationBarIconButton>> ButtonsToAdd = new List<Tuple<IApplicationBar, ApplicationBarIconButton>>();

        private static void CreateButtonInApplicationBar(ApplicationBarController controller) {
            var appBar = controller.AssociatedObject.ApplicationBar;

            // If it exist an external appBar, this is the one use
            if (!string.IsNullOrEmpty(controller.AppBarKey)) {
                var externalAppBar = ((FrameworkElement)controller.AssociatedObject).Resources[controller.AppBarKey] as ApplicationBar;
                if (externalAppBar != null) {
                    appBar = externalAppBar;
                }
            }

            var button = appBar.Buttons.Cast<ApplicationBarIconButton>().FirstOrDefault(x => x.Text == controller.Text);

            // A button with this Text that is already on the bar is kept as it is, so Icon and
            // IsEnabled are not reapplied.
            if (button != null) {
                return;
            }

            button = new ApplicationBarIconButton {
                Text = controller.Text,
                IconUri = controller.Icon,
                IsEnabled = controller.IsEnabled
            };

            // Command is read at click time, so replacing Command later changes what an existing
            // button runs; CanExecute is checked with a null parameter before Execute.
            button.Click += (x, y) => {
                if (controller.Command.CanExecute(null)) {
                    controller.Command.Execute(null);
                }
            };

            // This inserts at Index: buttons from Index onward are removed, the new one is added,
            // then they are re-added. For example, [A,B,C] with Index 1 becomes [A,new,B,C]. An
            // Index at or past Count just appends. A full bar queues it as below.
            if (controller.Index != -1 && appBar.Buttons.Count < 4) {
                var tempButtons = new List<ApplicationBarIconButton>();

                for (int i = controller.Index; i < appBar.Buttons.Count; i++) {
                    tempButtons.Add((ApplicationBarIconButton)appBar.Buttons[i]);
                }

                // Removing the tail and adding it back after the new button produces the insert
                // using only Remove and Add.
                tempButtons.Each(x => appBar.Buttons.Remove(x));
                appBar.Buttons.Add(button);
                tempButtons.Each(x => appBar.Buttons.Add(x));
            }
            else {
                // With Index -1, or with a full bar whatever the Index, the button is appended
                // when fewer than four are present and queued with its target bar otherwise; a
                // queued button later goes to the end and ignores Index.
                if (appBar.Buttons.Count < 4) {
                    appBar.Buttons.Add(button);
                }
                else {
                    ButtonsToAdd.Add(Tuple.Create(appBar, button));
                }
            }
        }
    }
}
