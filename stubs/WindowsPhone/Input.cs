// Stand-in for Silverlight's System.Windows.Input (gesture, key and manipulation event args, FocusManager), System.Windows.Data (Binding recorded, not evaluated; IValueConverter), Media.Animation (storyboards that complete at once) and the Blend SDK's System.Windows.Interactivity.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;

namespace System.Windows.Input
{
    public enum Key
    {
        None = 0, Back = 1, Tab = 2, Enter = 3, Shift = 4, Ctrl = 5, Alt = 6, CapsLock = 7, Escape = 8, Space = 9,
        PageUp = 10, PageDown = 11, End = 12, Home = 13, Left = 14, Up = 15, Right = 16, Down = 17, Insert = 18, Delete = 19,
        D0 = 20, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 30, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Unknown = 255
    }

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        /// <summary>Stand-in constructor, for the host (PhoneHost.PressKey).</summary>
        public KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
        /// <summary>
        /// This returns the Key value itself, whereas Silverlight gives the platform's own key
        /// code, which for letters and digits does not match the Key numbering.
        /// </summary>
        public int PlatformKeyCode { get { return (int)Key; } }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    /// <summary>A tap, double tap or hold (System.Windows.Input).</summary>
    public class GestureEventArgs : RoutedEventArgs
    {
        private readonly Point _position;

        public GestureEventArgs() { }

        /// <summary>Stand-in constructor: the tap's position relative to the element tapped.</summary>
        public GestureEventArgs(Point position) { _position = position; }

        public bool Handled { get; set; }

        /// <summary>Without layout every element sits at the origin, so the position is the same relative to any element.</summary>
        public Point GetPosition(UIElement relativeTo) { return _position; }
    }

    public sealed class ManipulationDelta
    {
        public ManipulationDelta() { Scale = new Point(1, 1); }
        public Point Translation { get; set; }
        public Point Scale { get; set; }
    }

    public sealed class ManipulationVelocities
    {
        public Point LinearVelocity { get; set; }
        public Point ExpansionVelocity { get; set; }
    }

    public sealed class ManipulationStartedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public ManipulationDeltaEventArgs() { DeltaManipulation = new ManipulationDelta(); CumulativeManipulation = new ManipulationDelta(); }
        public bool Handled { get; set; }
        public bool IsInertial { get; set; }
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
        public ManipulationDelta DeltaManipulation { get; set; }
        public ManipulationDelta CumulativeManipulation { get; set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public ManipulationCompletedEventArgs() { TotalManipulation = new ManipulationDelta(); FinalVelocities = new ManipulationVelocities(); }
        public bool Handled { get; set; }
        public bool IsInertial { get; set; }
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
        public ManipulationDelta TotalManipulation { get; set; }
        public ManipulationVelocities FinalVelocities { get; set; }
    }

    /// <summary>Which control has the focus (set by Control.Focus).</summary>
    public static class FocusManager
    {
        private static Control _focused;

        public static object GetFocusedElement() { return _focused; }

        internal static void SetFocus(Control c)
        {
            var old = _focused;
            if (old == c) return;
            _focused = c;
            if (old != null) old.RaiseLostFocus();
            if (c != null) c.RaiseGotFocus();
        }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>A binding description; recorded by SetBinding, not evaluated.</summary>
    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        /// <summary>
        /// A new Binding reports Mode as 0, which names no member, whereas Silverlight defaults a
        /// binding to OneWay.
        /// </summary>
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string ElementName { get; set; }
    }

    public sealed class BindingExpression
    {
        internal BindingExpression(Binding binding, object target)
        {
            ParentBinding = binding;
            Target = target;
        }
        public Binding ParentBinding { get; private set; }
        internal object Target { get; private set; }
        /// <summary>
        /// This gives only Binding.Source, so a binding that relies on the data context gives null,
        /// whereas Silverlight gives the object actually bound.
        /// </summary>
        public object DataItem { get { return ParentBinding.Source; } }
        /// <summary>
        /// This is empty in the stub, whereas Silverlight copies the target's current value back to
        /// the source.
        /// </summary>
        public void UpdateSource() { }
    }
}

namespace System.Windows.Media.Animation
{
    public enum ClockState { Active, Filling, Stopped }

    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public bool AutoReverse { get; set; }
        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            var h = Completed;
            if (h != null) h(this, EventArgs.Empty);
        }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }

    public interface IEasingFunction { double Ease(double normalizedTime); }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }
    }

    public sealed class TimelineCollection : Collection<Timeline> { }

    /// <summary>A storyboard: nothing is animated; Begin puts it in Active and raises Completed on the UI queue, after which it is Filling.</summary>
    public sealed class Storyboard : Timeline
    {
        private readonly TimelineCollection _children = new TimelineCollection();
        private ClockState _state = ClockState.Stopped;
        private int _run;

        public TimelineCollection Children { get { return _children; } }

        public void Begin()
        {
            _state = ClockState.Active;
            var run = ++_run;
            Dispatcher.BeginInvoke(() =>
            {
                if (run != _run || _state != ClockState.Active) return;
                _state = ClockState.Filling;
                foreach (var c in _children) c.RaiseCompleted();
                RaiseCompleted();
            });
        }

        public void Stop() { _run++; _state = ClockState.Stopped; }

        public void Pause() { if (_state == ClockState.Active) { _run++; _paused = true; } }

        public void Resume() { if (_paused) { _paused = false; Begin(); } }

        private bool _paused;

        public ClockState GetCurrentState() { return _state; }

        /// <summary>
        /// Both do nothing here, so a timeline keeps no target, whereas Silverlight sets the
        /// Storyboard.Target and Storyboard.TargetProperty attached properties.
        /// </summary>
        public static void SetTarget(Timeline timeline, DependencyObject target) { }

        public static void SetTargetProperty(Timeline element, PropertyPath path) { }
    }
}

namespace System.Windows.Interactivity
{
    /// <summary>A behavior attached to an object (Interaction.GetBehaviors(o).Add(b)).</summary>
    public abstract class Behavior : DependencyObject
    {
        internal Behavior(Type associatedType) { AssociatedType = associatedType; }

        protected Type AssociatedType { get; private set; }

        internal DependencyObject AssociatedObjectInternal;

        /// <summary>
        /// Attaching a behavior that is already attached just replaces its object here, without
        /// calling OnDetaching, whereas the Blend SDK throws InvalidOperationException when a
        /// behavior is attached to a second object at the same time.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject != null && !AssociatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException("The behavior cannot be attached to a " + dependencyObject.GetType().Name + ".");
            AssociatedObjectInternal = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObjectInternal = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }

        protected T AssociatedObject { get { return (T)AssociatedObjectInternal; } }
    }

    public sealed class BehaviorCollection : Collection<Behavior>
    {
        private readonly DependencyObject _owner;
        internal BehaviorCollection(DependencyObject owner) { _owner = owner; }
        protected override void InsertItem(int index, Behavior item) { base.InsertItem(index, item); item.Attach(_owner); }
        protected override void RemoveItem(int index) { var b = this[index]; base.RemoveItem(index); b.Detach(); }
    }

    public static class Interaction
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, BehaviorCollection> All = new System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, BehaviorCollection>();

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            return All.GetValue(obj, o => new BehaviorCollection(o));
        }
    }
}
