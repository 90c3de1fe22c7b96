using System.Windows.Media;

namespace Qualero.LineGene.View.UI.Host
{
    /// <summary>
    /// The basic brushes of the program. Views use them as values and, through the theme, as
    /// keys of the brushes the theme gives them.
    /// </summary>
    public static class AppResLoader
    {
        public static readonly Brush ForegroundBrush = Freeze(new SolidColorBrush(Colors.Black));

        public static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Colors.White));

        public static readonly Brush BorderBrush = Freeze(new SolidColorBrush(Colors.Gray));

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
