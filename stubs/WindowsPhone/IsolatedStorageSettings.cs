// Stand-in for Silverlight's System.IO.IsolatedStorage.IsolatedStorageSettings: a dictionary saved (DataContractSerializer) to a file in the real .NET isolated store on Save().
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace System.IO.IsolatedStorage
{
    /// <summary>App settings: kept in memory, written to "__ApplicationSettings" in the user store by Save(), read back on first use.</summary>
    public sealed class IsolatedStorageSettings : IDictionary<string, object>, IDictionary
    {
        internal const string FileName = "__ApplicationSettings";
        private static readonly object StaticLock = new object();
        private static IsolatedStorageSettings _application;
        private readonly Dictionary<string, object> _settings;

        private IsolatedStorageSettings(Dictionary<string, object> settings) { _settings = settings; }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (StaticLock) return _application ?? (_application = new IsolatedStorageSettings(Load()));
            }
        }

        /// <summary>Replaces the in-memory settings (of the same instance) with what the file holds, as at a new start of the app.</summary>
        internal static void Reload()
        {
            lock (StaticLock)
            {
                if (_application == null) return;
                var loaded = Load();
                lock (_application._settings)
                {
                    _application._settings.Clear();
                    foreach (var kv in loaded) _application._settings[kv.Key] = kv.Value;
                }
            }
        }

        public object this[string key]
        {
            get
            {
                lock (_settings)
                {
                    object v;
                    if (!_settings.TryGetValue(key, out v)) throw new KeyNotFoundException(key);
                    return v;
                }
            }
            set { lock (_settings) _settings[key] = value; }
        }

        public void Add(string key, object value) { lock (_settings) _settings.Add(key, value); }
        public bool Contains(string key) { lock (_settings) return _settings.ContainsKey(key); }
        public bool Remove(string key) { lock (_settings) return _settings.Remove(key); }
        public void Clear() { lock (_settings) _settings.Clear(); }
        public int Count { get { lock (_settings) return _settings.Count; } }
        public ICollection Keys { get { lock (_settings) return _settings.Keys.ToList(); } }
        public ICollection Values { get { lock (_settings) return _settings.Values.ToList(); } }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (_settings)
            {
                object v;
                if (_settings.TryGetValue(key, out v)) { value = (T)v; return true; }
            }
            value = default(T);
            return false;
        }

        /// <summary>Writes every setting to the isolated store.</summary>
        public void Save()
        {
            var root = new XElement("Settings");
            lock (_settings)
            {
                foreach (var kv in _settings)
                {
                    var e = new XElement("Setting", new XAttribute("Key", kv.Key));
                    if (kv.Value == null) e.Add(new XAttribute("Type", ""));
                    else
                    {
                        var type = kv.Value.GetType();
                        e.Add(new XAttribute("Type", type.AssemblyQualifiedName));
                        var doc = new XDocument();
                        using (var w = doc.CreateWriter()) new DataContractSerializer(type).WriteObject(w, kv.Value);
                        e.Add(doc.Root);
                    }
                    root.Add(e);
                }
            }
            lock (StaticLock)
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                new XDocument(root).Save(stream);
        }

        private static Dictionary<string, object> Load()
        {
            var result = new Dictionary<string, object>();
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.FileExists(FileName)) return result;
                    XDocument doc;
                    using (var stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read)) doc = XDocument.Load(stream);
                    foreach (var e in doc.Root.Elements("Setting"))
                    {
                        var key = (string)e.Attribute("Key");
                        var typeName = (string)e.Attribute("Type");
                        try
                        {
                            if (string.IsNullOrEmpty(typeName)) { result[key] = null; continue; }
                            var type = FindType(typeName);
                            var body = e.Elements().FirstOrDefault();
                            if (type == null || body == null) continue;
                            using (var r = body.CreateReader()) result[key] = new DataContractSerializer(type).ReadObject(r);
                        }
                        catch (Exception)
                        {
                            // A setting that no longer reads back is dropped, as a changed type would be.
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        private static Type FindType(string name)
        {
            return Type.GetType(name,
                an => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name) ?? SafeLoad(an),
                (a, n, ignoreCase) => a != null ? a.GetType(n, false, ignoreCase) : Type.GetType(n, false, ignoreCase),
                false);
        }

        private static Assembly SafeLoad(AssemblyName an)
        {
            try { return Assembly.Load(an); } catch (Exception) { return null; }
        }

        // ---- dictionary plumbing ----
        ICollection<string> IDictionary<string, object>.Keys { get { lock (_settings) return _settings.Keys.ToList(); } }
        ICollection<object> IDictionary<string, object>.Values { get { lock (_settings) return _settings.Values.ToList(); } }
        bool IDictionary<string, object>.ContainsKey(string key) { return Contains(key); }
        bool IDictionary<string, object>.TryGetValue(string key, out object value) { lock (_settings) return _settings.TryGetValue(key, out value); }
        bool ICollection<KeyValuePair<string, object>>.IsReadOnly { get { return false; } }
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) { Add(item.Key, item.Value); }
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) { lock (_settings) return ((ICollection<KeyValuePair<string, object>>)_settings).Contains(item); }
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int index) { lock (_settings) ((ICollection<KeyValuePair<string, object>>)_settings).CopyTo(array, index); }
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) { lock (_settings) return ((ICollection<KeyValuePair<string, object>>)_settings).Remove(item); }
        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator() { lock (_settings) return _settings.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { lock (_settings) return _settings.ToList().GetEnumerator(); }
        object IDictionary.this[object key] { get { return this[(string)key]; } set { this[(string)key] = value; } }
        void IDictionary.Add(object key, object value) { Add((string)key, value); }
        bool IDictionary.Contains(object key) { return key is string && Contains((string)key); }
        IDictionaryEnumerator IDictionary.GetEnumerator() { lock (_settings) return new Dictionary<string, object>(_settings).GetEnumerator(); }
        bool IDictionary.IsFixedSize { get { return false; } }
        bool IDictionary.IsReadOnly { get { return false; } }
        void IDictionary.Remove(object key) { Remove((string)key); }
        void ICollection.CopyTo(Array array, int index) { lock (_settings) ((ICollection)_settings).CopyTo(array, index); }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return _settings; } }
    }
}

namespace System.Windows
{
    public static partial class PhoneHost
    {
        /// <summary>Makes IsolatedStorageSettings.ApplicationSettings hold what was last saved, dropping unsaved changes (as a new start of the app would).</summary>
        public static void ReloadSettings() { IO.IsolatedStorage.IsolatedStorageSettings.Reload(); }

        /// <summary>Deletes every file and folder in the app's isolated store and forgets the settings (a fresh install).</summary>
        public static void WipeIsolatedStorage()
        {
            using (var store = IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                WipeDirectory(store, "");
            ReloadSettings();
        }

        private static void WipeDirectory(IO.IsolatedStorage.IsolatedStorageFile store, string dir)
        {
            var pattern = dir.Length == 0 ? "*" : dir + "/*";
            foreach (var f in store.GetFileNames(pattern)) store.DeleteFile(dir.Length == 0 ? f : dir + "/" + f);
            foreach (var d in store.GetDirectoryNames(pattern))
            {
                var sub = dir.Length == 0 ? d : dir + "/" + d;
                WipeDirectory(store, sub);
                store.DeleteDirectory(sub);
            }
        }
    }
}
