// Stand-in for the phone SDK's XAML compiler: the runtime half of the code that stubs/WindowsPhone/XamlStep generates.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace System.Windows.Markup
{
    /// <summary>Evaluates the little markup that generated InitializeComponent methods need.</summary>
    public static class XamlRuntime
    {
        /// <summary>{StaticResource key}: the entry of Application.Current.Resources; a missing key throws, as on the phone.</summary>
        public static object StaticResource(string key)
        {
            var app = Application.Current;
            if (app == null) throw new InvalidOperationException("XAML: {StaticResource " + key + "} needs Application.Current, and there is none.");
            object value;
            try { value = app.Resources[key]; }
            catch (KeyNotFoundException) { value = null; }
            if (value == null) throw new InvalidOperationException("XAML: no resource '" + key + "' in Application.Current.Resources.");
            return value;
        }

        /// <summary>Puts a named element into its named XAML parent: a panel's children, a content control's content, a border's child or an items control's items.</summary>
        public static void AddChild(object parent, object element)
        {
            var child = element as UIElement;
            if (child == null) return;
            var panel = parent as Controls.Panel;
            if (panel != null) panel.Children.Add(child);
            else if (parent is Controls.ContentControl) ((Controls.ContentControl)parent).Content = child;
            else if (parent is Controls.Border) ((Controls.Border)parent).Child = child;
            else if (parent is Controls.ItemsControl) ((Controls.ItemsControl)parent).Items.Add(child);
        }

        /// <summary>A literal attribute of a named element: set when the property is a string, number, bool, enum or Uri; others are left.</summary>
        public static void SetValue(object target, string name, string value)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || property.GetIndexParameters().Length > 0) return;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object converted;
            try
            {
                if (type.IsEnum) converted = Enum.Parse(type, value, true);
                else if (type == typeof(Uri)) converted = new Uri(value, UriKind.RelativeOrAbsolute);
                else if (type == typeof(string) || type == typeof(object) || type.IsPrimitive) converted = Convert.ChangeType(value, type == typeof(object) ? typeof(string) : type, Globalization.CultureInfo.InvariantCulture);
                else return;
            }
            catch (FormatException) { return; }
            catch (ArgumentException) { return; }
            property.SetValue(target, converted);
        }

        /// <summary>A property element's object, set when the target has a settable property of that name and type.</summary>
        public static void SetProperty(object target, string name, object value)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(value)) property.SetValue(target, value);
        }

        /// <summary>
        /// {Binding path} on a behavior: the value read from the DataContext of the element it is attached to is set on
        /// the behavior's property, again when the element loads (its DataContext may come from its parent) and whenever
        /// the source raises PropertyChanged (on the UI thread).
        /// </summary>
        public static void Bind(object target, string name, FrameworkElement element, string path)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) throw new InvalidOperationException("XAML: " + target.GetType().FullName + " has no settable property '" + name + "'.");
            INotifyPropertyChanged watched = null;
            PropertyChangedEventHandler changed = null;
            Action update = () =>
            {
                var source = element.DataContext;
                if (!ReferenceEquals(source, watched))
                {
                    if (watched != null) watched.PropertyChanged -= changed;
                    watched = source as INotifyPropertyChanged;
                    if (watched != null) watched.PropertyChanged += changed;
                }
                if (source == null) return;
                var value = GetPath(source, path);
                if (value != null || !property.PropertyType.IsValueType) property.SetValue(target, value);
            };
            var first = (path ?? "").Split('.')[0];
            changed = (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != first) return;
                if (element.CheckAccess()) update(); else element.Dispatcher.BeginInvoke(update);
            };
            element.Loaded += (s, e) => update();
            update();
        }

        /// <summary>{Binding path, Source={StaticResource key}}, read once.</summary>
        public static object StaticResourceBinding(string key, string path) => GetPath(StaticResource(key), path);

        /// <summary>Reads a dotted path of public instance properties; a null on the way gives null.</summary>
        public static object GetPath(object source, string path)
        {
            foreach (var name in (path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (source == null) return null;
                var property = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
                if (property == null) throw new InvalidOperationException("XAML: " + source.GetType().FullName + " has no property '" + name + "' (binding path '" + path + "').");
                source = property.GetValue(source);
            }
            return source;
        }
    }
}
