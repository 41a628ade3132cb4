using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Telderia.Api.Network;

namespace Telderia.UI.View.Controls
{
    public partial class ApplicationHeader : UserControl
    {
        private DispatcherTimer _timer = new DispatcherTimer();
        public ApplicationHeader()
        {
            InitializeComponent();
            if(!Toolkit.Extensions.ControlExtension.IsDesignMode(this))
            {
                // Set once immediately, so the clock is not blank until the first tick.
                txtTime.Text = DateTime.Now.ToString("HH:mm");
                //Таймер времени в заголовке
                // The display has minute precision and refreshes every 30 seconds, so it lags the
                // real time by at most 30 seconds.
                _timer.Interval = new TimeSpan(0, 0, 0, 30);
                _timer.Tick += new EventHandler((s, e) => { txtTime.Text = DateTime.Now.ToString("HH:mm"); });
                // Hides the system tray when each hosting page loads, since this header shows its
                // own clock. The clock runs while the header is shown, so a left page is not kept.
                Loaded += new RoutedEventHandler((s, e) => { SystemTray.IsVisible = false; txtTime.Text = DateTime.Now.ToString("HH:mm"); _timer.Start(); });
                Unloaded += new RoutedEventHandler((s, e) => _timer.Stop());
                // This label is set only here and on tap, so it shows the state at construction.
                btnNetworkStatus.Content = NetworkHelper.IsNetworkAvailable ? "ON" : "OFF";
                //Для эмулятора есть соответствующая кнопка (для удобства тестирования)
                if(Microsoft.Devices.Environment.DeviceType != DeviceType.Emulator) btnNetworkStatus.Visibility = Visibility.Collapsed;	
            }
            else
            {
                // Designer sample values; the progress bar is kept still in design mode.
                Text = "Simple Text";
                txtTime.Text = "24:24";
                progressBar.IsIndeterminate = false;
            }
        }

        #region Text_DependencyProperty
        /// <summary>
        /// Текстовый свойство
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", 
            typeof(string), 
            typeof(ApplicationHeader), 
            new PropertyMetadata(string.Empty, TextChangedCallback));

        private static void TextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ApplicationHeader)d;
            // A null text is shown as an empty string.
            control.txtText.Text = e.NewValue != null ? e.NewValue.ToString() : string.Empty;
        }
        /// <summary>
        /// Текстовый заголовка
        /// </summary>
        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }
        #endregion
        #region IsBusy_DependencyProperty
        /// <summary>
        /// Свойство показа прогрессбар
        /// </summary>
        /// <remarks>
        /// Действия и назначение прогрессбара:
        /// - Ожидание ответа с сервера данных или запрос на сервер
        /// - Обновление страницы
        /// 
        /// Показ прогрессбара возлагается на каждую страницу потому как не всегда и не всем страницам нужен прогрессбар
        /// </remarks>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", 
            typeof(bool), 
            typeof(ApplicationHeader), 
            new PropertyMetadata(false, IsBusyChangedCallback));

        /// <summary>
        /// Not invoked for the default false, so the bar keeps its XAML state until IsBusy is first
        /// set.
        /// </summary>
        private static void IsBusyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ApplicationHeader)d;
            // Animation runs only while the bar is visible.
            control.progressBar.Visibility = (bool) e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            control.progressBar.IsIndeterminate = (bool) e.NewValue;
        }
        /// <summary>
        /// Показывать ли сейчас progressbar
        /// </summary>
        public bool IsBusy
        {
            get 
            {
                return (bool)GetValue(IsBusyProperty);
            }
            set
            {
                SetValue(IsBusyProperty, value);
            }
        }
        #endregion

        private void button1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NetworkHelper.SetNetworkAvailableTest(!NetworkHelper.IsNetworkAvailable);
            // Reads the flag back so the label matches the helper's resulting state.
            btnNetworkStatus.Content = NetworkHelper.IsNetworkAvailable ? "ON" : "OFF";
        }
    }
}
