using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// Which theme the program was started with; some themes hide parts of the user interface.
    /// </summary>
    public static class ThemeHelper
    {
        public static bool IsTelmerex()
        {
            return IsTheme("telmerex");
        }

        public static bool IsCalvetix()
        {
            return IsTheme("calvetix");
        }

        private static bool IsTheme(string name)
        {
            return AppHelper.CurrentTheme != null && AppHelper.CurrentTheme.GetThemeName().Equals(name);
        }
    }
}
