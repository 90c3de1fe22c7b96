using System.Windows;
using System.Windows.Media;

namespace Qualero.LineGene.View.Commons.Util
{
    /// <summary>
    /// Searches of the visual tree.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// The first element of type T below parent, depth first; null when there is none.
        /// </summary>
        public static T GetVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? GetVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The first element of type T named name below parent; null when there is none.
        /// </summary>
        public static T FindVisualChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var element = child as T;
                if (element != null && element.Name == name)
                    return element;
                var found = FindVisualChildByName<T>(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The element named name below parent; null when there is none.
        /// </summary>
        public static FrameworkElement FindVisualElement(DependencyObject parent, string name)
        {
            return FindVisualChildByName<FrameworkElement>(parent, name);
        }
    }
}
