/*
 * Holds the program's single theme provider, created once on first use of the class and returned
 * by every read of Provider.
 */
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// The theme of the program.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly AbstractThemeProvider provider = new ViewThemeProvider();

        public static AbstractThemeProvider Provider
        {
            get { return provider; }
        }
    }
}
