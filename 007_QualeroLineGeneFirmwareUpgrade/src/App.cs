/*
 * Sets the message-box implementation at startup, then picks a localization resource dictionary
 * from a single command-line argument or the current culture. It makes that dictionary the
 * application's only merged dictionary, so windows can read their strings from index 0.
 */
using System;
using System.Linq;
using System.Windows;
using System.Globalization;
using Qualero.LineGene.Common.Control;
using Qualero.LineGene.MsgBoxHelper;

namespace Qualero.LineGene.FirmwareUpgrade
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MsgBox.Current = new WpfMsgBox();

            LoadLanguage();
        }

        private void LoadLanguage()
        {
            string cmdLineArg = GetCommandLineArg();

            var lang = CultureInfo.CurrentCulture.Name;

            if (!string.IsNullOrEmpty(cmdLineArg))
            {
                lang = cmdLineArg;
            }

            // Any value containing zh, en, ja or ru becomes that file name, so zh-TW becomes
            // zh-CN; other culture names such as de-DE are used unchanged.
            if (lang.Trim().ToLower().Contains("zh"))
                lang = "zh-CN";
            else if (lang.Trim().ToLower().Contains("en"))
                lang = "en";
            else if (lang.Trim().ToLower().Contains("ja"))
                lang = "ja";
            else if (lang.Trim().ToLower().Contains("ru"))
                lang = "ru";

            if (!string.IsNullOrEmpty(lang))
            {
                ResourceDictionary resources = null;
                try
                {
                    resources = Application.LoadComponent(new Uri(@"Localizations\" + lang + ".xaml", UriKind.Relative)) as ResourceDictionary;
                }
                catch
                {
                }

                // If loading failed, the existing dictionaries stay in place; otherwise clearing
                // first keeps the new dictionary at index 0.
                if (resources != null)
                {
                    if (Resources.MergedDictionaries.Count > 0)
                    {
                        Resources.MergedDictionaries.Clear();
                    }
                    Resources.MergedDictionaries.Add(resources);
                }
            }
        }

        public static string GetCommandLineArg()
        {
            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program path, so only a run with exactly one user argument yields a
            // language.
            if (args.Length != 2) return null;
            return args[1];
        }
    }
}
