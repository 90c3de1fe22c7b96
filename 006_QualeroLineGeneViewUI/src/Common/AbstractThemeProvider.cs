using System;
using System.IO;
using System.Windows;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Themes;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// A theme: the resources of the application, its start window and its name.
    /// </summary>
    public abstract class AbstractThemeProvider : IThemeNamable
    {
        public abstract void ApplyApplicationThemes();

        public abstract Window CreateStartupWindow();

        public abstract string GetThemeName();

        /// <summary>
        /// Merges the program's own theme (every resource the views look up by key) into the
        /// resources, then each theme file named, in order, over it. "{lang}" in a name stands for
        /// the language of the user interface. A theme file whose assembly is not installed is
        /// left out.
        /// </summary>
        protected void ApplyThemes(ResourceDictionary resources, string packUriTemplate, params string[] filenames)
        {
            resources.MergedDictionaries.Add(new ApplicationTheme());
            string lang = I18nHelper.GetCurrentLangName();
            foreach (var filename in filenames)
            {
                var uri = new Uri(string.Format(packUriTemplate, filename.Replace("{lang}", lang)), UriKind.Relative);
                try
                {
                    resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(uri));
                }
                catch (IOException e)
                {
                    AppCommon.Logger.Debug("Theme file {0} not loaded: {1}", uri, e.Message);
                }
            }
        }
    }
}
