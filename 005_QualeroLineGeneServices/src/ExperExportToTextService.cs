/*
 * Turns an Experiment's raw data and analysis results into tab-separated text sections and writes
 * them either into one file or into one file per section in a directory. Export runs the section
 * builders chosen by the selected items, in a fixed order, and passes each built string to Save
 * along with the item that names its file. Save checks every time whether the export path is an
 * existing directory; if not, it appends each section to the single file, with blank lines between
 * sections. The sample-name flag is set once at the start of each Export and then read by every
 * builder and by ExportSampleName, so builders only give the right columns when run through
 * Export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Qualero.LineGene.Models;


namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 数据分析导出服务
    /// </summary>
    public class ExperExportToTextService
    {
        /// <summary>
        /// Target of the current export, set by Export and read by Save. It is treated as a
        /// directory when one exists at that path, and as a single output file otherwise.
        /// </summary>
        private string _exportPath;
        /// <summary>
        /// Number of Save calls on this instance. In single-file mode a value above one means a
        /// section was already appended, so a separator goes in first. It is only ever incremented.
        /// </summary>
        private int _saveCount = 0;

        /// <summary>
        /// Fixed at construction. GetIntensity reads it to choose between RawIntensities
        /// (unsmoothed) and Intensities (smoothed).
        /// </summary>
        private readonly bool _exportNoSmoothData = false;//是否导出未平滑数据
        /// <summary>
        /// Recomputed at the start of each Export. When true, every table header gets a SampleName
        /// column and ExportSampleName fills the matching cell, so headers and rows stay aligned.
        /// </summary>
        private bool _isSampleNameExported = false;//是否导出样品名称

        /// <param name="exportNoSmoothData">是否导出未平滑数据</param>
        public ExperExportToTextService(bool exportNoSmoothData)
        {
            _exportNoSmoothData = exportNoSmoothData;
        }

        /// <summary>
        /// Writes one built section. In directory mode it creates or overwrites a separate file,
        /// asking first if the file exists. In file mode it appends to the single export file.
        /// </summary>
        private void Save(ExperExportSelectItem item, string contents)
        {
            // Incremented before any path check, so a section skipped after a declined overwrite
            // still counts.
            _saveCount++;
            if (Directory.Exists(_exportPath))
            {//export to dir

                string filename = item.FileName + ".txt";
                // Avoids a doubled extension. "run1" becomes "run1.txt", while "run1.TXT" is kept
                // as is because the check lower-cases the name first.
                if (item.FileName.ToLower().EndsWith(".txt")) 
                    filename = item.FileName;

                filename = Path.Combine(_exportPath, filename);

                if (File.Exists(filename))
                {//file exists
                    // Any answer other than Yes skips only this section. Export then goes on with
                    // the remaining sections.
                    if (!(MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("File.ConfirmOverwriteFileA", filename)) == MsgBoxResult.Yes))
                        return;
                }

                // WriteAllText replaces the whole file, so an existing file keeps none of its old
                // content.
                File.WriteAllText(filename, contents);
            }
            else
            {//export to file
                // With three sections in one file, the second and third are each preceded by two
                // newlines. Each section's title line is the first thing its builder writes.
                if (_saveCount > 1)
                    File.AppendAllText(_exportPath, Environment.NewLine + Environment.NewLine);
                // AppendAllText creates the file on the first append, since Export has already
                // deleted any earlier copy.
                File.AppendAllText(_exportPath, contents);
            }
        }

        /// <summary>
        /// 导出结果
        /// </summary>
        /// <param name="exper">实验</param>
        /// <param name="exportItems">要导出的项目</param>
        /// <param name="exportPath">导出文件或目录，如果是文件则所有的结果均输出到一个文件，如果是目录则每个结果将输出到单独的文件</param>
        public void Export(Experiment exper, IEnumerable<ExperExportSelectItem> exportItems, string exportPath)
        {
            // Sections are written in the fixed order below, whatever order exportItems has. For
            // each kind, only the first matching item is passed to Save, and that item decides the
            // file name in directory mode.
            _exportPath = exportPath;
            // Removes an old output file so that appends in Save start from an empty file. A
            // directory path is untouched because File.Exists is false for directories.
            if (File.Exists(_exportPath)) FileHelper.Delete(_exportPath);

            // Must be set before any builder runs, because every header and every ExportSampleName
            // call depends on it.
            _isSampleNameExported = exper.ColumnSetting.SampleColumnNames().Contains(KnownColumns.SampleName);

            //QUAN_RAW_DATA
            if (exportItems.Any(x => x.Item == ExperExportItems.QuanRawData))
                Save(exportItems.First(x => x.Item == ExperExportItems.QuanRawData),
                    CreateQuanRawData(exper));
            //QUAN_AMP_DATA
            if (exportItems.Any(x => x.Item == ExperExportItems.QuanAmpData))
                Save(exportItems.First(x => x.Item == ExperExportItems.QuanAmpData),
                    CreateAmplifyData(exper));
            //MELT_RAW_DATA
            if (exportItems.Any(x => x.Item == ExperExportItems.MeltRawData))
                Save(exportItems.First(x => x.Item == ExperExportItems.MeltRawData),
                    CreateMeltRawData(exper));

            //QUAN_RESULT
            if (exportItems.Any(x => x.Item == ExperExportItems.QuanResult))
                Save(exportItems.First(x => x.Item == ExperExportItems.QuanResult),
                    CreateQuanResult(exper));
            //RELATIVE_RESULT
            if (exportItems.Any(x => x.Item == ExperExportItems.RelativeResult))
                Save(exportItems.First(x => x.Item == ExperExportItems.RelativeResult),
                    CreateRelativeResult(exper));
            //SNP_RESULT
            if (exportItems.Any(x => x.Item == ExperExportItems.SnpResult))
                Save(exportItems.First(x => x.Item == ExperExportItems.SnpResult),
                    CreateSnpResult(exper));
            //MELT_RESULT
            if (exportItems.Any(x => x.Item == ExperExportItems.MeltResult))
                Save(exportItems.First(x => x.Item == ExperExportItems.MeltResult),
                    CreateMeltResult(exper));


            //HRM Raw
            if (exportItems.Any(x => x.Item == ExperExportItems.HRMRaw))
                Save(exportItems.First(x => x.Item == ExperExportItems.HRMRaw),
                    CreateHRMRawResult(exper));

            //HRM Aligned
            if (exportItems.Any(x => x.Item == ExperExportItems.HRMAligned))
                Save(exportItems.First(x => x.Item == ExperExportItems.HRMAligned),
                    CreateHRMAlignedResult(exper));

            //HRM Difference
            if (exportItems.Any(x => x.Item == ExperExportItems.HRMDifference))
                Save(exportItems.First(x => x.Item == ExperExportItems.HRMDifference),
                    CreateHRMDifferenceResult(exper));
        }


        /// <summary>
        /// Builds one table per dye used on the plate. Each table has a row for each well that has
        /// an assay task with that dye, and one column per non-Curve raw reading. Values come from
        /// GetIntensity, so they are smoothed or unsmoothed depending on the constructor flag.
        /// </summary>
        private string CreateQuanRawData(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.QuanRawData));

            var dyes = exper.GetPlateUsedDyes();

            // Keeps raw readings whose stage is not a Curve stage. Each reading holds intensities
            // for every channel and well, and becomes one numbered column. For example, 40
            // amplification readings plus a melt stage give columns 1 to 40.
            var flrDatas = exper.RawData.Where(x => exper.RunInfo.Program.Stages[x.StageIndex].StageType != RunStageType.Curve).ToArray();
            var cycleCount = flrDatas.Count();

            foreach (var dye in dyes)
            {
                sb.AppendLine();
                sb.Append(SR("Well")).Append(SEP);
                sb.Append(SR("Task")).Append(SEP);
                sb.Append(SR("SampleID")).Append(SEP);
                if (_isSampleNameExported)
                    sb.Append(SR("SampleName")).Append(SEP);
                sb.Append(SR("StdConcentration")).Append(SEP);
                sb.Append(SR("Target")).Append(SEP);
                sb.Append(SR("Dye"));
                for (int i = 0; i < cycleCount; i++)
                    sb.Append(SEP).Append(i + 1);
                sb.AppendLine();

                foreach (var well in exper.Plate.Wells)
                {
                    // Only the first assay task using this dye counts. Wells with no such task get
                    // no row.
                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    sb.Append(well.Name).Append(SEP);
                    sb.Append(SR(aTask.TaskType)).Append(SEP);
                    sb.Append(well.SampleId).Append(SEP);
                    // Adds the sample name cell and its separator only when the header has the
                    // SampleName column.
                    ExportSampleName(exper, well.SampleId, sb);
                    // The known concentration is filled only for tasks that need one. Otherwise
                    // the cell is left empty so the later columns still line up.
                    sb.Append(aTask.IsNeedKnownConcentration ? ConcentrationHelper.Format(aTask.KnownConcentration) : string.Empty).Append(SEP);
                    sb.Append(aTask.Detector.Name).Append(SEP);
                    sb.Append(dye.Name);
                    for (int i = 0; i < cycleCount; i++)
                    {
                        // Raw readings are indexed by the task's ChannelIndex and the well's
                        // WellIndex.
                        sb.Append(SEP).Append(GetIntensity(flrDatas[i], aTask.ChannelIndex, well.WellIndex));
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// For each dye, writes up to three tables over the readings of the melt stage chosen in
        /// the melt analysis settings: temperature, fluorescence and, when melt results exist for
        /// that dye's channel, derivative.
        /// </summary>
        private string CreateMeltRawData(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.MeltRawData));

            var meltStageIndex = exper.Analysis.Setting.MeltSetting.UsedStageIndex;

            var dyes = exper.GetPlateUsedDyes();

            // Each reading of the melt stage becomes one numbered column. cycleCount is the number
            // of such readings.
            var dataItems = exper.RawData.Where(x => x.StageIndex == meltStageIndex).ToArray();
            var cycleCount = dataItems.Count();

            // Maps a raw reading index to a derivative index, using the derivative length of the
            // first well result found in any melt assay result. For example, 61 readings and 601
            // derivative points give (601-1)/(61-1) = 10, so reading i uses derivative 10*i. It
            // stays 0 when there is no well result.
            int derivativeStep = 0;
            var wcResult = exper.Analysis.Result.MeltResult.AssayResults.SelectMany(x => x.WcResults).FirstOrDefault();
            if (wcResult != null)
                derivativeStep = (wcResult.Derivatives.Length - 1) / (cycleCount - 1);

            foreach (var dye in dyes)
            {
                //Temperature
                sb.AppendLine();
                sb.AppendLine(SR("TemperatureData"));
                // Temperature is a property of the reading, so every well row in this table shows
                // the same values.
                OutMeltRawDataItem(sb, exper, dye, cycleCount, (well, cycleIndex, aTask) =>
                    {
                        return dataItems[cycleIndex].Temp;
                    });

                //fluorescence
                sb.AppendLine();
                sb.AppendLine(SR("MeltRawData"));
                OutMeltRawDataItem(sb, exper, dye, cycleCount, (well, cycleIndex, aTask) =>
                    {
                        // Here the channel index is dye.Channel - 1. The quantification tables use
                        // the task's ChannelIndex instead.
                        return GetIntensity(dataItems[cycleIndex], dye.Channel - 1, well.WellIndex);
                    });

                //DerivativeData
                var meltAssayResults = exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == dye.Channel - 1).ToArray();
                // Only channels that have melt assay results get a derivative table.
                if (meltAssayResults.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(SR("DerivativeData"));
                    OutMeltRawDataItem(sb, exper, dye, cycleCount, (well, cycleIndex, aTask) =>
                        {
                            // The melt result is matched by detector name. Wells without one get
                            // empty cells, which keeps the row length.
                            var meltResult = meltAssayResults.FirstOrDefault(x => x.DetectorName == aTask.Detector.Name);
                            if (meltResult == null) return string.Empty;

                            // Matched on both channel and well. An empty string fills every cycle
                            // cell when no result exists.
                            var meltWcResult = meltResult.WcResults.FirstOrDefault(x => x.ChannelIndex == dye.Channel - 1 && x.WellIndex == well.WellIndex);
                            if (meltWcResult == null) return string.Empty;

                            // Rounded to 4 decimals. The index is scaled by derivativeStep so the
                            // derivative lines up with reading cycleIndex.
                            return Math.Round(meltWcResult.Derivatives[derivativeStep * cycleIndex], 4);
                        });
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes one header-plus-rows table for the melt raw data. It has the same identity
        /// columns as the quantification tables but no StdConcentration column. getValue is called
        /// once per well and reading index, and its result is appended as-is.
        /// </summary>
        private void OutMeltRawDataItem(StringBuilder sb, Experiment exper, Dye dye, int cycleCount, Func<Well, int, AssayTask, object> getValue)
        {
            sb.Append(SR("Well")).Append(SEP);
            sb.Append(SR("Task")).Append(SEP);
            sb.Append(SR("SampleID")).Append(SEP);
            if (_isSampleNameExported)
                sb.Append(SR("SampleName")).Append(SEP);
            sb.Append(SR("Target")).Append(SEP);
            sb.Append(SR("Dye"));
            for (int i = 0; i < cycleCount; i++)
                sb.Append(SEP).Append(i + 1);
            sb.AppendLine();

            foreach (var well in exper.Plate.Wells)
            {
                var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                if (aTask == null) continue;

                sb.Append(well.Name).Append(SEP);
                sb.Append(SR(aTask.TaskType)).Append(SEP);
                sb.Append(well.SampleId).Append(SEP);
                ExportSampleName(exper, well.SampleId, sb);
                sb.Append(aTask.Detector.Name).Append(SEP);
                sb.Append(dye.Name);
                for (int i = 0; i < cycleCount; i++)
                {
                    sb.Append(SEP).Append(getValue(well, i, aTask));
                }
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Builds one table per dye with each well's Ct and concentration, along with the replicate
        /// mean and SD from the sample-level result.
        /// </summary>
        private string CreateQuanResult(Experiment exper)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.QuanResult));

            var dyes = exper.GetPlateUsedDyes();
            foreach (var dye in dyes)
            {
                sb.AppendLine();
                sb.Append(SR("Well")).Append(SEP);
                sb.Append(SR("Task")).Append(SEP);
                sb.Append(SR("SampleID")).Append(SEP);
                if (_isSampleNameExported)
                    sb.Append(SR("SampleName")).Append(SEP);
                sb.Append(SR("Target")).Append(SEP);
                sb.Append(SR("Dye")).Append(SEP);
                sb.Append(SR("Ct")).Append(SEP);
                sb.Append(SR("CtMean")).Append(SEP);
                sb.Append(SR("CtSD")).Append(SEP);
                sb.Append(SR("Concentration")).Append(SEP);
                sb.Append(SR("ConcentrationMean")).Append(SEP);
                sb.Append(SR("ConcentrationSD"));
                sb.AppendLine();

                foreach (var well in exper.Plate.Wells)
                {
                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    sb.Append(well.Name).Append(SEP);
                    sb.Append(SR(aTask.TaskType)).Append(SEP);
                    sb.Append(well.SampleId).Append(SEP);
                    ExportSampleName(exper, well.SampleId, sb);
                    sb.Append(aTask.Detector.Name).Append(SEP);
                    sb.Append(dye.Name).Append(SEP);
                    // Well-level result matched on well and the task's channel. It is null when
                    // the analysis produced none, which leaves the Ct cell empty.
                    var wcResult = exper.Analysis.Result.WcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex
                        && x.ChannelIndex == aTask.ChannelIndex);
                    // Sample-level result, looked up by the well's sample id and assay task. It
                    // supplies the mean and SD columns.
                    var scResult = exper.Analysis.Result.ScResults.Find(well.SampleId, aTask);
                    // Omitted wells keep only their identity columns. Their rows end after the dye
                    // name, with no empty result cells.
                    if (!well.Omit)
                    {
                        sb.Append(wcResult != null ? Math.Round(wcResult.Ct, 2).ToString() : string.Empty).Append(SEP);
                        sb.Append(scResult != null ? Math.Round(scResult.CtMean, 2).ToString() : string.Empty).Append(SEP);
                        sb.Append(scResult != null ? Math.Round(scResult.CtSD, 2).ToString() : string.Empty).Append(SEP);
                        // All three concentration cells are filled only when the well's own
                        // concentration is positive. For example, a concentration of 0 leaves them
                        // empty even when a sample-level result exists.
                        var ctValid = wcResult != null && wcResult.Concentration > 0;
                        sb.Append(ctValid ? ConcentrationHelper.Format(wcResult.Concentration) : string.Empty).Append(SEP);
                        sb.Append(ctValid && scResult != null ? ConcentrationHelper.Format(scResult.ConcentrationMean) : string.Empty).Append(SEP);
                        sb.Append(ctValid && scResult != null ? ConcentrationHelper.Format(scResult.ConcentrationSD) : string.Empty).Append(SEP);
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one relative-quantification table with one row per sample/detector result. The
        /// four middle columns depend on the configured algorithm.
        /// </summary>
        private string CreateRelativeResult(Experiment exper)
        {
            // True selects the ΔΔCt columns. False selects the CtSD and normalized-quantity
            // columns.
            bool deltaDeltaCt = exper.Analysis.Setting.RqSetting.Algorithm == RqAnalysisAlgorithm.DDCt;//true - DeltaDeltaCt, false - Standard Curve

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.RelativeResult));
            sb.AppendLine();
            sb.Append(SR("Sample")).Append(SEP);
            sb.Append(SR("Target")).Append(SEP);
            if (deltaDeltaCt)
            {
                sb.Append(SR("CtMean")).Append(SEP);
                sb.Append(SR("DeltaCtMean")).Append(SEP);
                sb.Append(SR("DeltaCtSD")).Append(SEP);
                sb.Append(SR("DeltaDeltaCt")).Append(SEP);
            }
            else
            {
                sb.Append(SR("CtMean")).Append(SEP);
                sb.Append(SR("CtSD")).Append(SEP);
                sb.Append(SR("NormalizedQuantityMean")).Append(SEP);
                sb.Append(SR("NormalizedQuantityStdDev")).Append(SEP);
            }
            sb.Append(SR("Avg")).Append(SEP);
            sb.Append(SR("Max")).Append(SEP);
            sb.Append(SR("Min"));
            sb.AppendLine();

            // Each SdResult becomes exactly one row, in the order stored in the result.
            foreach (var sdResult in exper.Analysis.Result.RqResult.SdResults)
            {
                var taskType = AssayTaskType.Normal;
                // First throws if no detector has this name. assays[0] needs at least one assay.
                // The Ct statistics come from the sample result for that first assay with the
                // Normal task type.
                var assays = exper.Detectors.First(d => d.Name == sdResult.DetectorName).Assays;
                var scResult = exper.Analysis.Result.ScResults.Find(sdResult.SampleId, assays[0], taskType);

                sb.Append(sdResult.SampleId).Append(SEP);
                sb.Append(sdResult.DetectorName).Append(SEP);

                if (deltaDeltaCt)
                {
                    // The "0.##" format keeps at most two decimals and drops trailing zeros. For
                    // example, 23.456 gives "23.46" and 24.0 gives "24".
                    sb.Append(scResult.CtMean.ToString("0.##")).Append(SEP);
                    sb.Append(sdResult.DeltaCtMean.ToString("0.##")).Append(SEP);
                    sb.Append(sdResult.DeltaCtSD.ToString("0.##")).Append(SEP);
                    sb.Append(sdResult.DeltaDeltaCt.ToString("0.##")).Append(SEP);
                }
                else
                {
                    sb.Append(scResult.CtMean.ToString("0.##")).Append(SEP);
                    sb.Append(scResult.CtSD.ToString("0.##")).Append(SEP);
                    // Normalized quantities use the same formatter as concentrations, not the
                    // "0.##" pattern.
                    sb.Append(ConcentrationHelper.Format(sdResult.NormalizedQuantityMean)).Append(SEP);
                    sb.Append(ConcentrationHelper.Format(sdResult.NormalizedQuantityStdDev)).Append(SEP);
                }
                sb.Append(sdResult.Avg.ToString("0.##")).Append(SEP);
                sb.Append(sdResult.Max.ToString("0.##")).Append(SEP);
                sb.Append(sdResult.Min.ToString("0.##"));
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private string CreateSnpResult(Experiment exper)
        {
            // The choice between Ct and fluorescence columns is read from the first detector
            // setting only, and it applies to every detector's table.
            StringBuilder sb = new StringBuilder();

            //CtDetection
            bool isCtDetectionValid = exper.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.CtDetection;

            //Detectors
            var detectors =  exper.GetPlateUsedAssays().Select(x => x.Detector).OrderBy(x=>x.Name).Distinct().ToArray();

            sb.AppendLine(SR(ExperExportItems.SnpResult));

            // detectors holds each distinct detector of the plate's used assays, ordered by name.
            // Each one gets its own table.
            foreach (var detector in detectors)
            {
                sb.AppendLine();
                sb.Append(SR("Well")).Append(SEP);
                sb.Append(SR("Target")).Append(SEP);
                sb.Append(SR("Task")).Append(SEP);
                sb.Append(SR("Allele1-Dye")).Append(SEP);
                sb.Append(SR("Allele2-Dye")).Append(SEP);
                sb.Append(SR("SampleID")).Append(SEP);
                if (_isSampleNameExported)
                    sb.Append(SR("SampleName")).Append(SEP);
                sb.Append(SR("Genotype")).Append(SEP);
                sb.Append(SR("Manual")).Append(SEP);
                if (isCtDetectionValid)
                {
                    sb.Append(SR("Allele1-Ct")).Append(SEP);
                    sb.Append(SR("Allele2-Ct"));
                }
                else
                {
                    sb.Append(SR("Allele1-Fluorescence")).Append(SEP);
                    sb.Append(SR("Allele2-Fluorescence"));
                }
                sb.AppendLine();

                foreach (var well in exper.Plate.Wells)
                {
                    // The well's task for this detector supplies the task type through its first
                    // assay task. Wells without that task, or without a genotyping result for this
                    // well and detector, are skipped.
                    var detectorTask = well.Tasks.FirstOrDefault(x => x.Detector == detector);
                    if (detectorTask == null || detectorTask.AssayTasks.Count == 0) continue;
                    var aTask = detectorTask.AssayTasks.First();

                    var wdResult = exper.Analysis.Result.SnpResult.WdResults.FirstOrDefault(x => x.WellIndex == well.WellIndex && x.DetectorName == detector.Name);
                    if (wdResult == null) continue;

                    sb.Append(well.Name).Append(SEP);
                    sb.Append(detector.Name).Append(SEP);
                    sb.Append(SR(aTask.TaskType)).Append(SEP);
                    // The two allele dye columns read the detector's first and second assays, so
                    // the detector must have at least two.
                    sb.Append(detector.Assays[0].Dye.Name).Append(SEP);
                    sb.Append(detector.Assays[1].Dye.Name).Append(SEP);
                    sb.Append(well.SampleId).Append(SEP);
                    ExportSampleName(exper, well.SampleId, sb);
                    // Omitted wells show only identity and sample columns.
                    if (!well.Omit)
                    {
                        sb.Append(SR(wdResult.Genotype)).Append(SEP);
                        sb.Append(wdResult.IsManual ? SR("Manual") : string.Empty).Append(SEP);
                        if (isCtDetectionValid)
                        {
                            // In Ct mode, a value of exactly 0 is written as "-". In fluorescence
                            // mode, zeros are written as numbers.
                            if (wdResult.Data[0] == 0)
                                sb.Append("-").Append(SEP);
                            else
                                sb.Append(Math.Round(wdResult.Data[0], 2)).Append(SEP);
                            if (wdResult.Data[1] == 0)
                                sb.Append("-").Append(SEP);
                            else
                                sb.Append(Math.Round(wdResult.Data[1], 2)).Append(SEP);
                        }
                        else
                        {
                            sb.Append(Math.Round(wdResult.Data[0], 2)).Append(SEP);
                            sb.Append(Math.Round(wdResult.Data[1], 2)).Append(SEP);
                        }
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds, for each dye with melt results on its channel, a table of each well's valid
        /// peaks as temperature/derivative column pairs.
        /// </summary>
        private string CreateMeltResult(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.MeltResult));

            var dyes = exper.GetPlateUsedDyes();

            foreach (var dye in dyes)
            {
                var meltAssayResults = exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == dye.Channel - 1).ToArray();
                // Dyes with no melt assay results on their channel produce no table at all.
                if (meltAssayResults.Count() == 0) continue;
                // The number of column pairs is the largest ValidPeakCount over all well results
                // of this dye. For example, wells with 1 and 3 peaks give 3 pairs, and the 1-peak
                // row simply ends after its first pair.
                var maxPeakCount = meltAssayResults.Max(x => x.WcResults.Max(y => y.ValidPeakCount));

                sb.Append(SR("Well")).Append(SEP);
                sb.Append(SR("Task")).Append(SEP);
                sb.Append(SR("SampleID")).Append(SEP);
                if (_isSampleNameExported)
                    sb.Append(SR("SampleName")).Append(SEP);
                sb.Append(SR("Target")).Append(SEP);
                sb.Append(SR("Dye")).Append(SEP);
                sb.Append(SR("PeakCount"));
                for (int i = 0; i < maxPeakCount; i++)
                    sb.Append(SEP).Append(SR("Temperature")).Append(i + 1).Append(SEP).Append(SR("Derivative")).Append(i + 1);
                sb.AppendLine();

                foreach (var well in exper.Plate.Wells)
                {
                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    var result = meltAssayResults.FirstOrDefault(x => x.DetectorName == aTask.Detector.Name);
                    if (result == null) continue;

                    // Looked up by well only, within the result already matched to this detector
                    // and channel. It is read only for wells that are not omitted.
                    var wcResult = result.WcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);

                    sb.Append(well.Name).Append(SEP);
                    sb.Append(SR(aTask.TaskType)).Append(SEP);
                    sb.Append(well.SampleId).Append(SEP);
                    ExportSampleName(exper, well.SampleId, sb);
                    sb.Append(aTask.Detector.Name).Append(SEP);
                    sb.Append(dye.Name).Append(SEP);

                    if (!well.Omit)
                    {
                        // The peak count cell is followed by one temperature (2 decimals) and one
                        // derivative (4 decimals) per valid peak.
                        sb.Append(wcResult.ValidPeakCount);
                        for (int i = 0; i < wcResult.ValidPeakCount; i++)
                        {
                            sb.Append(SEP).Append(Math.Round(wcResult.Peaks[i].Temp, 2));
                            sb.Append(SEP).Append(Math.Round(wcResult.Peaks[i].Derivative, 4));
                        }
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds, per dye, a table of each well's HRM temperatures followed by melt fluorescence
        /// and melt derivatives. Each group has as many columns as the well's HRM temperature
        /// points.
        /// </summary>
        private string CreateHRMRawResult(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.HRMRaw));

            var hrmStage = exper.RunInfo.Program.Stages.FirstOrDefault(x => x.StageType == RunStageType.Curve);
            // Without a Curve stage, only the section title is returned.
            if (hrmStage == null) return sb.ToString();

            var dyes = exper.GetPlateUsedDyes();

            foreach (var dye in dyes)
            {
                var meltResults = exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == dye.Channel - 1).ToArray();
                var hrmResults = exper.Analysis.Result.HRMResult.AssayResults.Where(x => x.ChannelIndex == dye.Channel - 1).ToArray();

                // The header starts with the Well label. The rest of the header is written when
                // the first well that has both HRM and melt results is reached.
                sb.Append(SR("Well"));

                int index = 0;
                foreach (var well in exper.Plate.Wells)
                {
                    var HRMaTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (HRMaTask == null) continue;

                    var hrmResult = hrmResults.FirstOrDefault(x => x.DetectorName == HRMaTask.Detector.Name);
                    if (hrmResult == null) continue;

                    var hrmWcResult = hrmResult.HRMWcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);

                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    // The melt result is matched by the same detector name. Wells lacking an HRM
                    // or melt result for this dye are skipped and do not advance index.
                    var meltResult = meltResults.FirstOrDefault(x => x.DetectorName == aTask.Detector.Name);
                    if (meltResult == null) continue;

                    var wcResult = meltResult.WcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);

                    // Header column counts come from the first written well's TempData. Later rows
                    // use their own TempData count.
                    if (index == 0)
                    {
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(SR("HRM.Temperature")).Append(i + 1);
                        }
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(SR("HRM.Fluorescence")).Append(i + 1);
                        }
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(SR("HRM.Derivative")).Append(i + 1);
                        }
                        sb.AppendLine();
                    }

                    sb.Append(well.Name);
                    if (!well.Omit)
                    {
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(Math.Round(hrmWcResult.TempData[i], 2));
                        }
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            // Melt intensities and derivatives are read at the same positions as
                            // the HRM temperature points, up to the TempData count.
                            sb.Append(SEP).Append(Math.Round(wcResult.Intensities[i], 2));
                        }
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(Math.Round(wcResult.Derivatives[i], 2));
                        }
                    }
                    sb.AppendLine();

                    index++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds, per dye, a table of each well's HRM temperatures followed by its aligned
        /// fluorescence rounded to 4 decimals.
        /// </summary>
        private string CreateHRMAlignedResult(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.HRMAligned));

            var hrmStage = exper.RunInfo.Program.Stages.FirstOrDefault(x => x.StageType == RunStageType.Curve);
            if (hrmStage == null) return sb.ToString();

            var dyes = exper.GetPlateUsedDyes();

            foreach (var dye in dyes)
            {
                // HRM results are filtered by the dye's channel, using dye.Channel - 1 as in the
                // melt tables.
                var hrmResults = exper.Analysis.Result.HRMResult.AssayResults.Where(x => x.ChannelIndex == dye.Channel - 1).ToArray();

                sb.Append(SR("Well"));

                int index = 0;
                foreach (var well in exper.Plate.Wells)
                {
                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    var hrmResult = hrmResults.FirstOrDefault(x => x.DetectorName == aTask.Detector.Name);
                    if (hrmResult == null) continue;

                    var hrmWcResult = hrmResult.HRMWcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);

                    // The header is written once, when the first well with an HRM result is
                    // reached. Its column counts come from that well's TempData.
                    if (index == 0)
                    {
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++) sb.Append(SEP).Append(SR("HRM.Temperature")).Append(i + 1);
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++) sb.Append(SEP).Append(SR("HRM.AlignedFlu")).Append(i + 1);
                        sb.AppendLine();
                    }

                    sb.Append(well.Name);
                    if (!well.Omit)
                    {
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(Math.Round(hrmWcResult.TempData[i], 2));
                        }
                        // The aligned values use AlignedData's own length, while the header count
                        // comes from TempData.
                        for (int i = 0; i < hrmWcResult.AlignedData.Count(); i++)
                        {
                            sb.Append(SEP).Append(Math.Round(hrmWcResult.AlignedData[i], 4));
                        }
                    }
                    sb.AppendLine();

                    index++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds, per dye, a table of each well's HRM temperatures followed by its difference
        /// values rounded to 4 decimals.
        /// </summary>
        private string CreateHRMDifferenceResult(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.HRMDifference));

            var hrmStage = exper.RunInfo.Program.Stages.FirstOrDefault(x => x.StageType == RunStageType.Curve);
            if (hrmStage == null) return sb.ToString();

            var dyes = exper.GetPlateUsedDyes();

            foreach (var dye in dyes)
            {
                var hrmResults = exper.Analysis.Result.HRMResult.AssayResults.Where(x => x.ChannelIndex == dye.Channel - 1).ToArray();

                sb.Append(SR("Well"));

                int index = 0;
                foreach (var well in exper.Plate.Wells)
                {
                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    var hrmResult = hrmResults.FirstOrDefault(x => x.DetectorName == aTask.Detector.Name);
                    if (hrmResult == null) continue;

                    var hrmWcResult = hrmResult.HRMWcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);

                    if (index == 0)
                    {
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++) sb.Append(SEP).Append(SR("HRM.Temperature")).Append(i + 1);
                        // The header lists exactly 11 difference columns. Each row writes as many
                        // values as its DifferenceData holds.
                        for (int i = 0; i < 11; i++) sb.Append(SEP).Append(SR("HRM.Difference")).Append(i + 1);
                        sb.AppendLine();
                    }

                    sb.Append(well.Name);
                    if (!well.Omit)
                    {
                        for (int i = 0; i < hrmWcResult.TempData.Count(); i++)
                        {
                            sb.Append(SEP).Append(Math.Round(hrmWcResult.TempData[i], 2));
                        }
                        // The difference values follow the temperatures in the same row, with no
                        // separator beyond SEP.
                        for (int i = 0; i < hrmWcResult.DifferenceData.Count(); i++)
                        {
                            sb.Append(SEP).Append(Math.Round(hrmWcResult.DifferenceData[i], 4));
                        }
                    }
                    sb.AppendLine();

                    index++;
                }
            }

            return sb.ToString();
        }




        //helper
        private static string SR(string key)
        {
            // Looks up a localized label under the "ExportToText." prefix. Every fixed header and
            // cell label in the tables comes from here.
            return I18nHelper.GetMessage("ExportToText." + key);
        }
        public static string SR(ExperExportItems item)
        {
            // The key is the section prefix plus the name returned by I18nHelper.GetEnumName. The
            // same text also serves as each section's title line.
            return I18nHelper.GetMessage("ExportToText.ExperExportItems." + I18nHelper.GetEnumName(item));
        }
        private static string SR(AssayTaskType item)
        {
            // Task types are localized under their own prefix, so a task type and a plain label
            // with the same name do not clash.
            return I18nHelper.GetMessage("ExportToText.AssayTaskType." + I18nHelper.GetEnumName(item));
        }
        private static string SR(SnpGenotype item)
        {
            return I18nHelper.GetMessage("ExportToText.SnpGenotype." + I18nHelper.GetEnumName(item));
        }

        /// <summary>
        /// Writes the optional sample name cell. It writes nothing when the column is off. When the
        /// column is on it always appends SEP, leaving the cell empty for a blank sample id, an
        /// unknown sample, or a name equal to "\b".
        /// </summary>
        private void ExportSampleName(Experiment exper, string sampleId, StringBuilder sb)
        {
            if (_isSampleNameExported)
            {
                if (!string.IsNullOrEmpty(sampleId))
                {
                    // The first sample with a matching id is used.
                    var sample = exper.Samples.FirstOrDefault(x => x.SampleId == sampleId);
                    if (sample != null && sample.SampleName != "\b")
                        sb.Append(sample.SampleName);
                }
                sb.Append(SEP);
            }
        }

        /// <summary>
        /// Returns one reading's intensity for a channel and well. The arrays are indexed
        /// [channel][well] in both the raw and smoothed sets.
        /// </summary>
        private double GetIntensity(RawFlrData flrData, int channelIndex, int wellIndex)
        {
            if (_exportNoSmoothData)
            {//未平滑数据
                return flrData.RawIntensities[channelIndex][wellIndex];
            }
            else
            {//有平滑数据
                return flrData.Intensities[channelIndex][wellIndex];
            }
        }

        /// <summary>
        /// Builds the amplification table. Its layout matches the raw quantification table, but the
        /// values come from the analysis CtData curves instead of the raw readings.
        /// </summary>
        private string CreateAmplifyData(Experiment exper)
        {
            var sb = new StringBuilder();
            sb.AppendLine(SR(ExperExportItems.QuanAmpData));

            var dyes = exper.GetPlateUsedDyes();

            var flrDatas = exper.RawData.Where(x => exper.RunInfo.Program.Stages[x.StageIndex].StageType != RunStageType.Curve).ToArray();
            // The header's column count comes from the non-Curve raw readings. Each row instead
            // writes as many values as its own intensity curve holds.
            var cycleCount = flrDatas.Count();

            foreach (var dye in dyes)
            {
                sb.AppendLine();
                sb.Append(SR("Well")).Append(SEP);
                sb.Append(SR("Task")).Append(SEP);
                sb.Append(SR("SampleID")).Append(SEP);
                if (_isSampleNameExported)
                    sb.Append(SR("SampleName")).Append(SEP);
                sb.Append(SR("StdConcentration")).Append(SEP);
                sb.Append(SR("Target")).Append(SEP);
                sb.Append(SR("Dye"));
                for (int i = 0; i < cycleCount; i++)
                    sb.Append(SEP).Append(i + 1);
                sb.AppendLine();

                foreach (var well in exper.Plate.Wells)
                {
                    var aTask = well.FindAssayTasks(x => x.Assay.Dye == dye).FirstOrDefault();
                    if (aTask == null) continue;

                    var intensities = exper.Analysis.CtData.GetIntensities(aTask.ChannelIndex, well.WellIndex);
                    // Wells with no analysed curve for this channel get no row.
                    if (intensities == null) continue;

                    sb.Append(well.Name).Append(SEP);
                    sb.Append(SR(aTask.TaskType)).Append(SEP);
                    sb.Append(well.SampleId).Append(SEP);
                    ExportSampleName(exper, well.SampleId, sb);
                    sb.Append(aTask.IsNeedKnownConcentration ? ConcentrationHelper.Format(aTask.KnownConcentration) : string.Empty).Append(SEP);
                    sb.Append(aTask.Detector.Name).Append(SEP);
                    sb.Append(dye.Name);
                    for (int i = 0; i < intensities.Count(); i++)
                    {
                        sb.Append(SEP).Append(intensities[i]);
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Tab separator placed between every pair of cells in every table.
        /// </summary>
        private static string SEP = "\t";
    }
}
