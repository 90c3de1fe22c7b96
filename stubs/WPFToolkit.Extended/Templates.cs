// Stand-in for the outside Extended WPF Toolkit 1.x: loads the control templates of this assembly.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Windows.Controls
{
    internal static class Templates
    {
        private static ResourceDictionary _dictionary;

        internal static ControlTemplate Get(string key)
        {
            if (_dictionary == null)
                _dictionary = (ResourceDictionary)Application.LoadComponent(
                    new Uri("/WPFToolkit.Extended;component/Themes/Templates.xaml", UriKind.Relative));
            return (ControlTemplate)_dictionary[key];
        }
    }
}
