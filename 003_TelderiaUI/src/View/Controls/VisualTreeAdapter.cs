/*
 * Lets LinqToVisualTree walk a DependencyObject's visual tree by wrapping it. Children and Parent
 * are both read live through VisualTreeHelper, so each query reflects the tree as it stands at
 * that moment.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using LinqToVisualTree;

namespace Telderia.UI.View.Controls
{
    public class VisualTreeAdapter : ILinqTree<DependencyObject>
    {
        private DependencyObject _item;

        public VisualTreeAdapter(DependencyObject item)
        {
            _item = item;
        }

        /// <summary>
        /// Children are yielded lazily, and the count is read once when enumeration begins.
        /// </summary>
        public IEnumerable<DependencyObject> Children()
        {
            int count = VisualTreeHelper.GetChildrenCount(_item);
            for (int i = 0; i < count; i++)
            {
                yield return VisualTreeHelper.GetChild(_item, i);
            }
        }

        public DependencyObject Parent
        {
            get { return VisualTreeHelper.GetParent(_item); }
        }
    }
}
