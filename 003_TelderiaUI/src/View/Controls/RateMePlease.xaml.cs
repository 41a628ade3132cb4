/*
 * Asks the user to review the app once enough launches of the installed version have passed, first
 * as a tappable toast strip and then as a full dialog. The constructor hooks the page's Loaded
 * event and the app's Activated event. Loaded starts a one-shot five-second timer, and both paths
 * end in ShowReminder, which asks CheckToShow whether to appear. CheckToShow works on three static
 * settings shared by every instance. While the dialog is open, the system tray and the current
 * page's application bar are hidden; HideMessage puts them back, and the back key closes the
 * dialog instead of navigating.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Input;

using Telderia.Api.Service;

namespace Telderia.UI.View.Controls
{
    public sealed partial class RateMePlease
    {
        /// <summary>
        /// Holds the app version the counters belong to; when App.AppVersionGnu differs from it,
        /// CheckToShow clears the other two settings so each new version starts counting again.
        /// </summary>
        private static readonly ApplicationSettings<string> RemindMeVersion = new ApplicationSettings<string>("RemindMeVersion");
        /// <summary>
        /// Counts how many times ShowReminder has been evaluated for this version; it is not
        /// advanced past RemindCounter - 1.
        /// </summary>
        private static readonly ApplicationSettings<int> RateMeLaunchCount = new ApplicationSettings<int>("RateMeLaunchCount");
        /// <summary>
        /// Only its presence is tested, not its value, so once set by either button the prompt
        /// stays suppressed until the version changes.
        /// </summary>
        private static readonly ApplicationSettings<bool> RemindMeNever = new ApplicationSettings<bool>("RemindMeNever");

        /// <summary>
        /// Set only by ShowMessage, so HideMessage restores the application bar only if the full
        /// dialog was opened at some point.
        /// </summary>
        private bool _isMessageShown;
        /// <summary>
        /// System tray visibility captured in ShowReminder before it is forced off, restored by
        /// HideMessage.
        /// </summary>
        private bool _systray;
        /// <summary>
        /// Application bar visibility captured in ShowMessage, written back to _applicationBar by
        /// HideMessage.
        /// </summary>
        private bool _appbar;
        /// <summary>
        /// The bar of the page that was current when the dialog opened; HideMessage restores this
        /// instance even if the user has navigated since.
        /// </summary>
        private IApplicationBar _applicationBar;
        /// <summary>
        /// Captured once in the constructor; if the root visual is not a TransitionFrame it stays
        /// null and the application bar is left untouched.
        /// </summary>
        private readonly TransitionFrame _transitionFrame;

        /// <summary>
        /// Payload of VisibilityChanged; IsVisible is true when the rating dialog grid becomes
        /// visible.
        /// </summary>
        public class VisibilityEventArgs
        {
            public bool IsVisible { get; set; }
        }
        public delegate void VisibilityEventHandler(object sender, VisibilityEventArgs args);
        /// <summary>
        /// Raised by SetRateGridVisibility only when the dialog grid actually switches between
        /// visible and collapsed, not for the toast.
        /// </summary>
        public event VisibilityEventHandler VisibilityChanged;

        public static readonly DependencyProperty CommandReviewProperty = DependencyProperty.Register(
                                "CommandReview",
                                typeof(ICommand),
                                typeof(RateMePlease),
                                new PropertyMetadata(null, OnCommandReviewPropertyChanged));

        /// <summary>
        /// Static property-changed callbacks like this one cast the owner back to RateMePlease and
        /// forward to an instance handler that can touch named XAML elements.
        /// </summary>
        private static void OnCommandReviewPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnCommandReviewPropertyChanged(e);
        }

        private void OnCommandReviewPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            CommandReview = (ICommand)e.NewValue;
        }

        public ICommand CommandReview
        {
            get
            {
                return GetValue(CommandReviewProperty) as ICommand;
            }
            set
            {
                SetValue(CommandReviewProperty, value);
            }
        }

        public static readonly DependencyProperty CommandFeedbackProperty = DependencyProperty.Register(
                                "CommandFeedback",
                                typeof(ICommand),
                                typeof(RateMePlease),
                                new PropertyMetadata(null, OnCommandFeedbackPropertyChanged));

        private static void OnCommandFeedbackPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnCommandFeedbackPropertyChanged(e);
        }

        private void OnCommandFeedbackPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            CommandFeedback = (ICommand)e.NewValue;
        }

        public ICommand CommandFeedback
        {
            get
            {
                return GetValue(CommandFeedbackProperty) as ICommand;
            }
            set
            {
                SetValue(CommandFeedbackProperty, value);
            }
        }

        public static readonly DependencyProperty ToastTextProperty = DependencyProperty.Register(
                        "ToastText",
                        typeof(string),
                        typeof(RateMePlease),
                        new PropertyMetadata(null, OnToastTextPropertyChanged));

        private static void OnToastTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnToastTextPropertyChanged(e);
        }

        private void OnToastTextPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // The toast text reaches the UI only through this callback, so a value set before the
            // template parts exist would throw; InitializeComponent runs first in the constructor.
            ToastTextBlock.Text = (string)e.NewValue;
        }

        public string ToastText
        {
            get
            {
                return GetValue(ToastTextProperty) as string;
            }
            set
            {
                SetValue(ToastTextProperty, value);
            }
        }

        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText",
                                                                                            typeof(string),
                                                                                            typeof(RateMePlease),
                                                                                            new PropertyMetadata(null, OnHeaderTextPropertyChanged));

        private static void OnHeaderTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnHeaderTextPropertyChanged(e);
        }

        private void OnHeaderTextPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            MsgHeader.Text = (string)e.NewValue;
        }

        public string HeaderText
        {
            get
            {
                // The fallback is returned to readers only; the change callback copies the raw
                // value, possibly null, to MsgHeader.
                var s = GetValue(HeaderTextProperty) as string;
                if (string.IsNullOrEmpty(s))
                    s = "Enjoyed this application?";
                return s;
            }
            set
            {
                SetValue(HeaderTextProperty, value);
            }
        }

        public static readonly DependencyProperty ReviewButtonTextProperty = DependencyProperty.Register(
                                                                                            "ReviewButtonText",
                                                                                            typeof(string),
                                                                                            typeof(RateMePlease),
                                                                                            new PropertyMetadata(null, OnReviewButtonTextPropertyChanged));

        private static void OnReviewButtonTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnReviewButtonTextPropertyChanged(e);
        }

        private void OnReviewButtonTextPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Null or empty text both sets empty content and collapses the button, so an unset
            // ReviewButtonText leaves only the other actions in the dialog.
            BtnReview.Content = (string)e.NewValue;
            BtnReview.Visibility = string.IsNullOrEmpty((string)e.NewValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        public string ReviewButtonText
        {
            get
            {
                return (string)GetValue(ReviewButtonTextProperty);
            }
            set
            {
                SetValue(ReviewButtonTextProperty, value);
            }
        }

        public static readonly DependencyProperty ToastBackgroundProperty = DependencyProperty.Register(
                                                                                            "ToastBackground",
                                                                                            typeof(Brush),
                                                                                            typeof(RateMePlease),
                                                                                            new PropertyMetadata(null, OnToastBackgroundPropertyChanged));

        private static void OnToastBackgroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnToastBackgroundPropertyChanged(e);
        }

        private void OnToastBackgroundPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            ToastGrid.Background = (Brush)e.NewValue;
        }

        public Brush ToastBackground
        {
            get
            {
                // Any value that is not a SolidColorBrush, including null, reads back as a newly
                // created white brush; ToastGrid still receives the raw value through the
                // callback.
                if (!(GetValue(ToastBackgroundProperty) is SolidColorBrush))
                    return new SolidColorBrush(Colors.White);
                return (SolidColorBrush)GetValue(ToastBackgroundProperty);
            }
            set
            {
                SetValue(ToastBackgroundProperty, value);
            }
        }

        public static readonly DependencyProperty MessageForegroundProperty = DependencyProperty.Register(
                                                                                            "MessageForeground",
                                                                                            typeof(Brush),
                                                                                            typeof(RateMePlease),
                                                                                            new PropertyMetadata(null, OnMessageForegroundPropertyChanged));

        private static void OnMessageForegroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RateMePlease)d).OnMessageForegroundPropertyChanged(e);
        }

        private void OnMessageForegroundPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Each assignment casts to SolidColorBrush, so null clears the foregrounds while any
            // other Brush type throws InvalidCastException here.
            MsgHeader.Foreground = (SolidColorBrush)e.NewValue;
            MsgRequest.Foreground = (SolidColorBrush)e.NewValue;
            BtnReview.Foreground = (SolidColorBrush)e.NewValue;
            BtnReview.BorderBrush = (SolidColorBrush)e.NewValue;
        }

        public Brush MessageForeground
        {
            get
            {
                // As with ToastBackground, a missing or non-solid value reads back as a new black
                // brush, independent of what the controls display.
                if (!(GetValue(MessageForegroundProperty) is SolidColorBrush))
                    return new SolidColorBrush(Colors.Black);
                return (SolidColorBrush)GetValue(MessageForegroundProperty);
            }
            set
            {
                SetValue(MessageForegroundProperty, value);
            }
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
                                "Icon",
                                typeof(Uri),
                                typeof(RateMePlease),
                                null
                                );

        /// <summary>
        /// Registered without a change callback, so the image is refreshed inside this CLR setter.
        /// </summary>
        public Uri Icon
        {
            get
            {
                return GetValue(IconProperty) as Uri;
            }
            set
            {
                SetValue(IconProperty, value);
                IconImage.Source = new BitmapImage(value);
            }
        }

        public static readonly DependencyProperty RemindStrategyProperty = DependencyProperty.Register(
                                "RemindStrategy",
                                typeof(RemindStrategies),
                                typeof(RateMePlease),
                                null
                                );

        public RemindStrategies RemindStrategy
        {
            get
            {
                return (RemindStrategies)GetValue(RemindStrategyProperty);
            }
            set
            {
                SetValue(RemindStrategyProperty, value);
            }
        }

        public enum RemindStrategies
        {
            LaunchesCount,
            DaysCount
        };

        public static readonly DependencyProperty RemindCounterProperty = DependencyProperty.Register(
                                "RemindCounter",
                                typeof(int),
                                typeof(RateMePlease),
                                new PropertyMetadata(5)
                                );

        /// <summary>
        /// Number of ShowReminder evaluations after which the prompt appears; defaults to 5 and is
        /// only used by the LaunchesCount strategy.
        /// </summary>
        public int RemindCounter
        {
            get
            {
                return (int)GetValue(RemindCounterProperty);
            }
            set
            {
                SetValue(RemindCounterProperty, value);
            }
        }

        public static readonly DependencyProperty ShowToastProperty = DependencyProperty.Register(
                                                "ShowToast",
                                                typeof(bool),
                                                typeof(RateMePlease),
                                                new PropertyMetadata(true)
                                                );

        /// <summary>
        /// Defaults to true, meaning the toast strip is shown first and the dialog opens only after
        /// it is tapped.
        /// </summary>
        public bool ShowToast
        {
            get
            {
                return (bool)GetValue(ShowToastProperty);
            }
            set
            {
                SetValue(ShowToastProperty, value);
            }
        }

        public RateMePlease()
        {
            InitializeComponent();
            Loaded += RateMePleaseLoaded;
            // Read once here; ShowMessage later looks up the current page's application bar
            // through this frame.
            _transitionFrame = Application.Current.RootVisual as TransitionFrame;
            // Subscribes to the app-wide Activated event, so every resume of the app runs
            // ShowReminder and counts as one more evaluation in CheckToShow.
            PhoneApplicationService.Current.Activated += Current_Activated;
        }

        /// <summary>
        /// Resume path into ShowReminder; it bypasses the five-second delay used after Loaded.
        /// </summary>
        private void Current_Activated(object sender, ActivatedEventArgs e)
        {
            ShowReminder();
        }

        private void RateMePleaseLoaded(object sender, RoutedEventArgs e)
        {
            //после того, как появится страница - запускаем таймер
            Loaded -= RateMePleaseLoaded;
            // The five-second delay lets the page finish appearing before the prompt is evaluated
            // and possibly shown.
            var dt = new System.Windows.Threading.DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 5) };
            dt.Tick += dt_Tick;
            dt.Start();

            var rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (rootFrame != null)
            {
                // Lets the back key dismiss the open dialog; see rootFrame_BackKeyPress.
                rootFrame.BackKeyPress += rootFrame_BackKeyPress;
            }
        }

        /// <summary>
        /// Cancelling only while GridDialog is visible lets the back key navigate normally when
        /// just the toast or nothing is shown.
        /// </summary>
        private void rootFrame_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (GridDialog.Visibility == Visibility.Visible)
            {
                HideMessage();
                e.Cancel = true;
            }
        }

        private void dt_Tick(object sender, EventArgs e)
        {
            var timer = sender as System.Windows.Threading.DispatcherTimer;
            if (timer != null)
            {
                // Stopping and unhooking turns the timer into a one-shot, so ShowReminder runs
                // once per load from this path.
                timer.Stop();
                timer.Tick -= dt_Tick;
            }
            ShowReminder();
        }

        /// <summary>
        /// Each call runs CheckToShow, which can advance the stored launch counter, so calls from
        /// both Loaded and Activated count toward RemindCounter.
        /// </summary>
        public void ShowReminder()
        {
            if (!CheckToShow())
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            // The tray state is remembered before hiding it so HideMessage can restore whatever it
            // was.
            _systray = SystemTray.IsVisible;
            SystemTray.IsVisible = false;
            if (ShowToast)
                ShowToastBar();
            else
                ShowMessage();
        }

        /// <summary>
        /// Starts the pressed-state animation as soon as the finger touches the toast strip.
        /// </summary>
        private void ToastGrid_OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            TappedAnimation.Begin();
        }

        private void ToastGrid_OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ReleaseAnimation.Begin();
            // The handler is attached after Begin and removed in ReleaseAnimation_Completed, so
            // the dialog opens once per release even if the toast is tapped repeatedly.
            ReleaseAnimation.Completed += ReleaseAnimation_Completed;
        }

        /// <summary>
        /// Opening the dialog only after the release animation finishes lets the visual feedback
        /// play out first.
        /// </summary>
        private void ReleaseAnimation_Completed(object sender, object o)
        {
            ReleaseAnimation.Completed -= ReleaseAnimation_Completed;
            ShowMessage();
        }

        /// <summary>
        /// Shows only the toast strip and keeps the dialog grid collapsed; SetRateGridVisibility
        /// raises VisibilityChanged only if the dialog was visible before.
        /// </summary>
        private void ShowToastBar()
        {
            ToastGrid.Visibility = Visibility.Visible;
            SetRateGridVisibility(Visibility.Collapsed);
            Visibility = Visibility.Visible;
        }

        private void ShowMessage()
        {
            // The application bar belongs to the current page, so it is read through the frame
            // each time the dialog opens; if the page has no bar, nothing is hidden.
            if (_transitionFrame != null && _transitionFrame.Content is PhoneApplicationPage)
            {
                _applicationBar = (_transitionFrame.Content as PhoneApplicationPage).ApplicationBar;
                if (_applicationBar != null)
                {
                    _appbar = _applicationBar.IsVisible;
                    _applicationBar.IsVisible = false;
                }
            }
            
            // The toast is collapsed before the dialog is shown so the two never appear together.
            ToastGrid.Visibility = Visibility.Collapsed;
            SetRateGridVisibility(Visibility.Visible);
            Visibility = Visibility.Visible;
            _isMessageShown = true;
        }

        /// <summary>
        /// Reverses ShowMessage and ShowReminder: collapses the dialog and the control, restores
        /// the tray state saved in ShowReminder and, when a bar was hidden, its saved visibility.
        /// </summary>
        private void HideMessage()
        {
            SetRateGridVisibility(Visibility.Collapsed);
            Visibility = Visibility.Collapsed;
            SystemTray.IsVisible = _systray;
            if (_isMessageShown && _applicationBar != null)
                _applicationBar.IsVisible = _appbar;
        }

        /// <summary>
        /// Returns true only when no never-flag exists for the current version and the
        /// LaunchesCount strategy has reached RemindCounter; the DaysCount branch falls through to
        /// false.
        /// </summary>
        private bool CheckToShow()
        {
            //проверяем версию, если не совпадает - обнуляем счетчик
            if (!RemindMeVersion.IsExist)
            {
                // On the first run only the version is stored; counting then starts below.
                RemindMeVersion.SetSettings(App.AppVersionGnu);
            }
            else
            {
                // The version comparison ignores case; any other difference clears the counter and
                // the never-flag so a new version can prompt again.
                if (!RemindMeVersion.GetSettings().Equals(App.AppVersionGnu, StringComparison.OrdinalIgnoreCase))
                {
                    if (RateMeLaunchCount.IsExist)
                        RateMeLaunchCount.Remove();

                    if (RemindMeNever.IsExist)
                        RemindMeNever.Remove();

                    RemindMeVersion.SetSettings(App.AppVersionGnu);
                }
            }

            // Checked after the version reset, so a never-flag from an older version no longer
            // blocks the prompt.
            if (RemindMeNever.IsExist)
                return false;

            //и наконец-то смотрим, все ли готово к предоставлению отзыва
            switch (RemindStrategy)
            {
                case RemindStrategies.LaunchesCount:
                    // A missing, zero or negative counter is reset to 1 and this evaluation does
                    // not show; the first real increment happens on the next call.
                    if (!RateMeLaunchCount.IsExist || RateMeLaunchCount.GetSettings() < 1)
                        RateMeLaunchCount.SetSettings(1);
                    else
                    {
                        var launchCount = RateMeLaunchCount.GetSettings();
                        launchCount++;

                        // Trace with RemindCounter 5: calls store 1, 2, 3, 4, and the next call
                        // computes 5 and returns true without storing, so the counter stays at 4
                        // and every later call also shows until a button changes the settings.
                        if (launchCount >= RemindCounter)
                            return true;
                        // Stored only when below the threshold, which keeps the counter from
                        // growing past RemindCounter - 1.
                        RateMeLaunchCount.SetSettings(launchCount);
                    }
                    break;

                case RemindStrategies.DaysCount:
                    break;
            }
            return false;
        }

        private void BtnReview_OnClick(object sender, RoutedEventArgs e)
        {
            // Rating sets the never-flag before running the command, so the prompt stays away for
            // this version whether or not the command succeeds.
            RemindMeNever.SetSettings(true);
            HideMessage();
            if (CommandReview != null)
                CommandReview.Execute(this);
        }

        private void BtnNever_OnClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only an explicit true counts as checked, so an
            // indeterminate box behaves like unchecked.
            if (NeverCheckBox.IsChecked.HasValue && NeverCheckBox.IsChecked.Value)
                RemindMeNever.SetSettings(true);
            else
                RateMeLaunchCount.SetSettings(1);
            HideMessage();
        }

        /// <summary>
        /// The feedback command runs without closing the dialog or touching the stored settings.
        /// </summary>
        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            if (CommandFeedback != null)
                CommandFeedback.Execute(this);
        }

        /// <summary>
        /// Comparing with the old value keeps VisibilityChanged from firing when the grid is set to
        /// the state it already has, as when ShowToastBar runs with the dialog already collapsed.
        /// </summary>
        private void SetRateGridVisibility(Visibility visibility)
        {
            var oldValue = GridDialog.Visibility;
            GridDialog.Visibility = visibility;
            if (oldValue != visibility)
            {
                if (VisibilityChanged != null)
                    VisibilityChanged(this, new VisibilityEventArgs { IsVisible = visibility == Visibility.Visible });
            }
        }
    }
}
