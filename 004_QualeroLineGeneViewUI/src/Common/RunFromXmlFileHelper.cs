using System;
using System.IO;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The single-file mode of the program, "<c>program /run setup.xml result.fqd</c>": another
    /// program has an experiment run and its result written to the .fqd file. A run that cannot
    /// start leaves "&lt;fqd&gt;.error" beside it, a run stopped by the user "&lt;fqd&gt;.break".
    /// </summary>
    public static class RunFromXmlFileHelper
    {
        public static bool IsSingleFile
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                return args.Length > 1 && args[1].Equals("/run");
            }
        }

        /// <summary>
        /// Shows the run page of the document.
        /// </summary>
        public static void ShowRunPage(PcrDocument document)
        {
            var page = document.MainPage as ISubMainWindowPage;
            if (page != null)
                page.NavigateToRun();
        }

        /// <summary>
        /// Starts the run of the document; a failed connection marks the run as failed.
        /// </summary>
        public static void StartRun(PcrDocument document)
        {
            string filePath = document.FilePath;
            new PcrRunHelper(document).StartRun(() => LogError(filePath));
        }

        /// <summary>
        /// Marks the run of the file as stopped by the user.
        /// </summary>
        public static void LogBreak(string filePath)
        {
            AppCommon.Logger.Info("Run of [{0}] stopped by the user.", filePath);
            File.Create(filePath + ".break").Dispose();
        }

        private static void LogError(string filePath)
        {
            AppCommon.Logger.Error("Run of [{0}] could not start.", filePath);
            File.Create(filePath + ".error").Dispose();
        }
    }
}
