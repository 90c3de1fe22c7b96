namespace Qualero.LineGene.View.Commons.Util
{
    public static class ColorHelper
    {
        /// <summary>
        /// The WPF colour of a System.Drawing colour, alpha included.
        /// </summary>
        public static System.Windows.Media.Color DrawingColor2MediaColor(this System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
