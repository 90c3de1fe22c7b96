using System.Windows;

namespace Qualero.LineGene
{
    /// <summary>
    /// Settings that a view declares about itself for the designer; the program does not read
    /// them.
    /// </summary>
    public static class DesignProperty
    {
        public static readonly DependencyProperty HasDisableButtonProperty =
            DependencyProperty.RegisterAttached("HasDisableButton", typeof(bool), typeof(DesignProperty), new PropertyMetadata(false));

        public static bool GetHasDisableButton(DependencyObject element)
        {
            return (bool)element.GetValue(HasDisableButtonProperty);
        }

        public static void SetHasDisableButton(DependencyObject element, bool value)
        {
            element.SetValue(HasDisableButtonProperty, value);
        }
    }
}
