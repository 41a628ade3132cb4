/*
 * Holds one slot per type: Put replaces any earlier object of the same T, and Get returns
 * default(T) when none is stored. The key is the static T, so Put<Base>(derived) is found only by
 * Get<Base>, not by Get<Derived>. A single lock guards every call.
 */
using System;
using System.Collections.Generic;

namespace Toolkit.Services
{
    /// <summary>
    /// Hands one object of each type from one page to the next.
    /// </summary>
    public class ObjectLocator
    {
        private readonly Dictionary<Type, object> _objects = new Dictionary<Type, object>();

        public void Put<T>(T obj)
        {
            lock (_objects)
            {
                _objects[typeof(T)] = obj;
            }
        }

        public T Get<T>()
        {
            lock (_objects)
            {
                object obj;
                return _objects.TryGetValue(typeof(T), out obj) ? (T)obj : default(T);
            }
        }

        public bool Contains<T>()
        {
            lock (_objects)
            {
                return _objects.ContainsKey(typeof(T));
            }
        }

        public void Remove<T>()
        {
            lock (_objects)
            {
                _objects.Remove(typeof(T));
            }
        }
    }
}
