/*
 * Starts the WPF application. It sets up logging, then picks one of two pre-start routines
 * depending on the file given on the command line, reads the theme name, runs the startup service
 * and finally creates and runs App. A failure in the pre-start step or the theme step ends Main
 * with only a log entry. An ApplicationException from the startup service is also shown in a
 * message box. The theme provider is stored in AppHelper.CurrentTheme only after startup has
 * succeeded.
 */
using System;
using System.Reflection;

using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Common;
using System.Windows;
using System.Runtime.ExceptionServices;
using System.IO;

namespace Qualero.LineGene.View.UI {
    internal static class Program {
        static App _app = null;

        [STAThread]
        private static void Main(string[] args) {

            // The logger is assigned first because every later step, including the error paths,
            // logs through AppHelper.Logger.
            AppHelper.Logger = LogManager.GetCurrentClassLogger();
            AppHelper.Logger.Info("Start...");
            try {
                //MainWindowを呼び出す前に
                if (!IsStartupFromMetroUI()) {
                    AppHelper.Logger.Debug("ProcessBeforeStartup...");
                    if (!FileAssociationHelper.ProcessBeforeStartup()) {
                        return;
                    }
                }
                else {
                    AppHelper.Logger.Debug("ProcessBeforeStartupForPad...");
                    if (!FileAssociationHelper.ProcessBeforeStartupForPad()) {

                        return;
                    }
                }
            }
            catch (Exception e) {
                AppHelper.Logger.Error(e.ToString());
                return;
            }


            string themeNmae = null;
            try {
                AppHelper.Logger.Debug("get theme name...");
                // If the provider does not implement IThemeNamable, the cast throws. The exception
                // is caught below and logged at Debug level only, and then Main returns.
                themeNmae = ((IThemeNamable)ThemeManager.Provider).GetThemeName();
            }
            catch (Exception e) {
                AppHelper.Logger.Debug(e.ToString());
                return;
            }
            
            
            //起動処理開始
            try {

                AppHelper.Logger.Debug("AppStartupService.Startup...");
                var appService = new AppStartupService();
                appService.Startup(themeNmae);
            }
            catch (ApplicationException e) {
                AppHelper.Logger.Error(e.ToString());
                // The message box title is the file name of the executing assembly, without its
                // directory.
                var assemblyName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
                MessageBox.Show(e.Message, assemblyName, MessageBoxButton.OK,MessageBoxImage.Error);
                return;
            }

            AppHelper.CurrentTheme = (IThemeNamable)ThemeManager.Provider;
            AppHelper.Logger.Debug("App.Run...");
            _app = new App();
            _app.Run();
        }


        /// <summary>
        /// Returns true only when the command line yields a path whose lowercased text ends with
        /// "fqx", with no dot required. For example, "a.FQX" gives true and a null path gives
        /// false.
        /// </summary>
        private static bool IsStartupFromMetroUI() {
            AppHelper.IsStartupFromMetroUI = false;
            var filePathFromLine = FileAssociationHelper.GetFilePathFromCommandLine();
            if (filePathFromLine == null) {
                return AppHelper.IsStartupFromMetroUI;
            }
            if (filePathFromLine.ToLower().EndsWith("fqx")) {
                AppHelper.IsStartupFromMetroUI = true;
            }
            return AppHelper.IsStartupFromMetroUI;
        }
    }
}
