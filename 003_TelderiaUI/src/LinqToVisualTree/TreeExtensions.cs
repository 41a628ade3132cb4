using System.Collections.Generic;
using System.Windows;
using Telderia.UI.View.Controls;

namespace LinqToVisualTree
{
    /// <summary>
    /// LINQ queries over the visual tree.
    /// </summary>
    public static class TreeExtensions
    {
        /// <summary>
        /// Descendants of the item that are a T, depth first, each before its own descendants.
        /// </summary>
        public static IEnumerable<DependencyObject> Descendants<T>(this DependencyObject item)
        {
            foreach (var child in new VisualTreeAdapter(item).Children())
            {
                if (child is T) yield return child;
                foreach (var descendant in child.Descendants<T>()) yield return descendant;
            }
        }
    }
}
