/*
 * Loads and saves experiment files through a private GenericModelFile subclass that stamps a
 * FileVersion property on save and passes it to the file upgrader on load. Load adds app-level
 * steps on top of that: it records the path, may swap in the current column settings, and turns a
 * run left in the Running state into a completed one. Save first overwrites the IsArchived value
 * that ExperimentArchiveService sets to true. GetSaveFileName proposes a file name from the
 * experiment name.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class ExperimentFileHelper
    {
        public static IModelFile<Experiment> GetFile(string filePath)
        {
            return new ExperimentModelFile(filePath, ModelFileHelper.GetModelFlag(typeof(Experiment)));
        }

        public static Experiment Load(string filePath)
        {
            var file = GetFile(filePath);
            if (file.Exists())
            {
                var exper = file.Load();
                exper.FileName = filePath;
                // The current column settings replace the stored ones when the user config value
                // is exactly "true" or when the file has none.
                if (AppHelper.UserConfig.GetValue("use_lastest_column_settings") == "true"
                    || exper.ColumnSetting == null)
                {
                    exper.ColumnSetting = ColumnHelper.ColumnSetting;
                }
                // A file saved while still running is treated as finished, and if it has results
                // it is analysed again automatically.
                if (exper.RunState == RunStatus.Running)
                {
                    exper.RunState = RunStatus.AnalysisCompleted;
                    if (exper.HasResult())
                        ServiceHelper.GetAnalysisService().AutoAnalyze(exper);
                }
                return exper;
            }
            else
                throw new FileNotFoundException("Cannot found experiment file[" + filePath + "]");
        }

        public static void Save(string filePath, Experiment exper)
        {
            // IsArchived is set to null here, so it no longer holds the true value that
            // ExperimentArchiveService writes.
            exper.Properties.Properties.Set("IsArchived", null);
            GetFile(filePath).Save(exper);
            exper.FileName = filePath;
        }

        public static string GetSaveFileName(Experiment exper)
        {
            string finalFileName = FileHelper.AsFileName(exper.Properties.Name);
            // An empty sanitized name gets a generated one. Otherwise, "Plate" with results and a
            // start time after the fixed cutoff becomes "Plate_" followed by the start time in
            // ExperimentNameTimeFormat, while "Plate 123456" already holds six digits in a row and
            // is kept as is.
            if (string.IsNullOrEmpty(finalFileName))
                finalFileName = ExperimentEditHelpers.ExperimentEditor.CreateExperimentName();
            else if (!Regex.IsMatch(finalFileName, "\\d{6}") 
                && exper.HasResult() 
                && exper.RunInfo.StartTime > new DateTime(2010, 1, 1))
            {
                finalFileName += "_" + string.Format(ExperimentEditHelpers.ExperimentEditor.ExperimentNameTimeFormat,
                                                    exper.RunInfo.StartTime);
            }
            return finalFileName;
        }

        private class ExperimentModelFile : GenericModelFile<Experiment>
        {
            public override Experiment Load()
            {
                var exper = base.Load();
                int fileVersion = 0;
                // A file without FileVersion is parsed as a fixed older version, and a value that
                // is not an integer leaves fileVersion at 0. The upgrader gets whichever number
                // results.
                int.TryParse(exper.Properties.Properties.Get("FileVersion") ?? "20110101", out fileVersion);

                // Any state other than Running or AnalysisCompleted becomes AnalysisCompleted when
                // results exist. Running is left for ExperimentFileHelper.Load to handle.
                if (exper.RunState != RunStatus.AnalysisCompleted && exper.RunState != RunStatus.Running
                    && exper.HasResult())
                    exper.RunState = RunStatus.AnalysisCompleted;

                ExperFileUpgraders.ExperFileUpgrader.Upgrade(exper, fileVersion);

                return exper;
            }

            public override void Save(Experiment data)
            {
                // The version is stamped on every save before the base class writes, so the next
                // Load passes this value to the upgrader.
                data.Properties.Properties.Set("FileVersion", "20120829");
                base.Save(data);
            }

            public ExperimentModelFile(string filePath, string modelFlag)
                : base(filePath, modelFlag)
            {

            }
        }
    }
}
