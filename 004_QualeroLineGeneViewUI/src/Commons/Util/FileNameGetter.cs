using System;

namespace Qualero.LineGene.View.Commons.Util
{
    /// <summary>
    /// Asks the user for files to open or a file to save; null when the user cancels.
    /// </summary>
    public static class FileNameGetter
    {
        /// <summary>
        /// An experiment, template, archived experiment or gene study file to open.
        /// </summary>
        public static string GetOpenExperimentFileName()
        {
            return FileDlgHelper.Open(I18nHelper.GetMessage("PcrFileFilter.All")).GetFilename();
        }

        public static string[] GetOpenFileNames(string filter, Action<FileDlgOptions> configure)
        {
            return FileDlgHelper.Open(filter, configure).GetFilenames();
        }

        public static string GetSaveFileName(string filter, Action<FileDlgOptions> configure)
        {
            return FileDlgHelper.Save(filter, configure).GetFilename();
        }
    }
}
