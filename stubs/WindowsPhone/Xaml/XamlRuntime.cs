// Stand-in for the phone SDK's XAML compiler: the runtime half of the code that stubs/WindowsPhone/XamlStep generates.
using System;
using System.Collections.Generic;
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
