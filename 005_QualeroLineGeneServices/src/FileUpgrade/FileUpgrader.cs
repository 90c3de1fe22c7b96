/*
 * Converts old run files into the current experiment format in two stages: a native library writes
 * the old file out as CSV, then an ICsvToFqd reader fills an Experiment, which is then classified,
 * named, analysed if it has results, and saved. The plate well count reported by the library picks
 * both the reader and the plate type. The outcome goes into UpgradingFile.State rather than being
 * thrown, and the temporary CSV is deleted whether or not conversion succeeds.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.FileUpgrade
{
    /// <summary>
    /// One file to convert; after an upgrade, State holds "failed", "successed" or an exception
    /// message.
    /// </summary>
    public class UpgradingFile
    {
        public string OldFileName { get; set; }
        public string NewFileName { get; set; }
        public string State { get; set; }


        public string DisplayFileName
        {
            get { return OldFileName; }
        }

        public string StateText { get { return State; } }
    }

    public static class FileUpgrader
    {
        /// <summary>
        /// Writes the old file out as CSV; _Upgrade treats any non-zero return as failure.
        /// </summary>
        [DllImport("FqUpgrade.dll", EntryPoint = "FqUpgrade")]
        public extern static int FqToCsv(string fqPath, string csvPath);

        [DllImport("FqUpgrade.dll", EntryPoint = "GetUpgradePlateWellCount")]
        public extern static int GetUpgradePlateWellCount();

        public static void Upgrade(UpgradingFile file)
        {
            _Upgrade(file, CreateObject_CsvToFqd());
        }

        /// <summary>
        /// The 48-tube reader is used when the library reports 48 wells; every other count uses the
        /// general reader.
        /// </summary>
        private static ICsvToFqd CreateObject_CsvToFqd() {
            ICsvToFqd csvToFqd = null;
            int me = FileUpgrader.GetUpgradePlateWellCount();
            if (48 == me)
            {

                csvToFqd = new CsvToFqd4800();
            }
            else
            {
                csvToFqd = new CsvToFqd();
            }
            return csvToFqd;
        }

        /// <summary>
        /// 升级 多个文件
        /// </summary>
        /// <param name="files"></param>
        /// <param name="stateChangedReport"></param>
        public static void Upgrade(IEnumerable<UpgradingFile> files, Action<UpgradingFile> stateChangedReport)
        {
            // A single reader instance is reused for every file in the batch.
            ICsvToFqd csvToFqd = CreateObject_CsvToFqd();
            foreach (var file in files)
            {
                try
                {
                    _Upgrade(file, csvToFqd);
                }
                finally
                {
                    // Because this runs in finally, the callback still sees a file whose _Upgrade
                    // threw, before the exception ends the batch.
                    stateChangedReport.Invoke(file);
                }
            }
        }
        /// <summary>
        /// A step in a holding stage with a step temperature below this marks the experiment as
        /// HRM.
        /// </summary>
        private static double HRM_MAX_STEP_TEMP = (double)0.5;
        private static void _Upgrade(UpgradingFile file, ICsvToFqd csvToFqd)
        {
            // The CSV is a temporary file beside the target path; any leftover one is deleted
            // first so the native call writes a fresh one.
            string csvFileName = file.NewFileName + ".csv";
            if (File.Exists(csvFileName)) File.Delete(csvFileName);

            try
            {
                UpgradeLogger.Default.Info("conver to csv: {0} => {1}", file.OldFileName, csvFileName);
                int ret = 0;
                ret = FileUpgrader.FqToCsv(file.OldFileName, csvFileName);

                if (ret != 0)
                {
                    file.State = "failed";
                    return;
                }

                UpgradeLogger.Default.Info("csv to fdq");
                ExperimentType expType = GetExperimentTypeByOldFileExt(file.OldFileName);
                Experiment exp = null;
                if (48 == FileUpgrader.GetUpgradePlateWellCount())
                {
                    exp = new Experiment(expType, 8, PlateType.Pt48);
                }
                else
                {
                    exp = new Experiment(expType, 8, PlateType.Pt96);
                }
                
                exp.ColumnSetting = ColumnHelper.ColumnSetting;
                csvToFqd.Execute(csvFileName, exp);

                bool hasHRM = false;
                foreach (var item in exp.Program.Stages)
                {
                    if (item.StageType == RunStageType.Holding)
                    {
                        foreach (var step in item.Steps)
                        {
                            if (step.StepTemp != null && step.StepTemp < HRM_MAX_STEP_TEMP)
                            {
                                hasHRM = true;
                                break;
                            }
                        }

                    }
                    // The inner break only leaves the step loop; this check stops the stage loop
                    // as well.
                    if (hasHRM) { break; }
                }


                if (hasHRM)
                {
                    exp.Properties.SetTypeHRM();
                }


                if (string.IsNullOrEmpty(exp.Properties.Name)) exp.Properties.Name = Path.GetFileNameWithoutExtension(file.OldFileName);
                // Names longer than 40 characters keep their last 40: a 45-character name loses
                // its first 5.
                if (exp.Properties.Name.Length > 40) exp.Properties.Name = exp.Properties.Name.Substring(exp.Properties.Name.Length - 40);

                if (exp.HasResult())
                {
                    UpgradeLogger.Default.Info("auto analyze");
                    ServiceHelper.GetAnalysisService().AutoAnalyze(exp);
                }

                ExperimentFileHelper.Save(file.NewFileName, exp);
                file.State = "successed";
            }
            catch (Exception ex)
            {
                UpgradeLogger.Default.Error(ex);
                // Failures, including an unsupported extension, become the file's state instead of
                // propagating.
                file.State = ex.Message;
            }
            finally
            {
                if (File.Exists(csvFileName))
                {
                    File.Delete(csvFileName);
                }
            }
        }

        private static ExperimentType GetExperimentTypeByOldFileExt(string oldFileName)
        {
            // The extension is lower-cased first, so .FQS maps to Genotype just like .fqs.
            string oldExt = Path.GetExtension(oldFileName).ToLower();
            if (oldExt == ".fqj")
            {
                return ExperimentType.Standard;
            }
            else if (oldExt == ".fqx")
            {
                return ExperimentType.Relative;
            }
            else if (oldExt == ".fqs")
            {
                return ExperimentType.Genotype;
            }
            else
            {
                throw new NotSupportedException(nameof(GetExperimentTypeByOldFileExt) + "(" + oldExt + ")");
            }
        }
    }

}
