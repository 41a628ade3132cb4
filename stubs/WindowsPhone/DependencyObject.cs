// Stand-in for Silverlight's dependency property system (DependencyObject, DependencyProperty, PropertyMetadata), Deployment and the small System.Windows value types.
using System.Collections.Generic;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { PropertyChangedCallback = propertyChangedCallback; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public sealed class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    /// <summary>Identifies a property kept in a DependencyObject's value store.</summary>
    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata;
            var d = metadata != null ? metadata.DefaultValue : null;
            if (d == null && propertyType != null && propertyType.IsValueType) d = Activator.CreateInstance(propertyType);
            DefaultValue = d;
        }

        internal string Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }
        internal object DefaultValue { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }

        public PropertyMetadata GetMetadata(Type forType) { return Metadata; }

        public override string ToString() { return OwnerType.Name + "." + Name; }
    }

    /// <summary>Base of everything with dependency properties: a working value store with change callbacks.</summary>
    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        protected DependencyObject() { }

        /// <summary>The UI queue (there is only one).</summary>
        public Dispatcher Dispatcher { get { return Dispatcher.Main; } }

        public bool CheckAccess() { return Dispatcher.CheckAccess(); }

        public object GetValue(DependencyProperty dp)
        {
            if (dp == null) throw new ArgumentNullException("dp");
            object v;
            lock (_values) if (_values.TryGetValue(dp, out v)) return v;
            return GetDefaultValue(dp);
        }

        internal virtual object GetDefaultValue(DependencyProperty dp) { return dp.DefaultValue; }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object v;
            lock (_values) return _values.TryGetValue(dp, out v) ? v : DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Any thread may call this and any value is stored whatever its type, whereas Silverlight
        /// throws when it is called off the UI thread or given a value that does not fit the
        /// property's type.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            if (dp == null) throw new ArgumentNullException("dp");
            var old = GetValue(dp);
            lock (_values) _values[dp] = value;
            if (!Equals(old, value)) OnValueChanged(dp, old, value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            var old = GetValue(dp);
            lock (_values) _values.Remove(dp);
            var now = GetValue(dp);
            if (!Equals(old, now)) OnValueChanged(dp, old, now);
        }

        internal virtual void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            var cb = dp.Metadata != null ? dp.Metadata.PropertyChangedCallback : null;
            if (cb != null) cb(this, new DependencyPropertyChangedEventArgs(dp, oldValue, newValue));
        }
    }

    /// <summary>The running deployment; Current.Dispatcher is the UI queue.</summary>
    public sealed class Deployment : DependencyObject
    {
        private static readonly Deployment _current = new Deployment();
        private Deployment() { }
        public static Deployment Current { get { return _current; } }
    }

    public enum Visibility { Visible = 0, Collapsed = 1 }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum TextWrapping { Wrap = 1, NoWrap = 2 }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() { return X + "," + Y; }
    }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        public PropertyPath(object parameter) { Path = parameter != null ? parameter.ToString() : null; }
        public string Path { get; private set; }
    }
}

namespace System.Windows.Media
{
    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
    }
}
