// Stand-in for Microsoft.Phone.Shell: the app lifecycle service, system tray, application bar and live tiles (kept with their data for the host to read).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace Microsoft.Phone.Shell
{
    public sealed class LaunchingEventArgs : EventArgs { }

    public sealed class ActivatedEventArgs : EventArgs
    {
        internal ActivatedEventArgs(bool preserved) { IsApplicationInstancePreserved = preserved; }
        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public sealed class DeactivatedEventArgs : EventArgs { }

    public sealed class ClosingEventArgs : EventArgs { }

    public enum StartupMode { Launch, Activate }

    /// <summary>The app lifecycle: the host raises the events through PhoneHost (Launch, Deactivate, Activate, Close).</summary>
    public class PhoneApplicationService
    {
        private static PhoneApplicationService _current;
        private readonly Dictionary<string, object> _state = new Dictionary<string, object>();

        public PhoneApplicationService() { _current = this; }

        public static PhoneApplicationService Current { get { return _current ?? (_current = new PhoneApplicationService()); } }

        public IDictionary<string, object> State { get { return _state; } }
        public StartupMode StartupMode { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching() { StartupMode = StartupMode.Launch; var h = Launching; if (h != null) h(this, new LaunchingEventArgs()); }
        internal void RaiseActivated(bool preserved) { StartupMode = StartupMode.Activate; var h = Activated; if (h != null) h(this, new ActivatedEventArgs(preserved)); }
        internal void RaiseDeactivated() { var h = Deactivated; if (h != null) h(this, new DeactivatedEventArgs()); }
        internal void RaiseClosing() { var h = Closing; if (h != null) h(this, new ClosingEventArgs()); }
    }

    /// <summary>The system tray: IsVisible is kept per page (attached property) and the static IsVisible works on the shown page.</summary>
    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

        private static bool _noPage = true;

        private static DependencyObject ShownPage
        {
            get { var f = PhoneHost.RootFrame; return f != null ? f.Content as PhoneApplicationPage : null; }
        }

        public static bool IsVisible
        {
            get { var p = ShownPage; return p != null ? GetIsVisible(p) : _noPage; }
            set { var p = ShownPage; if (p != null) SetIsVisible(p, value); else _noPage = value; }
        }

        public static bool GetIsVisible(DependencyObject element) { return (bool)element.GetValue(IsVisibleProperty); }

        public static void SetIsVisible(DependencyObject element, bool isVisible) { element.SetValue(IsVisibleProperty, isVisible); }
    }

    public enum ApplicationBarMode { Default, Minimized }

    public interface IApplicationBarMenuItem
    {
        bool IsEnabled { get; set; }
        string Text { get; set; }
        event EventHandler Click;
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
        Uri IconUri { get; set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        double Opacity { get; set; }
        ApplicationBarMode Mode { get; set; }
        Color BackgroundColor { get; set; }
        Color ForegroundColor { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { IsEnabled = true; }
        public ApplicationBarMenuItem(string text) : this() { Text = text; }
        public bool IsEnabled { get; set; }
        public string Text { get; set; }
        public event EventHandler Click;

        /// <summary>Taps the item (stand-in addition; PhoneHost.TapAppBar uses it). Does nothing while disabled.</summary>
        public void PerformClick()
        {
            if (!IsEnabled) return;
            var h = Click;
            if (h != null) h(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem, IApplicationBarIconButton
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }
        public Uri IconUri { get; set; }
    }

    /// <summary>At most four buttons, as on the phone.</summary>
    internal sealed class ButtonList : ArrayList
    {
        private readonly int _max;
        public ButtonList(int max) { _max = max; }
        public override int Add(object value) { Check(); return base.Add(value); }
        public override void Insert(int index, object value) { Check(); base.Insert(index, value); }
        private void Check() { if (Count >= _max) throw new InvalidOperationException("Too many items in the application bar."); }
    }

    public sealed class ApplicationBar : IApplicationBar
    {
        private readonly ButtonList _buttons = new ButtonList(4);
        private readonly ButtonList _menuItems = new ButtonList(50);

        public ApplicationBar() { IsVisible = true; IsMenuEnabled = true; Opacity = 1; }

        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public double Opacity { get; set; }
        public ApplicationBarMode Mode { get; set; }
        public Color BackgroundColor { get; set; }
        public Color ForegroundColor { get; set; }
        public IList Buttons { get { return _buttons; } }
        public IList MenuItems { get { return _menuItems; } }
    }

    // ---- live tiles ----

    public abstract class ShellTileData { }

    public class IconicTileData : ShellTileData
    {
        public int? Count { get; set; }
        public Color BackgroundColor { get; set; }
    }

    /// <summary>A tile on the start screen. ActiveTiles holds the app's own tile; Data is what was last applied (stand-in addition).</summary>
    public sealed class ShellTile
    {
        /// <summary>
        /// The list only ever holds the app's own tile because this stub has no ShellTile.Create;
        /// on the phone, secondary tiles pinned with Create also appear in ActiveTiles.
        /// </summary>
        private static readonly List<ShellTile> Tiles = new List<ShellTile> { new ShellTile() };

        /// <summary>The tile's data: each Update copies the values it sets over the ones kept; one left as a new data object has it is not set.</summary>
        public ShellTileData Data { get; private set; }

        public static IEnumerable<ShellTile> ActiveTiles { get { lock (Tiles) return Tiles.ToList(); } }

        public void Update(ShellTileData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            lock (Tiles)
            {
                if (Data == null || Data.GetType() != data.GetType()) { Data = data; return; }
                var unset = Activator.CreateInstance(data.GetType());
                foreach (var p in data.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite))
                {
                    var v = p.GetValue(data);
                    if (v != null && !v.Equals(p.GetValue(unset))) p.SetValue(Data, v);
                }
            }
        }
    }
}
