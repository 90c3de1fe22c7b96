/*
 * Writes a finished, analysed experiment as a new archive file under the configured archive
 * directory and returns that file's path. Archive checks the run state and the configuration, then
 * passes the object returned by DeepClone to _Archive. _Archive builds the path with
 * GetArchivedPath, refuses to overwrite an existing archive, stamps IsArchived and ArchivedTime,
 * and saves through ExperimentFileHelper.GetFile.
 */
using System;
using Qualero.LineGene.Models;
using IOPath = System.IO.Path;

namespace Qualero.LineGene.Services
{
    public static class ExperimentArchiveService
    {
        public static string Archive(Experiment exper)
        {
            // Only experiments in the AnalysisCompleted state that have results may be archived.
            if (exper.RunState != RunStatus.AnalysisCompleted || !exper.HasResult()) throw new Exception("invalid experiment.");
            if (string.IsNullOrEmpty(AppHelper.UserConfig.ExperimentArchivedDirectory)) throw new Exception("Experiment archived directory is empty.");

            // The archive properties are set on the DeepClone result, not on the experiment the
            // caller passed in.
            return _Archive((Experiment)exper.DeepClone(), AppHelper.UserConfig.ExperimentArchivedDirectory);
        }

        private static string _Archive(Experiment exper, string archivedDirectory)
        {
            var archivedPath = GetArchivedPath(exper, archivedDirectory);
            var flxFile = ExperimentFileHelper.GetFile(archivedPath);
            // An archive is written only once: a second call for the same end time, serial number
            // and name stops here instead of overwriting.
            if (flxFile.Exists())
                throw new ApplicationException(
                    I18nHelper.GetMessage("FailedToArchivedBecauseOfExperimentHasArchivedA", archivedPath));

            exper.Properties.Properties.Set("IsArchived", bool.TrueString);
            exper.Properties.Properties.Set("ArchivedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            flxFile.Save(exper);

            return flxFile.FilePath;
        }

        private static string GetArchivedPath(Experiment exper, string archivedDirectory)
        {
            // The path nests by year, then by year and month, then a file named from the end time
            // to the second and the serial number, e.g. dir/yyyy/yyyyMM/yyyyMMddHHmmss-serial-name
            // plus the localized archive extension.
            var path = IOPath.Combine(archivedDirectory, exper.RunInfo.EndTime.ToString("yyyy"));
            path = IOPath.Combine(path, exper.RunInfo.EndTime.ToString("yyyyMM"));
            path = IOPath.Combine(path,
                string.Format("{0:yyyyMMddHHmmss}-{1}",
                              exper.RunInfo.EndTime, exper.RunInfo.SerialNo));
            if (!String.IsNullOrEmpty(exper.Properties.Name))
                path += "-" + FileHelper.AsFileName(exper.Properties.Name);
            path += I18nHelper.GetMessage("PcrFileExt.Archived");
            return path;
        }
    }
}
