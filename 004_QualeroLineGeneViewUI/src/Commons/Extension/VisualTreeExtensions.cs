/*
 * Enumerates the visual tree lazily: nothing is read until the sequence is iterated, and the
 * children are those present at that moment.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Qualero.LineGene.View.Commons.Extension
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// Every element below the element in the visual tree, depth first.
        /// </summary>
        public static IEnumerable<DependencyObject> GetDescendants(this DependencyObject element)
        {
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                yield return child;
                // Pre-order: a child comes before its own descendants, and each level of depth
                // adds one nested iterator.
                foreach (var descendant in child.GetDescendants())
                    yield return descendant;
            }
        }
    }
}
