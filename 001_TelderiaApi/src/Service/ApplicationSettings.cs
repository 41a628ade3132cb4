using System;
using System.IO.IsolatedStorage;
using System.Threading;

namespace Telderia.Api.Service
{
    /// <summary>
    /// Every ApplicationSettings&lt;T&gt; shares one storage instance and one save lock, whatever
    /// its T or key.
    /// </summary>
    internal static class ApplicationSettingsSingleton
    {
        public static readonly Object ThreadLocker = new Object();
        public static readonly IsolatedStorageSettings Storage = IsolatedStorageSettings.ApplicationSettings;
    }

    public class ApplicationSettings<T>
    {
        private readonly string _key;

        public ApplicationSettings(string key)
        {
            _key = key;
        }

        /// <summary>
        /// Получает значение, указывающее на существование настройки
        /// </summary>
        public bool IsExist
        {
            get { return ApplicationSettingsSingleton.Storage.Contains(_key); }
        }

        /// <summary>
        /// Получает из настроек значение данной настройки
        /// </summary>
        public T GetSettings()
        {
            // A stored value of another type throws InvalidCastException here. A missing key
            // returns default(T).
            if (IsExist)
                return (T)ApplicationSettingsSingleton.Storage[_key];
            return default(T);
        }

        /// <summary>
        /// Сохраняет в настройках значение данной настройки
        /// </summary>
        public void SetSettings(T value)
        {
            // Saves right away, so each set costs a 200 ms sleep on the calling thread.
            ApplicationSettingsSingleton.Storage[_key] = value;
            Save();
        }

        /// <summary>
        /// Удаляет данную настройку
        /// </summary>
        public void Remove()
        {
            if (IsExist)
            {
                ApplicationSettingsSingleton.Storage.Remove(_key);
                Save();
            }
        }

        /// <summary>
        /// Only the flush is locked. Changes to the dictionary itself happen outside the lock.
        /// </summary>
        private static void Save()
        {
            try
            {
                //обход бага с application storage - какой-то поток еще присутствует даже после сохранения настроек
                Thread.Sleep(200);
                lock (ApplicationSettingsSingleton.ThreadLocker)
                {
                    ApplicationSettingsSingleton.Storage.Save();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
