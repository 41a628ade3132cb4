/*
 * Every public call builds a path with Path and Combine, then goes through Write, Read or Delete.
 * Each of those holds the SyncKnight lock and opens the per-application isolated store. A path is
 * Init's account folder, an optional subfolder and the key joined by '/', or only subfolder and
 * key when the root flag is set. Objects and lists are serialized and given the .obj suffix, while
 * files and avatar data keep the bare key. A missing file reads as null, or as an empty list from
 * the list getters, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Toolkit.Binary;
using Toolkit.Extensions;

namespace Toolkit.Services
{
    /// <summary>
    /// Keeps objects (through BinarySerializer) and files in the isolated store, under the folder
    /// of the current account set by Init; "root" paths and account avatars lie outside it.
    /// </summary>
    public class BinaryCacheService : ICacheService
    {
        /// <summary>
        /// Objects are kept apart from files, so an object and a folder may share a key.
        /// </summary>
        private const string ObjectSuffix = ".obj";

        /// <summary>
        /// Empty until Init; after that, every non-root path starts with it.
        /// </summary>
        private string _folder = string.Empty;

        /// <summary>
        /// The lock object comes from the caller, so several instances sharing it also take turns
        /// on the store.
        /// </summary>
        public BinaryCacheService(object syncKnight)
        {
            SyncKnight = syncKnight;
        }

        public object SyncKnight { get; private set; }

        public static byte[] ReadFully(Stream stream)
        {
            return stream.ToByteArray();
        }

        public bool Init(string foldername)
        {
            lock (SyncKnight)
            {
                // The folder is switched even if creating it fails below, so later calls still
                // target it; Write creates missing folders itself.
                _folder = foldername ?? string.Empty;
                try
                {
                    if (_folder.Length > 0)
                    {
                        Store.CreateDirectory(_folder);
                    }
                    return true;
                }
                catch (IsolatedStorageException)
                {
                    return false;
                }
            }
        }

        public bool DeleteFolder(string foldername, string lf = null)
        {
            lock (SyncKnight)
            {
                // Example: with _folder "acc1", DeleteFolder("acc1") deletes acc1 itself.
                // DeleteFolder("mail") tries acc1/mail first and then mail at the store root.
                var path = foldername == _folder ? foldername : Combine(_folder, foldername);
                if (!Store.DirectoryExists(path))
                {
                    path = foldername;
                }
                if (!Store.DirectoryExists(path))
                {
                    return false;
                }
                DeleteDirectory(Store, path);
                return true;
            }
        }

        /// <summary>
        /// Returns Write's result: false when the serialized bytes are null or the store throws
        /// IsolatedStorageException.
        /// </summary>
        public bool PutOne<T>(T obj, string key, bool inRootDirectory = false) where T : class
        {
            return Write(Path(key + ObjectSuffix, null, inRootDirectory), BinarySerializer.Serialize(obj));
        }

        public T GetOne<T>(string key, bool inRootDirectory = false) where T : class
        {
            var data = Read(Path(key + ObjectSuffix, null, inRootDirectory));
            return data == null ? null : BinarySerializer.Deserialize<T>(data);
        }

        public void RemoveOne(string key, bool inRootDirectory = false)
        {
            Delete(Path(key + ObjectSuffix, null, inRootDirectory));
        }

        public bool PutMany<T>(IEnumerable<T> obj, string key, string subfolder = null) where T : class
        {
            // ToList makes a List<T> be serialized, the same type GetMany deserializes; a null obj
            // throws here.
            return Write(Path(key + ObjectSuffix, subfolder, false), BinarySerializer.Serialize(obj.ToList()));
        }

        public IEnumerable<T> GetMany<T>(string key, string subfolder = null) where T : new()
        {
            var data = Read(Path(key + ObjectSuffix, subfolder, false));
            // The ?? turns both a missing file and a null deserialization into an empty list, so
            // callers never get null.
            return (data == null ? null : BinarySerializer.Deserialize<List<T>>(data)) ?? new List<T>();
        }

        public bool Remove(string key, string subfolder = null)
        {
            return Delete(Path(key + ObjectSuffix, subfolder, false));
        }

        public void PutFile(byte[] data, string key, string subfolder = null)
        {
            // Write's result is dropped, so a failed write goes unreported.
            Write(Path(key, subfolder, false), data);
        }

        public byte[] GetFile(string key, string subfolder = null)
        {
            return Read(Path(key, subfolder, false));
        }

        public bool DeleteFile(string key, string subfolder = null, bool isroot = false)
        {
            return Delete(Path(key, subfolder, isroot));
        }

        public bool IsFileExists(string filename, string subfolder = null)
        {
            lock (SyncKnight)
            {
                // Has no root flag; a file saved with a root flag is found here only while _folder
                // is empty.
                return Store.FileExists(Path(filename, subfolder, false));
            }
        }

        public DateTimeOffset? GetFileLastModified(string filename, string subfolder, bool isAccountAvatar)
        {
            lock (SyncKnight)
            {
                var path = Path(filename, subfolder, isAccountAvatar);
                // Null when the file is absent, so a caller can tell a missing file from an old
                // one.
                return Store.FileExists(path) ? Store.GetLastWriteTime(path) : (DateTimeOffset?)null;
            }
        }

        public string GetAvatarSource(string filename, string subfolder = null)
        {
            // Only builds the store path; it does not check that the file exists.
            return Path(filename, subfolder, false);
        }

        public void SaveAvatar(byte[] data, string filename, string subfolder, bool isAccountAvatar)
        {
            Write(Path(filename, subfolder, isAccountAvatar), data);
        }

        public byte[] GetAvatar(string filename, string subfolder, bool isAccountAvatar)
        {
            return Read(Path(filename, subfolder, isAccountAvatar));
        }

        public bool SaveAvatarData<T>(IEnumerable<T> obj, string key, string subfolder, bool isAccountAvatar) where T : class
        {
            return Write(Path(key, subfolder, isAccountAvatar), BinarySerializer.Serialize(obj.ToList()));
        }

        public IEnumerable<T> GetAvatarData<T>(string key, string subfolder, bool isAccountAvatar) where T : new()
        {
            var data = Read(Path(key, subfolder, isAccountAvatar));
            return (data == null ? null : BinarySerializer.Deserialize<List<T>>(data)) ?? new List<T>();
        }

        private static IsolatedStorageFile Store
        {
            // Fetched anew on each access and not disposed here; each helper takes it once into a
            // local, so one call works on one instance.
            get { return IsolatedStorageFile.GetUserStoreForApplication(); }
        }

        private string Path(string key, string subfolder, bool isroot)
        {
            // Example: _folder "acc1", subfolder "img", key "a.png" gives "acc1/img/a.png". With
            // isroot it gives "img/a.png", and with isroot and no subfolder just "a.png".
            return Combine(Combine(isroot ? string.Empty : _folder, subfolder), key);
        }

        private static string Combine(string folder, string name)
        {
            // Empty parts are dropped, so no leading or doubled '/' appears; a null name with an
            // empty folder becomes the empty string.
            if (string.IsNullOrEmpty(folder))
            {
                return name ?? string.Empty;
            }

            return string.IsNullOrEmpty(name) ? folder : folder + "/" + name;
        }

        private bool Write(string path, byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            lock (SyncKnight)
            {
                try
                {
                    var store = Store;
                    // Creates the parent folder chain first, since CreateFile does not create
                    // folders; an index of 0 or -1 means there is no folder part.
                    var index = path.LastIndexOf('/');
                    if (index > 0)
                    {
                        store.CreateDirectory(path.Substring(0, index));
                    }
                    // CreateFile replaces an existing file, so a put overwrites the old entry.
                    using (var stream = store.CreateFile(path))
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    return true;
                }
                catch (IsolatedStorageException)
                {
                    // Only IsolatedStorageException becomes false; other exceptions reach the
                    // caller.
                    return false;
                }
            }
        }

        private byte[] Read(string path)
        {
            lock (SyncKnight)
            {
                var store = Store;
                // The check and read run under the same lock as Write, so no write through that
                // lock can happen in between.
                if (!store.FileExists(path))
                {
                    return null;
                }
                using (var stream = store.OpenFile(path, FileMode.Open, FileAccess.Read))
                {
                    return ReadFully(stream);
                }
            }
        }

        private bool Delete(string path)
        {
            lock (SyncKnight)
            {
                var store = Store;
                if (!store.FileExists(path))
                {
                    return false;
                }
                store.DeleteFile(path);
                return true;
            }
        }

        private static void DeleteDirectory(IsolatedStorageFile store, string path)
        {
            // Files go first, then subfolders recursively, because DeleteDirectory removes only an
            // empty folder.
            foreach (var file in store.GetFileNames(path + "/*"))
            {
                store.DeleteFile(path + "/" + file);
            }
            foreach (var directory in store.GetDirectoryNames(path + "/*"))
            {
                DeleteDirectory(store, path + "/" + directory);
            }
            store.DeleteDirectory(path);
        }
    }
}
