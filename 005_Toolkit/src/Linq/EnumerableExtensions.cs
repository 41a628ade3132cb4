/*
 * Runs an action on each element in order, eagerly; an exception stops the loop.
 */
using System;
using System.Collections.Generic;

namespace Toolkit.Linq
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
