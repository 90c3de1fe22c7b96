/*
 * Turns one experiment's plate layout, run program, raw fluorescence and analysis results into
 * DataTables and has NPOIHelper write them as spreadsheets. The six-argument entry point looks at
 * one program stage and the stage after it to decide whether quantification and melt items apply.
 * It then writes one workbook per selected item into a folder named after the one-based stage
 * number. The five-argument entry point collects sheets in the shared DataTable list, together
 * with a property block and per-stage program tables, and writes them as one workbook named after
 * the experiment. Both entry points first set the shared fields that every builder reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Qualero.LineGene.Algorithms.Core;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Excel;
using System.Data;
using Qualero.LineGene.View.Commons.Util;
using System.Drawing;

namespace Qualero.LineGene.View.Controllers.DataProvider
{
    /// <summary>
    /// Instance fields carry the experiment and the export options from an entry point to the
    /// private builders. _samplingChannels is filled with Dictionary.Add and is never cleared. Its
    /// keys must therefore not already be present when the five-argument export runs.
    /// </summary>
    public class DefaultExcelServiceImpl : IExcelService
    {
        /// <summary>
        /// Shared by all instances. Both entry points log each export item at debug level, and
        /// CreateMeltDetailResult checks IsDebugEnabled before its consistency test.
        /// </summary>
        private static ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Excel number format codes, passed to the sheet writers by column index through
        /// decimalFormatDict. In "0_ " the underscore reserves the width of the following space.
        /// "0.00E+00" shows a value such as 0.000123 as 1.23E-04.
        /// </summary>
        private const string IntegerFormatString = "0_ ";
        private const string OneDecimalFormatString = "0.0_ ";
        private const string TwoDecimalFormatString = "0.00_ ";
        private const string ScientificNotationFormatString = "0.00E+00";

         
        /// <summary>
        /// Set by both entry points before any builder runs. Every builder reads the plate,
        /// detectors, raw data and analysis results from here, so a builder called on a fresh
        /// instance would dereference null.
        /// </summary>
        private Experiment _exper;
        /// <summary>
        /// Sheet list for the single-workbook export. The five-argument entry point replaces it
        /// with a new list, and each parameterless Export* builder appends one table to it. The
        /// list goes to RenderToExcel in append order. It stays null until that entry point runs,
        /// so nothing on the six-argument path appends to it.
        /// </summary>
        private List<DataTable> DataTable;

        /// <summary>
        /// Fixed at construction. GetIntensity reads RawIntensities when this is true and
        /// Intensities when it is false, so every raw-data sheet of one instance shows the same
        /// kind of value.
        /// </summary>
        private readonly bool _exportNoSmoothData = false;
        /// <summary>
        /// Horizontal keeps the plate's own well order. Any other value makes GetArrangedWells
        /// place each well by its plate location instead.
        /// </summary>
        private ExperExportWellArrangeMethod _wellArrangeMethod = ExperExportWellArrangeMethod.Horizontal;
        /// <summary>
        /// When true, GetArrangedWells drops wells that have no detector task, so every table built
        /// from arranged wells loses those rows.
        /// </summary>
        private bool _isNotExportEmptyWell = false;

        /// <summary>
        /// Maps a zero-based channel index to the column header "F" plus the one-based channel
        /// number. Example: sampling channels 1 and 3 give {0: "F1", 2: "F3"}. Raw-data tables add
        /// one column per entry in insertion order and look cells up through this map. A channel
        /// missing here makes the indexer throw KeyNotFoundException.
        /// </summary>
        private Dictionary<int, string> _samplingChannels = new Dictionary<int, string>();

        /// <summary>
        /// Stage folder set by the six-argument entry point. Every per-item workbook written on
        /// that path goes into it.
        /// </summary>
        private String filePath = null;
        /// <summary>
        /// Stage whose quantification items the six-argument path exports. It starts equal to the
        /// requested stage.
        /// </summary>
        int quanStageIdx = 0;
        /// <summary>
        /// Stage whose last step size the melt curve tables read. It moves one past the requested
        /// stage when a quantification stage is directly followed by a melting stage.
        /// </summary>
        int meltStageIdx = 0;

        /// <summary>
        /// Only the smoothing choice is fixed here; everything else is set on each export call.
        /// </summary>
        public DefaultExcelServiceImpl(bool exportNoSmoothData)
        {
            _exportNoSmoothData = exportNoSmoothData;
        }
         
        /// <summary>
        /// Writes one workbook per selected item for a single program stage. stage is zero-based
        /// and must index _exper.Program.Stages. Items not tied to a stage type are written for any
        /// stage, while melt and quantification items depend on the checks below. Items of the
        /// single-workbook path, such as Plate or QuanRawData, match no branch here and produce
        /// nothing.
        /// </summary>
        public void ExportCommonExperimentData(Qualero.LineGene.Models.Experiment exp, ExperExportItems exportItems, ExperExportWellArrangeMethod wellArrangeMethod, bool isNotExportEmptyWell, int stage, string exportPath)
        {
            _exper = exp;
            _wellArrangeMethod = wellArrangeMethod;
            _isNotExportEmptyWell = isNotExportEmptyWell;

            // Keeps the items whose flags are set in exportItems and handles them in the reverse
            // of the order GetAllExportItems yields. The ToArray and AsEnumerable calls in the
            // middle do not change that order.
            var allexportItemsInPriority = ExperExportHelper.GetAllExportItems().Where(x => exportItems.HasFlag(x)).ToArray().AsEnumerable().Reverse().ToArray();

            bool isExportMeltStage = false;
            bool isExportQuanStage = false;

            // Both indices start at the requested stage; only meltStageIdx can move below.
            quanStageIdx = stage;
            meltStageIdx = stage;


            // File.Exists is false for an existing directory, so this branch runs unless a plain
            // file with that name exists. Directory.CreateDirectory does nothing when the folder
            // already exists. With stage 0 the folder is Path.Combine(exportPath, "1").
            if (!File.Exists(Path.Combine(exportPath, (stage + 1).ToString())))
            {
                Directory.CreateDirectory(Path.Combine(exportPath, (stage + 1).ToString()));
            }
            // Path.Combine with a single element returns that element, so filePath is the stage
            // folder created above.
            filePath = Path.Combine(
                               new string[] {
                    Path.Combine( exportPath, (stage + 1).ToString()) 
                    });

            // For the last stage only its own type counts. For any other stage, a quantification
            // stage directly followed by a melting stage also exports the melt items and points
            // meltStageIdx at that next stage. Example with stages [Hold, Quantification,
            // Melting]: stage 1 sets both flags with quanStageIdx 1 and meltStageIdx 2. Stage 2
            // sets only the melt flag, with meltStageIdx 2. Stage 0 sets neither flag.
            if (stage == _exper.Program.Stages.Count - 1)//最后一个阶段需要判断
            {
                if (_exper.Program.Stages[stage].StageType == RunStageType.Melting)
                {
                    isExportMeltStage = true;
                }
                else if (_exper.Program.Stages[stage].StageType == RunStageType.Quantification)
                {
                    isExportQuanStage = true;
                }
            }
            else
            {
                // stage + 1 is a valid index here because this branch runs only when stage is
                // below the last index.
                if ((_exper.Program.Stages[stage].StageType == RunStageType.Quantification) && (_exper.Program.Stages[stage + 1].StageType == RunStageType.Melting))
                {
                    isExportQuanStage = true;
                    isExportMeltStage = true;
                    meltStageIdx++;
                }
                else if ((_exper.Program.Stages[stage].StageType == RunStageType.Quantification) && (_exper.Program.Stages[stage + 1].StageType != RunStageType.Melting))
                {
                    isExportQuanStage = true;
                }
                else if (_exper.Program.Stages[stage].StageType == RunStageType.Melting)
                {
                    isExportMeltStage = true;
                }
            }

            // Allelic discrimination, end point and gene expression workbooks are written whatever
            // the stage type. Each builder writes its own file into filePath, named after the
            // experiment and the localized item name.
            foreach (var exportItem in allexportItemsInPriority)
            {
                logger.Debug("export " + exportItem.ToString());
                // Each branch builds one table or table set and writes it at once, so items are
                // written in the loop's order, one file each.
                if (exportItem == ExperExportItems.AllelicDiscrimination) this.ExportAllelicDisResults();
                else if (exportItem == ExperExportItems.EndPoint) this.ExportEndPointResults();
                else if (exportItem == ExperExportItems.GeneExpression) this.ExportGeneExpressionResults();


                // Melt curve items read the step temperature of the stage at meltStageIdx, so they
                // depend on the index chosen above.
                if (isExportMeltStage)
                {
                    // MeltAmp, MeltDer and MeltPlate build one table per dye. MeltingPeaks and
                    // MeltSummary read the melt result of every assay task without a null check.
                    if (exportItem == ExperExportItems.MeltAmp) this.ExportMeltAmpResults();
                    else if (exportItem == ExperExportItems.MeltDer) this.ExportMeltDerResults();
                    else if (exportItem == ExperExportItems.MeltingPeaks) this.ExportMeltPeakResults();
                    else if (exportItem == ExperExportItems.MeltPlate) this.ExportMeltPlateResults();
                    else if (exportItem == ExperExportItems.MeltSummary) this.ExportMeltSummaryResults();
                }

                // Quantification items are written only when the stage checks allowed them. Their
                // builders then take Ct data and results from the whole analysis without filtering
                // by stage.
                if (isExportQuanStage)
                {
                    // QuanAmp reads the fluorescence grid from getAnyData, while QuanCt, QuanPlate
                    // and QuanSummary read per-well Ct results.
                    if (exportItem == ExperExportItems.QuanAmp) this.ExportQuanAmpResults();
                    else if (exportItem == ExperExportItems.QuanCt) this.ExportQuanCtResults();
                    else if (exportItem == ExperExportItems.QuanPlate) this.ExportQuanPlateResults();
                    else if (exportItem == ExperExportItems.QuanSummary) this.ExportQuanSummaryResults();
                }
            }


            
        }
        
        
        /// <summary>
        /// Builds every selected sheet into the DataTable list and renders them as one workbook at
        /// exportPath, named after the experiment. Sampling channels are registered first because
        /// the raw-data and melt-detail builders create one column per entry. A sample-result sheet
        /// is appended after the selected items whenever quantification results exist.
        /// </summary>
        public void ExportCommonExperimentData(Experiment exp, ExperExportItems exportItems, ExperExportWellArrangeMethod wellArrangeMethod, bool isNotExportEmptyWell, string exportPath)
        {
            _exper = exp;
            _wellArrangeMethod = wellArrangeMethod;
            _isNotExportEmptyWell = isNotExportEmptyWell;
            // GetSamplingChannels yields one-based channel numbers. The key channelNum - 1 matches
            // the zero-based channel index used by GetIntensity and the raw-data loops. Example:
            // channel 2 becomes key 1 with header "F2".
            foreach (var channelNum in _exper.GetSamplingChannels())
            {
                _samplingChannels.Add(channelNum - 1, "F" + channelNum);
            }
            // Reverse, ToArray and Reverse cancel out, so items follow the order GetAllExportItems
            // yields. This is the opposite of the six-argument entry point. The order of this loop
            // becomes the order of sheets in the workbook.
            var allexportItemsInPriority = ExperExportHelper.GetAllExportItems().Where(x => exportItems.HasFlag(x)).Reverse().ToArray().AsEnumerable().Reverse();
            // A fresh list per call, so sheets from an earlier call on this instance are not
            // written again.
            DataTable = new List<DataTable>();

            // Both stay empty unless RunProgram or Detector is selected. RenderToExcel then
            // receives empty collections rather than null.
            var head = new Dictionary<DataTable, List<string>>();
            var propertyExperiment = new Dictionary<string, string>();

            foreach (var exportItem in allexportItemsInPriority)
            {
                logger.Debug("export " + exportItem.ToString());
                // ExportDetector and ExportRunProgram both append to DataTable and also return
                // data that goes to RenderToExcel beside the sheet list. The other builders only
                // append.
                if (exportItem == ExperExportItems.Detector) propertyExperiment = this.ExportDetector();
                else if (exportItem == ExperExportItems.Sample) this.ExportSample();
                else if (exportItem == ExperExportItems.RunProgram) head = this.ExportRunProgram();
                else if (exportItem == ExperExportItems.Plate) this.ExportPlate();
                else if (exportItem == ExperExportItems.QuanRawData) this.ExportQuanRawData();
                else if(exportItem == ExperExportItems.QuanAmpResults) this.ExportQuanAmpResultsData();
                else if (exportItem == ExperExportItems.MeltRawData) this.ExportMeltRawData();
                else if (exportItem == ExperExportItems.QuanResult) this.ExportQuanResult();
                else if (exportItem == ExperExportItems.SnpResult) this.ExportSnpResult();
                else if (exportItem == ExperExportItems.RelativeResult) this.ExportRelativeResult();
                else if (exportItem == ExperExportItems.MeltResult)
                {
                    // createMeltAnaysisResultTable calls getMaxValidPeakCount, and Enumerable.Max
                    // throws InvalidOperationException on an empty sequence. The sheet is
                    // therefore left out when there are no melt assay results.
                    if (_exper.Analysis.Result.MeltResult.AssayResults.Count != 0)
                        this.ExportMeltResult();
                }
                else if (exportItem == ExperExportItems.MeltDetailsResult)
                {
                    // Without melt assay results, CreateMeltDetailResult finds no per-well result
                    // and would return a header-only table, so the sheet is left out instead.
                    if (_exper.Analysis.Result.MeltResult.AssayResults.Count != 0)
                        this.ExportMeltDetailResult();
                }
                else if (exportItem == ExperExportItems.HRMRaw) this.ExportHRMRaw();
                else if (exportItem == ExperExportItems.HRMAligned) this.ExportHRMAligned();
                else if (exportItem == ExperExportItems.HRMDifference) this.ExportHRMDifference();
            }
            // Appended after every selected item, and only when quantification results exist. Its
            // table name is the fixed text "SampleResult" rather than a localized text.
            if (_exper.HasQuanResult())
            {
                this.ExportSampleResult();
            }

            // Same check as in the stage export: the branch runs unless a plain file has that
            // name, and CreateDirectory leaves an existing folder as it is.
            if (!File.Exists(exportPath))
            {
                Directory.CreateDirectory(exportPath);
            }

            // The file name comes from FileHelper.AsFileName applied to the experiment name. The
            // sheet list, the property block and the run-program headers are passed as built
            // above.
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(DataTable, propertyExperiment, head, Path.Combine(exportPath, FileHelper.AsFileName(_exper.Properties.Name) ));
        }
        
        /// <summary>
        /// Writes the melt result table to a new worksheet starting at row 1, column 1. Key 6 lines
        /// up with PeakCount, the sixth column, and keys from 7 on cover the temperature and
        /// derivative pairs. With a maximum of 2 valid peaks, cCh is 1 + 2 * 2 = 5, so keys 7 to 11
        /// get two decimals.
        /// </summary>
        private void ExportMeltResult(ExcelHelper eh)
        {

            logger.Debug("ExportMeltResult called.");
            int origTop = 1;
            int origLeft = 1;
            var dt = createMeltAnaysisResultTable();
            var dfd = new Dictionary<int, string>();
            // getMaxValidPeakCount throws InvalidOperationException here when there are no melt
            // assay results, before any worksheet is added.
            int cCh = 1 + getMaxValidPeakCount() * 2;
            dfd.Add(6, IntegerFormatString);
            for (int k = 0; k < cCh; ++k)
            {
                dfd.Add(k + 7, TwoDecimalFormatString);
            }
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.MeltResult), true);
            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            // Freezing at A2 keeps the header row in view while scrolling.
            eh.FreezePanes("A2");
        }
        
        /// <summary>
        /// The table name carries the localized item text into the sheet list.
        /// </summary>
        private void ExportMeltResult()
        {
            DataTable dt = createMeltAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.MeltResult);
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Produces one row per well without tasks, and one row per assay task for other wells, in
        /// GetArrangedWells order. Peak columns come in pairs, temperature then derivative. There
        /// are as many pairs as the largest valid peak count over all melt results, so wells with
        /// fewer peaks leave trailing pairs empty.
        /// </summary>
        private DataTable createMeltAnaysisResultTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Target"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Task"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Dye"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleID"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.PeakCount"));
            // Columns are named by getTempString and getDerString so that
            // createMeltResultDataRowWithTasks can address them with the same calls.
            // getMaxValidPeakCount is evaluated again on each loop test.
            for (int i = 0; i < getMaxValidPeakCount(); ++i)
            {
                dt.Columns.Add(getTempString(i + 1));
                dt.Columns.Add(getDerString(i + 1));
            }

            // GetArrangedWells applies the chosen well order and the empty-well filter.
            var items = GetArrangedWells();
            foreach (Well item in items)
            {
                // Rows are appended to dt directly, so row order follows well order and then task
                // order within each well.
                createMeltResultRowsWithWell(dt, item);
            }
            return dt;
        }
        
        /// <summary>
        /// The one-based peak number is appended right after the localized label, so peak 2 gets
        /// the label followed by "2".
        /// </summary>
        private string getTempString(int idx)
        {
            return I18nHelper.GetMessage("Export.Temperature") + idx;
        }
        
        private string getDerString(int idx)
        {
            return I18nHelper.GetMessage("Export.Derivative") + idx;
        }
        /// <summary>
        /// Returns the first melt assay result on the channel whose detector name matches, or null
        /// when there is none. The caller skips the peak cells in that case.
        /// </summary>
        private MeltAssayResult getMeltAssayResult(string targetName, int channelIdx)
        {
            return _exper.Analysis.Result.MeltResult.AssayResults.FirstOrDefault(
                       r => r.ChannelIndex == channelIdx && r.DetectorName == targetName);
        }
        
        /// <summary>
        /// Fills one or more rows for a single well. Sample ID is written only when the well has
        /// one, so the cell otherwise stays empty.
        /// </summary>
        private void createMeltResultRowsWithWell(DataTable dt, Well item)
        {
            DataRow newRow;
            // A well with no detector task still gets one row holding only its name and sample ID.
            // It therefore appears in the table unless the empty-well filter removed it.
            if (item.Tasks.Count == 0)
            {
                newRow = dt.NewRow();
                if (!string.IsNullOrEmpty(item.SampleId))
                {
                    newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                }
                // Only the well name column is always set in this row; all result columns stay
                // empty.
                newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                dt.Rows.Add(newRow);
            }
            else
            {
                // Each assay task gives its own row, so a detector with two dyes in one well
                // yields two rows with the same well name.
                foreach (DetectorTask detectorTask in item.Tasks)
                {
                    foreach (AssayTask assayTask in detectorTask.AssayTasks)
                    {
                        newRow = dt.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                        newRow[I18nHelper.GetMessage("Export.Target")] = assayTask.Detector.Name;
                        newRow[I18nHelper.GetMessage("Export.Dye")] = assayTask.Assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Task")] = EnumHelper.GetLocalizationString(assayTask.TaskType);
                        // Fills PeakCount and the peak pairs from the melt results. When no result
                        // matches, these cells stay empty.
                        createMeltResultDataRowWithTasks(item, assayTask.Assay, newRow);
                        if (!string.IsNullOrEmpty(item.SampleId))
                        {
                            newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                        }
                        dt.Rows.Add(newRow);
                    }
                }

            }

        }
        /// <summary>
        /// Returns the largest ValidPeakCount over every per-well result of every melt assay
        /// result. Both Max calls throw InvalidOperationException on an empty sequence. At least
        /// one assay result is therefore needed, and each assay result needs at least one per-well
        /// result.
        /// </summary>
        private int getMaxValidPeakCount()
        {

            return (int)_exper.Analysis.Result.MeltResult.AssayResults.Max(
                     ar => ar.WcResults.Max(wr => wr.ValidPeakCount));

        }
        
        /// <summary>
        /// Finds the assay's melt result by detector name and channel, then the per-well result by
        /// channel and well index. Omitted wells keep their row but get null in every value cell.
        /// The peak loop still runs for them, so each cell it would fill is cleared.
        /// </summary>
        private void createMeltResultDataRowWithTasks(
               Well well, Assay assay, DataRow newRow)
        {
            MeltAssayResult ar = getMeltAssayResult(assay.Detector.Name, assay.ChannelIndex);
            if (ar != null)
            {
                MeltWcResult mwr =
                     ar.WcResults.FirstOrDefault(
                        w => w.ChannelIndex == assay.ChannelIndex && w.WellIndex == well.WellIndex);
                if (mwr != null)
                {
                    // Peak count is shown only for wells in use; an omitted well gets null here.
                    if (!well.Omit)
                        newRow[I18nHelper.GetMessage("Export.PeakCount")] = mwr.ValidPeakCount;
                    else
                        newRow[I18nHelper.GetMessage("Export.PeakCount")] = null;
                    // Peaks must hold at least ValidPeakCount entries. Peak i goes to pair i + 1,
                    // and pairs beyond this well's count are left untouched.
                    for (int i = 0; i < mwr.ValidPeakCount; ++i)
                    {
                        MeltPeakInfo peak = mwr.Peaks[i];
                        if (!well.Omit)
                        {
                            // Written as text with two fixed decimals. Example: a peak at 84.356
                            // becomes "84.36".
                            newRow[getTempString(i + 1)] = peak.Temp.ToString("f2");
                            newRow[getDerString(i + 1)] = peak.Derivative.ToString("f2");
                        }
                        else
                        {
                            newRow[getTempString(i + 1)] = null;
                            newRow[getDerString(i + 1)] = null;
                        }
                    }
                }

            }

        }
        
        /// <summary>
        /// Writes the melt detail table to a new worksheet. Key 2 is SamplingCount, and the loop
        /// marks the last _samplingChannels.Count + 1 columns, which are Temp and the channel
        /// columns. With 2 sampling channels the table has 5 columns. The keys are then 5 - 2 - 1 +
        /// 1 + k for k = 0 to 2, which gives 3, 4 and 5.
        /// </summary>
        private void ExportMeltDetailResult(Qualero.LineGene.View.Commons.Util.ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.MeltDetailsResult), true);

            int origTop = 1;
            int origLeft = 1;
            var dt = CreateMeltDetailResult();

            var dfd = new Dictionary<int, string>();
            dfd.Add(2, IntegerFormatString);
            for (int k = 0; k < _samplingChannels.Count + 1; k++) dfd.Add(dt.Columns.Count - _samplingChannels.Count - 1 + origLeft + k, TwoDecimalFormatString);

            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        
        /// <summary>
        /// Appends the table under the localized MeltDetailsResult name.
        /// </summary>
        private void ExportMeltDetailResult()
        {
            DataTable dt = CreateMeltDetailResult();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.MeltDetailsResult);
            DataTable.Add(dt);
        }

        /// <summary>
        /// Builds one row per well and per raw reading of the melt stage: well name, one-based
        /// point number, raw temperature and one cell per sampling channel. Each channel cell first
        /// receives the raw intensity. It is then overwritten with 0, or with the melt derivative
        /// resampled to that point's temperature. Wells follow GetArrangedWells order, and all
        /// points of a well come before the next well.
        /// </summary>
        private DataTable CreateMeltDetailResult()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SamplingCount"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Temp"));
            // One column per sampling channel, named "F" plus the channel number, in the order
            // channels were registered.
            foreach (KeyValuePair<int, string> pair in _samplingChannels) dt.Columns.Add(pair.Value);


            // Uses the stage chosen in the melt analysis setting, not the program's stage order.
            // The cast to short lets it compare with each record's StageIndex.
            short meltStageIndex = (short)_exper.Analysis.Setting.MeltSetting.UsedStageIndex;
            var list = _exper.RawData.Where(x => x.StageIndex == meltStageIndex).ToList();
            // ToList never returns null, so this returns only the header when the melt stage has
            // no readings.
            if (list == null || list.Count < 1)
            {
                return dt;
            }

            DataRow dr = dt.NewRow();

            // Channels used on the plate, one-based. Each one needs an entry in _samplingChannels,
            // or the cell lookups below throw KeyNotFoundException.
            var channels = _exper.GetPlateUsedChannels();
            var wells = GetArrangedWells();
            int validCount = 0;

            // Takes the first per-well result of any melt assay result. It serves only to compare
            // the derivative count with the raw point count below.
            MeltWcResult mwr0 = _exper.Analysis.Result.MeltResult.AssayResults.SelectMany(x => x.WcResults).FirstOrDefault();
            if (mwr0 == null)
            {
                return dt;
            }
            // Number of derivatives per raw interval. Example: 201 derivatives over 101 raw points
            // gives 200 / 100 = 2. With a single raw point the divisor is 0, and integer division
            // throws DivideByZeroException.
            int step = (mwr0.Derivatives.Length - 1) / (list.Count - 1);

            // The check only logs; the export goes on either way. Example: 200 derivatives over
            // 101 points gives step 1 and remainder 99, so it logs actual 200 and accepted 101.
            if (logger.IsDebugEnabled)
            {
                if ((mwr0.Derivatives.Length - 1) % (list.Count - 1) != 0)
                    logger.Debug("Derivative count is wrong, actual={0}, accepted={1}", mwr0.Derivatives.Length, (list.Count - 1) * step + 1);
            }
            // One temperature per raw point, read from the first channel temperature of each
            // record, or the block temperature where it has none (converted legacy files), as the
            // melt analysis does. These are passed to CalcuDerivativesForExport to match
            // derivatives to raw temperatures.
            double[] temps = _exper.RawData.Where(x => x.StageIndex == meltStageIndex).Select(x => x.GetTemp(0)).ToArray();

            // For each well, validCount restarts at 0 and the derivative cache starts empty, so
            // resampled arrays are never shared between wells.
            foreach (var well in wells)
            {
                validCount = 0;
                var wellIdx = well.WellIndex;
                bool anyChannelSampled = false;
                var MeltWcResultCaches = new Dictionary<int, double[]>();

                // A new row per raw reading; the row created before the loop is replaced at once.
                foreach (var prc in list)
                {
                    dr = dt.NewRow();
                    foreach (var channel in channels)
                    {
                        var channelIdx = channel - 1;
                        // A negative reading marks a channel with no value for this well. Its cell
                        // is skipped, and the channel does not count as sampled.
                        if (GetIntensity(prc, channelIdx, wellIdx) < 0)
                        {
                            continue;
                        }
                        dr[_samplingChannels[channelIdx]] = GetIntensity(prc, channelIdx, wellIdx).ToString("f2");
                        anyChannelSampled = true;

                    }


                    // anyChannelSampled is set once per well, outside the point loop. After one point has a
                    // sampled channel, every later point of that well is written too.
                    if (anyChannelSampled == false)
                    {
                        continue;
                    }

                    // This pass overwrites every used channel cell, including those the first pass
                    // filled with intensities. The cell becomes 0 when no assay task, melt result
                    // or per-well result exists. It becomes the resampled derivative for a well in
                    // use, and null for an omitted well.
                    foreach (var channel in channels)
                    {
                        var channelIdx = channel - 1;
                        // The 0 stays when any lookup below finds nothing.
                        dr[_samplingChannels[channelIdx]] = 0;

                        // Only the first assay task on the channel counts. A well with two tasks
                        // on the same channel uses the first task's detector.
                        var task = well.FindAssayTasks(x => x.ChannelIndex == channelIdx).FirstOrDefault();

                        MeltAssayResult ar;

                        if (task != null)
                        {

                            // Melt assay result for that detector and channel. A null result
                            // leaves the cell at 0.
                            ar = _exper.Analysis.Result.MeltResult.AssayResults.Find(task.Detector.Name, channelIdx);
                        }
                        else continue;

                        if (ar != null)
                        {
                            var mwr = ar.WcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex
                                    );

                            if (mwr != null)
                            {
                                // Keyed by the one-based channel number. CalcuDerivativesForExport
                                // runs once per channel per well, and later points read from the
                                // cached array.
                                if (!MeltWcResultCaches.Keys.Contains(channel))
                                {

                                    // Resamples the well's derivatives against the melt-stage
                                    // temperatures, using the result's start and end temperature.
                                    // The returned array must have at least as many entries as
                                    // rows written for this well, because validCount indexes it.
                                    double[] derivs = NumericsMethods.CalcuDerivativesForExport(mwr.Derivatives, temps, mwr.StartTemp, mwr.EndTemp);
                                    MeltWcResultCaches.Add(channel, derivs);

                                }

                                // Omitted wells get null in place of the resampled value, but
                                // their rows are still written.
                                if (!well.Omit)
                                {
                                    // validCount counts rows already written for this well. It
                                    // equals the reading's position in the melt stage only as long
                                    // as no earlier reading of the well was skipped. Example:
                                    // readings 0 to 2, all written, read entries 0, 1 and 2.
                                    dr[_samplingChannels[channelIdx]] = MeltWcResultCaches[channel][validCount].ToString("f2");
                                }
                                else dr[_samplingChannels[channelIdx]] = null;

                            }

                        }

                        
                    }

                    // Cells are set by position: 0 is the well name, 1 the one-based sampling
                    // count, 2 the recorded temperature. Plate.Wells is indexed by WellIndex here,
                    // so each well's list position must equal its WellIndex.
                    dr[0] = _exper.Plate.Wells[wellIdx].Name;
                    // One-based, so the first written reading of a well shows 1.
                    dr[1] = validCount + 1;
                    dr[2] = prc.Temp;
                    dt.Rows.Add(dr);
                    validCount++;
                }
                

                

                
            }
            return dt;
        }
        
        /// <summary>
        /// Writes the experiment property block from row 1, then the target table directly below
        /// it. The table's top row is origTop plus the block's entry count. A non-RQ experiment has
        /// three entries plus the blank spacer, so its table starts at row 5.
        /// </summary>
        private void ExportDetector(ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.Detector), true);

            int origTop = 1;
            int origLeft = 1;

            Dictionary<string, string> propertyExperiment = new Dictionary<string, string>();

            propertyExperiment.Add(I18nHelper.GetMessage("Export.ExperimentName"), _exper.Properties.Name);
            propertyExperiment.Add(I18nHelper.GetMessage("Export.ExperimentType"), I18nHelper.GetEnumText(_exper.Properties.ExperimentType));
            propertyExperiment.Add(I18nHelper.GetMessage("Export.Comment"), _exper.Properties.Comment);

            // Only RQ experiments list a reference sample, and only they get the
            // endogenous-control column in createTargetDataTable.
            if (_exper.Properties.ExperimentType == ExperimentType.RQ)
            {
                propertyExperiment.Add(I18nHelper.GetMessage("Export.ReferenceSample"), _exper.GetReferenceSampleId());
            }

            // The empty key gives a blank line after the properties. Dictionary.Add would throw on
            // a second empty key; there is only this one.
            propertyExperiment.Add("", "");

            eh.DictionaryToExcel(propertyExperiment, origTop, origLeft);

            // Built from the same detectors and assays as the single-workbook path.
            var targetDt = createTargetDataTable();
 

            // Placed right under the spacer line, so the block and the table never overlap.
            eh.DataTableToExcel(targetDt, origTop + propertyExperiment.Count, origLeft, delCol: true);

        }
        
        /// <summary>
        /// Builds the same property block as the worksheet version and returns it for RenderToExcel
        /// to place. The target table is appended to the sheet list under the localized Detector
        /// name. The block has three entries plus the spacer, or four plus the spacer for RQ
        /// experiments.
        /// </summary>
        private Dictionary<string, string> ExportDetector()
        {
            Dictionary<string, string> propertyExperiment = new Dictionary<string, string>();

            propertyExperiment.Add(I18nHelper.GetMessage("Export.ExperimentName"), _exper.Properties.Name);
            propertyExperiment.Add(I18nHelper.GetMessage("Export.ExperimentType"), I18nHelper.GetEnumText(_exper.Properties.ExperimentType));
            propertyExperiment.Add(I18nHelper.GetMessage("Export.Comment"), _exper.Properties.Comment);

            if (_exper.Properties.ExperimentType == ExperimentType.RQ)
            {
                propertyExperiment.Add(I18nHelper.GetMessage("Export.ReferenceSample"), _exper.GetReferenceSampleId());
            }

            propertyExperiment.Add("", "");


            var targetDt = createTargetDataTable();


            // The name is the localized Detector item text, so this sheet and the property block
            // belong to the same export item.
            targetDt.TableName = I18nHelper.GetEnumText(ExperExportItems.Detector);
            DataTable.Add(targetDt);

            return propertyExperiment;

        }
        
      

        
        /// <summary>
        /// Produces one row per assay of each detector, in detector order and then assay order. RQ
        /// experiments get an endogenous-control column. Unless AppHelper.IsDiagnosisVersion is
        /// set, there is one more column per AssayColumnHelper name holding that assay property.
        /// </summary>
        private DataTable createTargetDataTable()
        {
            var hasCortrolColumn =
                _exper.Properties.ExperimentType == ExperimentType.RQ;

            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Target"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Dye"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Channel"));
            if (hasCortrolColumn)
                dt.Columns.Add(I18nHelper.GetMessage("Export.EndogenousControl"));
            if (!AppHelper.IsDiagnosisVersion)
            {
                foreach (var colname in AssayColumnHelper.ColumnNames)
                {
                    dt.Columns.Add(AssayColumnHelper.GetHeader(colname));
                }
            }

            DataRow newRow = dt.NewRow();
            foreach (Detector target in _exper.Detectors)
            {
                foreach (Assay detAssay in target.Assays)
                {
                    newRow = dt.NewRow();
                    newRow[I18nHelper.GetMessage("Export.Target")] = target.Name;
                    newRow[I18nHelper.GetMessage("Export.Dye")] = detAssay.DyeName;
                    newRow[I18nHelper.GetMessage("Export.Channel")] = detAssay.Dye.Channel;
                    if (hasCortrolColumn)
                    {
                        // Holds the localized "Yes" when the RQ setting marks the detector as
                        // endogenous control, and an empty string otherwise.
                        newRow[I18nHelper.GetMessage("Export.EndogenousControl")]
                            = _exper.Analysis.Setting.RqSetting.IsEndogenousControl(target.Name)
                            ? I18nHelper.GetMessage("Yes") : "";
                    }
                    if (!AppHelper.IsDiagnosisVersion)
                    {
                        foreach (var header in AssayColumnHelper.ColumnNames)
                        {
                            // Columns are named by GetHeader, so the same header must come out
                            // when the column is created and when the cell is filled.
                            newRow[AssayColumnHelper.GetHeader(header)] = detAssay.Properties.Get(header);
                        }
                    }
                    dt.Rows.Add(newRow);
                }
            }
            return dt;
        }
        
        /// <summary>
        /// Writes the sample table to a new worksheet and freezes the first row.
        /// </summary>
        private void ExportSample(ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.Sample), true);

            int origTop = 1;
            int origLeft = 1;

            DataTable dt = createSampleDataTable();

            eh.DataTableToExcel(dt, origTop, origLeft);
            eh.FreezePanes("A2");
        }
        
        private void ExportSample()
        {
            DataTable dt = createSampleDataTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.Sample);
            DataTable.Add(dt);
        }
        
        private void ExportSampleResult()
        {
            DataTable dt = createSampleResultDataTable();
            dt.TableName = "SampleResult";
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Builds the sample list with columns taken from the experiment's column settings, leaving
        /// out Color. The first data row repeats the localized column names, because the DataTable
        /// columns are named by their setting keys. Each later row is one sample.
        /// </summary>
        private DataTable createSampleDataTable()
        {
            var sampleColumns = _exper.ColumnSetting.GetSampleColumns();
 
            DataTable dt = new DataTable();
            // Sample ID is added as the first column only when the settings lack it; otherwise it
            // sits where the settings put it.
            if (!sampleColumns.Any(x => x.Name == Models.KnownColumns.SampleId)) dt.Columns.Add(Models.KnownColumns.SampleId);

            foreach (var col in sampleColumns)
            {
                if (col.Name == Models.KnownColumns.Color) continue;
                dt.Columns.Add(col.Name);
            }
            


            DataRow newRow = dt.NewRow();

            // This row becomes the visible header in the output, carrying localized names under
            // the key-named columns.
            foreach (var col in sampleColumns)
            {
                if (col.Name == Models.KnownColumns.Color) continue;
                // GetLocalizedName supplies the header text for each setting column.
                newRow[col.Name] = col.GetLocalizedName();
            }
            // A new DataRow holds DBNull in every cell not yet set. This is true when the settings
            // lack a sample ID column, since the loop above then never filled it.
            if (newRow[Models.KnownColumns.SampleId] is DBNull) newRow[Models.KnownColumns.SampleId] = I18nHelper.GetMessage("Export.SampleID");

            dt.Rows.Add(newRow);
            // Samples keep the order of _exper.Samples, not well order.
            foreach (Sample item in _exper.Samples)
            {
                newRow = dt.NewRow();
                // Rows index columns by setting key. The SampleName assignment below therefore
                // requires the settings to contain a SampleName column, since the DataRow indexer
                // throws ArgumentException for an unknown column name.
                newRow[Models.KnownColumns.SampleId] = item.SampleId;

                // A sample whose name equals KnownStrings.NotTest keeps an empty name cell.
                if (item.SampleName != KnownStrings.NotTest)
                    newRow[Models.KnownColumns.SampleName] = item.SampleName;



                foreach (var col in sampleColumns)
                {
                    if (col.Name == Models.KnownColumns.Color || col.Name == Models.KnownColumns.SampleId || col.Name == Models.KnownColumns.SampleName) continue;
                    // Sample ID and name are set above, so the loop skips them along with Color.
                    // Each remaining property is formatted through its column definition.
                    newRow[col.Name] = col.Format(item.Properties.Get(col.Name));
                }

                dt.Rows.Add(newRow);
            }
            return dt;
        }

        /// <summary>
        /// Returns true without reading any state.
        /// </summary>
        private bool GetCtJudgeReslut()
        {

                return true;

        }

        /// <summary>
        /// Builds one row per sample with its ID, its name, a result text and one Ct column per
        /// detector and dye pair. Ct values are copied from a Ct result table built by
        /// createCtAnaysisResultTable. The result text starts from the task types of the sample's
        /// first well and the list of detectors whose Ct is below a reference Ct. It is then
        /// reduced to Pass, Fail, Negative, Error, Invalid or a list of detectors.
        /// </summary>
        private DataTable createSampleResultDataTable()
        {
            var sampleColumns = _exper.ColumnSetting.GetSampleColumns();

             bool isICmarked = false;
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleID"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleName"));
            dt.Columns.Add("Result");
            List<SampleTask> detTask = new List<SampleTask>();

            List<String> assayName = GetDyeName();

            foreach (Detector target in _exper.Detectors)
            {
                foreach (Assay detAssay in target.Assays)
                {

                  // Column names are the detector name, a dash and the dye name.
                  // DataColumnCollection.Add throws DuplicateNameException if two assays give the
                  // same pair.
                  dt.Columns.Add(detAssay.Detector.Name +"-"+ detAssay.DyeName);
                    // detTask keeps the pairs in column order, so pair n fills column 3 + n after
                    // the three fixed columns.
                    SampleTask a = new SampleTask(detAssay.Detector.Name, detAssay.DyeName, detAssay);
                    if (detAssay.Detector.Name == "IC")
                        isICmarked = true;
                    detTask.Add(a);

                }

            }

            AnalysisResult analysisResult = _exper.Analysis.Result;

            // Lookup table with one row per well and assay task, in arranged-well order. The loops
            // below read its Target and Dye columns by position 1 and 3, which is their place in
            // createCtAnaysisResultTable.
            DataTable dta = createCtAnaysisResultTable();

            // Each sample starts with an empty result and zero counts.
            foreach (Sample item in _exper.Samples)
            {
                // posCounft and posMaxCounf are compared for Positive samples below.
                string result="";
                int posCounft = 0;
                int posMaxCounf = 0;

                // Where never returns null, so the check below always passes and every sample gets
                // a row. A sample with no well skips the task check and keeps an empty result.
                var wells = _exper.Plate.Wells.Where(x => x.SampleId == item.SampleId);

                if (wells != null)
                {
                    if (wells.Count() > 0)
                    {
                        // Only the first well's detector tasks decide the result. Positive and
                        // Negative together give "Error"; otherwise any Unknown gives "Unknown",
                        // then Positive, then Negative. A well with none of these gives "Error".
                        if (wells.FirstOrDefault().Tasks.Where(t => t.TaskType == Models.AssayTaskType.Positive).FirstOrDefault() != null && wells.FirstOrDefault().Tasks.Where(t => t.TaskType == Models.AssayTaskType.Negative).FirstOrDefault() != null)
                        {
                            result = "Error";
                        }

                        else if (wells.FirstOrDefault().Tasks.Where(t => t.TaskType == Models.AssayTaskType.Unknown).FirstOrDefault() != null)
                        {
                            result = "Unknown";

                        }
                        else if (wells.FirstOrDefault().Tasks.Where(t => t.TaskType == Models.AssayTaskType.Positive).FirstOrDefault() != null)
                        {
                            result = "Positive";

                        }
                        else if (wells.FirstOrDefault().Tasks.Where(t => t.TaskType == Models.AssayTaskType.Negative).FirstOrDefault() != null)
                        {
                            result = "Negative";
                        }
                        else
                        {
                            result = "Error";
                        }
                    }

                    // Sample ID and name fill the first two columns by position.
                    DataRow dr = dt.NewRow();
                    dr[0] = item.SampleId;
                    dr[1] = item.SampleName;

                    string face = "";



                    // For each pair, the scan stops at the first Ct row whose target, dye and
                    // sample ID all match. A pair without such a row leaves its column empty and
                    // is not counted.
                    for (int n = 0; n < detTask.Count(); n++)
                    {
                        string det = detTask[n].detetor;
                        string assary = detTask[n].assary;
                        Assay detAssay = detTask[n].detAssay;

                        for (int k = 0; k < dta.Rows.Count; k++)
                        {
                            string name1 = dta.Rows[k][1].ToString();
                            string target1 = dta.Rows[k][3].ToString();
                            string Sampleid = dta.Rows[k][I18nHelper.GetMessage("Export.SampleID")].ToString();
                            if (det == name1 && assary == target1 && Sampleid == item.SampleId)
                            {
                                // Copies the Ct text as createCtResultDataRowWithTasks formatted
                                // it: two decimals, or empty when there is no positive Ct or the
                                // well is omitted.
                                dr[3 + n] = dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString();
                                double res;
                                // An empty or unparsable Ct becomes 0. The emptiness check below
                                // keeps empty Ct cells from counting as below the reference.
                                if (!double.TryParse(dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString(), out res))
                                {
                                    res = 0;
                                }

                                dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString();
                                // posMaxCounf counts matched pairs, including pairs with an empty
                                // Ct.
                                ++posMaxCounf;
                                
                                if (!string.IsNullOrEmpty(dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString()))
                                {
                                    double temp;
                                    // The reference Ct comes from the assay, then from the default
                                    // negative-judgement setting, and is 50 when neither exists.
                                    // Example: Ct 32.10 against a reference of 35 lists the
                                    // detector, while Ct 36.00 does not.
                                    if (detAssay.ReferenceCt.HasValue)
                                        temp = (double)detAssay.ReferenceCt;
                                    else
                                    {

                                        if (_exper.AnalysisSetting2.DefaultNegativeJudgementSetting != null)
                                            temp = (double)_exper.AnalysisSetting2.DefaultNegativeJudgementSetting.ReferenceCt;
                                        else temp = 50;
                                    }
                                    if (res < temp)
                                    {

                                        // Detector names containing "Hpv" or "HPV" lose every
                                        // occurrence of that text before being listed. Example:
                                        // "HPV16" is listed as "16,". Each entry ends with a
                                        // comma.
                                        if (det.Contains("Hpv")) { face = face + det.Replace("Hpv", "") + ","; }
                                        else if (det.Contains("HPV")) { face = face + det.Replace("HPV", "") + ","; }
                                        else
                                        {
                                            face = face + det + ",";
                                        }
                                        // posCounft counts matched pairs whose Ct is below the
                                        // reference.
                                        ++posCounft;
                                    }
                                    

                                }
                                break;
                            }
                        }

                    }
                    // Renames a listed internal control to "IC", so the "IC," checks below also
                    // match it.
                    if (face.Contains("Internal control"))
                    {
                        face = face.Replace("Internal control", "IC");

                    }

                    // For a Negative sample, any detector below the reference fails it; with none
                    // it passes.
                    if (result == "Negative")
                    {  if (String.IsNullOrEmpty(face)) face = "Pass";
                       else face = "Fail";
                    }
                    // A Positive sample passes only when every matched pair is below the
                    // reference. Example: 3 matched pairs with 2 below gives "Fail".
                    if (result == "Positive")
                    {
                        if (posCounft == posMaxCounf)
                        {
                            face = "Pass";
                        }
                        else
                        {
                            face = "Fail";
                        }
                    }
                    // For an Unknown sample, a list holding only the internal control gives
                    // "Negative". Otherwise "IC," entries and the final comma are removed.
                    // Example: "16,IC,18," becomes "16,18". A list with nothing below the
                    // reference stays empty and becomes "Invalid" below.
                    if (result == "Unknown")
                    {
                        if (face == "IC,")
                            face = "Negative";
                        else
                        {
                            if (face.Contains("IC,"))
                            {
                                face = face.Replace("IC,", "");

                            }
                            if (face.Length > 1)
                                face = face.Remove(face.Length - 1, 1);
                        }
                    }

                    // "Error" replaces any list built above.
                    if (result == "Error")
                    {
                        face = "Error";
                    }

                    // An empty text here comes from an Unknown sample, or a sample without wells,
                    // where no detector was below the reference.
                    if ( String.IsNullOrEmpty(face) )
                    {
                        face = "Invalid";
                    }
                    dr["Result"] = face;

                    dt.Rows.Add(dr);
                }
            }

            return dt;

        }

        /// <summary>
        /// Uses the same Ct matching as createSampleResultDataTable, but the result comes from the
        /// list of detectors below the reference alone, without task types or pass counts. An empty
        /// list gives "Failed" when any detector is named exactly "IC", and "Negative" otherwise. A
        /// list holding only "IC," gives "Negative". Any other list loses its "IC," entries and its
        /// final comma.
        /// </summary>
        private DataTable createSampleResultDataTable2()
        {
            var sampleColumns = _exper.ColumnSetting.GetSampleColumns();

            bool isICmarked = false;
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleID"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleName"));
            dt.Columns.Add("Result");
            List<SampleTask> detTask = new List<SampleTask>();

            List<String> assayName = GetDyeName();

            foreach (Detector target in _exper.Detectors)
            {
                foreach (Assay detAssay in target.Assays)
                {

                    dt.Columns.Add(detAssay.Detector.Name + "-" + detAssay.DyeName);
                    SampleTask a = new SampleTask(detAssay.Detector.Name, detAssay.DyeName, detAssay);
                    if (detAssay.Detector.Name == "IC")
                        isICmarked = true;
                    detTask.Add(a);

                }

            }


            AnalysisResult analysisResult = _exper.Analysis.Result;

            DataTable dta = createCtAnaysisResultTable();

            foreach (Sample item in _exper.Samples)
            {
                // Only used to gate the row; every sample gets one, since Where never returns
                // null.
                var wells = _exper.Plate.Wells.Where(x => x.SampleId == item.SampleId);


                if (wells != null)
                {
                    DataRow dr = dt.NewRow();
                    dr[0] = item.SampleId;
                    dr[1] = item.SampleName;

                    string face = "";



                    // Same scan as the other sample-result table: the first Ct row matching
                    // target, dye and sample fills column 3 + n.
                    for (int n = 0; n < detTask.Count(); n++)
                    {
                        string det = detTask[n].detetor;
                        string assary = detTask[n].assary;
                        Assay detAssay = detTask[n].detAssay;

                        for (int k = 0; k < dta.Rows.Count; k++)
                        {
                            string name1 = dta.Rows[k][1].ToString();
                            string target1 = dta.Rows[k][3].ToString();
                            string Sampleid = dta.Rows[k][I18nHelper.GetMessage("Export.SampleID")].ToString();
                  
                            if (det == name1 && assary == target1 && Sampleid == item.SampleId)
                            {
                                dr[3 + n] = dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString();
                                double res;
                                if (!double.TryParse(dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString(), out res))
                                {
                                    res = 0;
                                }

                                dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString();
                                
                                if (!string.IsNullOrEmpty(dta.Rows[k][I18nHelper.GetMessage("Export.Ct")].ToString()))
                                {
                                    double temp;
                                    if (detAssay.ReferenceCt.HasValue)
                                        temp = (double)detAssay.ReferenceCt;
                                    else
                                    {

                                        if (_exper.AnalysisSetting2.DefaultNegativeJudgementSetting != null)
                                            temp = (double)_exper.AnalysisSetting2.DefaultNegativeJudgementSetting.ReferenceCt;
                                        else temp = 50;
                                    }
                                    if (res < temp)
                                    {

                                        // Only the mixed-case "Hpv" is stripped here; names with
                                        // other casing are listed in full.
                                        if (det.Contains("Hpv")) { face = face + det.Replace("Hpv", "") + ","; }
                                        else
                                        {
                                            face = face + det + ",";
                                        }
                                    }
                                    

                                }
                                break;
                            }
                        }

                    }
                    

                    // isICmarked was set while building the columns, so it reflects the
                    // experiment's detectors rather than this sample.
                    if (string.IsNullOrEmpty(face))
                    {
                        if (isICmarked)
                            face = "Failed";
                        else
                            face = "Negative";
                    }
                    else if (face == "IC,")
                    {
                        face = "Negative";
                    }
                    else
                    {
                        if (face.Contains("IC,"))
                        {
                            face = face.Replace("IC,", "");

                        }
                        if (face.Length > 1)
                            face = face.Remove(face.Length - 1, 1);
                    }
                    dr["Result"] = face;

                    dt.Rows.Add(dr);
                }
            }
             return dt;

        }

        
        /// <summary>
        /// Writes the plate table to a new worksheet. Key 4 is the Channel column, and key 6 is
        /// StdConcentration, which gets scientific notation.
        /// </summary>
        private void ExportPlate(ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.Plate), true);

            int origTop = 1;
            int origLeft = 1;

            DataTable dt = CreatePlate();

            // Keys count columns from 1: Well is 1, so Channel is 4 and StdConcentration is 6.
            Dictionary<int, string> fmt = new Dictionary<int, string>();
            fmt.Add(4, IntegerFormatString);
            fmt.Add(6, ScientificNotationFormatString);

            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: fmt);
            eh.FreezePanes("A2");
        }
        
        private void ExportPlate()
        {
            DataTable dt = CreatePlate();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.Plate);
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Produces one row per assay task of each well, in arranged order. Unlike the result
        /// tables, wells without tasks produce no row here. Columns are well, target, dye, channel,
        /// task name, known concentration and sample ID.
        /// </summary>
        private DataTable CreatePlate()
        {
            var headerNames = new List<String>()
            {
                 I18nHelper.GetMessage("Export.Well"),
                    I18nHelper.GetMessage("Export.Target"),
                    I18nHelper.GetMessage("Export.Dye"),
                    I18nHelper.GetMessage("Export.Channel"),
                    I18nHelper.GetMessage("Export.Task"),
                    I18nHelper.GetMessage("Export.StdConcentration"),
                    I18nHelper.GetMessage("Export.SampleID"),
            };
            DataTable dt = new DataTable();
            foreach (var headerName in headerNames)
            {
                dt.Columns.Add(headerName);
            }

            DataRow newRow = null;

            var items = GetArrangedWells();

            foreach (Well item in items)
            {
                foreach (var detectorTask in item.Tasks)
                {
                    foreach (var assayTask in detectorTask.AssayTasks)
                    {
                        var assay = assayTask.Assay;
                        newRow = dt.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                        newRow[I18nHelper.GetMessage("Export.Target")] = detectorTask.DetectorName;
                        newRow[I18nHelper.GetMessage("Export.Dye")] = assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Channel")] = assay.Dye.Channel;
                        newRow[I18nHelper.GetMessage("Export.Task")] = assayTask.TaskName;
                        // The known concentration goes in as stored; the worksheet version formats
                        // it in scientific notation.
                        newRow[I18nHelper.GetMessage("Export.StdConcentration")] = assayTask.KnownConcentration;
                        newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                        dt.Rows.Add(newRow);
                    }

                }


            }
            return dt;
        }

        
        /// <summary>
        /// Writes every stage as a one-line label row followed by its step table. Example with a
        /// stage of 3 steps starting at row 1: the label fills row 1, and the table's header and
        /// steps fill rows 2 to 5. origTop then becomes 5 and then 7, leaving row 6 blank before
        /// the next stage.
        /// </summary>
        private void ExportRunProgram(ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.RunProgram), true);

            int origTop = 1;
            int origLeft = 1;


            // The program recorded in RunInfo replaces the planned one whenever it is present.
            RunStageCollection Stage = _exper.Program.Stages;
            if(_exper.RunInfo.Program!=null)
                Stage = _exper.RunInfo.Program.Stages;
            foreach (RunStage rs in Stage)
            {
                // A stage of any other type writes nothing but still moves origTop by 2.
                switch (rs.StageType)
                {
                    case RunStageType.Quantification:
                        DataTable dt_cycle = createCycle(rs);
                        string[,] arr = new string[1, 4];
                        arr[0, 0] = I18nHelper.GetMessage("Export.StageTypeLabel");
                        arr[0, 1] = EnumHelper.GetLocalizationString(rs.StageType);
                        arr[0, 2] = I18nHelper.GetMessage("Export.CycleCountLabel");
                        arr[0, 3] = rs.CycleCount.ToString();
                        // origTop++ writes the label at the current row and moves the table one
                        // row down.
                        eh.ArrayToExcel(arr, origTop++, origLeft);
                        eh.DataTableToExcel(dt_cycle, origTop, origLeft, delCol: true);
                        // formatRage gets the table's area including its header row, hence
                        // Rows.Count + 1.
                        formatRage(eh, origTop, origLeft, dt_cycle.Columns.Count, dt_cycle.Rows.Count + 1);
                        origTop += dt_cycle.Rows.Count;
                        break;
                    case RunStageType.HoldOn:
                        DataTable dt_hold = createHold(rs);
                        string[,] arr2 = new string[1, 2];
                        arr2[0, 0] = I18nHelper.GetMessage("Export.StageTypeLabel");
                        arr2[0, 1] = EnumHelper.GetLocalizationString(rs.StageType);
                        eh.ArrayToExcel(arr2, origTop++, origLeft);
                        eh.DataTableToExcel(dt_hold, origTop, origLeft, delCol: true);
                        formatRage(eh, origTop, origLeft, dt_hold.Columns.Count, dt_hold.Rows.Count + 1);
                        origTop += dt_hold.Rows.Count;
                        break;
                    case RunStageType.Melting:
                        DataTable dt_melt = createMelt(rs);
                        string[,] arr3 = new string[1, 4];
                        arr3[0, 0] = I18nHelper.GetMessage("Export.StageTypeLabel");
                        arr3[0, 1] = EnumHelper.GetLocalizationString(rs.StageType);
                        arr3[0, 2] = I18nHelper.GetMessage("Export.StepHoldingSecondsLabel");
                        arr3[0, 3] = rs.StepHoldingSeconds.ToString();
                        eh.ArrayToExcel(arr3, origTop++, origLeft);
                        eh.DataTableToExcel(dt_melt, origTop, origLeft, delCol: true);
                        formatRage(eh, origTop, origLeft, dt_melt.Columns.Count, dt_melt.Rows.Count + 1);
                        origTop += dt_melt.Rows.Count;
                        break;
                }
                origTop += 2;
            }
            eh.AutoFit();
        }
        
        /// <summary>
        /// Appends an empty table named for RunProgram to the sheet list and returns each stage's
        /// step table mapped to its label texts. Quantification labels carry the cycle count,
        /// melting labels the step holding seconds, and hold labels only the stage type. Keys are
        /// DataTable instances, so each stage gets its own entry even when two tables have equal
        /// content.
        /// </summary>
        private Dictionary<DataTable, List<string>> ExportRunProgram()
        {

            Dictionary<DataTable, List<string>> headers = new Dictionary<DataTable, List<string>>();

            DataTable dtheader = new DataTable();
            // The table has no columns; the stage tables travel in the returned dictionary
            // instead.
            dtheader.TableName = I18nHelper.GetEnumText(ExperExportItems.RunProgram);
            DataTable.Add(dtheader);

            RunStageCollection Stage = _exper.Program.Stages;
            if (_exper.RunInfo.Program != null)
                Stage = _exper.RunInfo.Program.Stages;
            foreach (RunStage rs in Stage)
            {
                switch (rs.StageType)
                {
                    case RunStageType.Quantification:
                        DataTable dt_cycle = createCycle(rs);


                        List<string> arr = new List<string>();

                        arr.Add(I18nHelper.GetMessage("Export.StageTypeLabel"));
                        arr.Add(EnumHelper.GetLocalizationString(rs.StageType));
                        arr.Add(I18nHelper.GetMessage("Export.CycleCountLabel"));
                        arr.Add(rs.CycleCount.ToString());
                        // Labels alternate caption and value: stage type caption, stage type,
                        // cycle count caption, cycle count.
                        headers.Add(dt_cycle, arr);


                        break;
                    case RunStageType.HoldOn:
                        DataTable dt_hold = createHold(rs);
                        List<string> arr2 = new List<string>();
                        arr2.Add(I18nHelper.GetMessage("Export.StageTypeLabel"));
                        arr2.Add(EnumHelper.GetLocalizationString(rs.StageType));
                        headers.Add(dt_hold, arr2);
                        break;
                    case RunStageType.Melting:
                        DataTable dt_melt = createMelt(rs);
                        List<string> arr3 = new List<string>();
                        arr3.Add(I18nHelper.GetMessage("Export.StageTypeLabel"));
                        arr3.Add(EnumHelper.GetLocalizationString(rs.StageType));
                        arr3.Add(I18nHelper.GetMessage("Export.StepHoldingSecondsLabel"));
                        arr3.Add(rs.StepHoldingSeconds.ToString());
                        headers.Add(dt_melt, arr3);
                        break;
                }
            }

            return headers;

        }
        
        /// <summary>
        /// Computes the A1-style start and end addresses of a block. The end column is left + width
        /// - 1 and the end row is top + heigth - 1. Example: top 2, left 1, width 7 and height 4
        /// span columns 1 to 7 and rows 2 to 5, with column letters from ExcelHelper.IntToLetter.
        /// </summary>
        private void formatRage(ExcelHelper eh, int top, int left, int width, int heigth)
        {
            var startAddress = ExcelHelper.IntToLetter(left) + top.ToString();
            var endAddress = ExcelHelper.IntToLetter(left + width - 1) + (top + heigth - 1).ToString();

           
        }
        
        /// <summary>
        /// Picks the step-table builder for a stage type. None, and any type not listed, throw
        /// ArgumentException with the same message.
        /// </summary>
        private DataTable createDataTableWithStage(RunStage rs)
        {
            switch (rs.StageType)
            {
                case RunStageType.None:
                    throw new ArgumentException("RunStage cannot be None");
                case RunStageType.Quantification:
                    return createCycle(rs);
                case RunStageType.HoldOn:
                    return createHold(rs);
                case RunStageType.Melting:
                    return createMelt(rs);
                default:
                    throw new ArgumentException("RunStage cannot be None");
            }
        }
        
        /// <summary>
        /// Hold stage steps: target temperature, hold time as minutes:seconds, ramp rate and a
        /// localized yes/no scan flag.
        /// </summary>
        private DataTable createHold(RunStage rs)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.TargetTemp"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HoldingSeconds"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.RampRate"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.IsScan"));

            DataRow newRow = dt.NewRow();
            foreach (RunStep step in rs.Steps)
            {
                newRow = dt.NewRow();
                newRow[I18nHelper.GetMessage("Export.TargetTemp")] = step.TargetTemp;
                // Hold time is shown by second2MinSec, so hours are not shown.
                newRow[I18nHelper.GetMessage("Export.HoldingSeconds")] = second2MinSec(step.HoldingSeconds);
                newRow[I18nHelper.GetMessage("Export.RampRate")] = step.RampRate;
                newRow[I18nHelper.GetMessage("Export.IsScan")] = getYesNoString(step.IsScan);
                dt.Rows.Add(newRow);
            }
            return dt;
        }
        
        /// <summary>
        /// Quantification steps add the extension target temperature, the step temperature and the
        /// extension begin cycle to the hold columns.
        /// </summary>
        private DataTable createCycle(RunStage rs)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.TargetTemp"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HoldingSeconds"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.RampRate"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.ExtionTargetTemp"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.StepTemp"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.ExtionBeginCycle"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.IsScan"));

            DataRow newRow = dt.NewRow();
            foreach (RunStep step in rs.Steps)
            {
                newRow = dt.NewRow();
                newRow[I18nHelper.GetMessage("Export.TargetTemp")] = step.TargetTemp;
                newRow[I18nHelper.GetMessage("Export.HoldingSeconds")] = second2MinSec(step.HoldingSeconds);
                newRow[I18nHelper.GetMessage("Export.RampRate")] = step.RampRate;
                newRow[I18nHelper.GetMessage("Export.ExtionTargetTemp")] = step.ExtionTargetTemp;
                newRow[I18nHelper.GetMessage("Export.StepTemp")] = step.StepTemp;
                newRow[I18nHelper.GetMessage("Export.ExtionBeginCycle")] = step.ExtionBeginCycle;
                newRow[I18nHelper.GetMessage("Export.IsScan")] = getYesNoString(step.IsScan);
                dt.Rows.Add(newRow);
            }
            return dt;
        }
        
        /// <summary>
        /// Melting steps list target temperature, step temperature and the dissociation flag.
        /// </summary>
        private DataTable createMelt(RunStage rs)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.TargetTemp"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.StepTempMelt"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.IsDissociation"));

            DataRow newRow = dt.NewRow();
            foreach (RunStep step in rs.Steps)
            {
                newRow = dt.NewRow();
                newRow[I18nHelper.GetMessage("Export.TargetTemp")] = step.TargetTemp;
                newRow[I18nHelper.GetMessage("Export.StepTempMelt")] = step.StepTemp;
                newRow[I18nHelper.GetMessage("Export.IsDissociation")] = getYesNoString(step.IsDissociation);
                dt.Rows.Add(newRow);
            }
            return dt;
        }
        
        /// <summary>
        /// Uses the Minutes and Seconds components of the TimeSpan, so whole hours are dropped.
        /// Example: 90 gives "01:30", and 3725 gives "02:05".
        /// </summary>
        private string second2MinSec(int c)
        {
            TimeSpan ts = TimeSpan.FromSeconds(c);
            return string.Format("{0:00}:{1:00}", ts.Minutes, ts.Seconds);
        }
        
        /// <summary>
        /// Localized from the "Export.Yes" and "Export.No" keys.
        /// </summary>
        private string getYesNoString(bool b)
        {
            if (b)
            {
                return I18nHelper.GetMessage("Export.Yes");
            }
            return I18nHelper.GetMessage("Export.No");
        }
        
        /// <summary>
        /// Writes the quantification raw table to a new worksheet. Keys 2 and 3 are RunStage and
        /// CycleCount, and the loop marks the last _samplingChannels.Count columns. With 2 channels
        /// the table has 5 columns, so the keys are 5 - 2 + 1 + k, which gives 4 and 5.
        /// </summary>
        private void ExportQuanRawData(ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.QuanRawData), true);

            int origTop = 1;
            int origLeft = 1;

            DataTable dt = CreateQuanRawData();

            // Keys count columns from 1, matching origLeft.
            var dfd = new Dictionary<int, string>();
            dfd.Add(2, IntegerFormatString);
            dfd.Add(3, IntegerFormatString);
            for (int k = 0; k < _samplingChannels.Count; k++) dfd.Add(dt.Columns.Count - _samplingChannels.Count + origLeft + k, TwoDecimalFormatString);

            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);

            eh.FreezePanes("A2");
        }
        
        private void ExportQuanRawData()
        {
            DataTable dt = CreateQuanRawData();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.QuanRawData);
            DataTable.Add(dt);

        }
        
        /// <summary>
        /// Builds one row per reading outside melting stages and per well: the outer loop runs over
        /// readings, the inner over arranged wells. Each row holds the well name, one-based stage
        /// and cycle numbers, and one two-decimal value per channel. A well with no reading on any
        /// channel is left out of that reading's rows.
        /// </summary>
        private DataTable CreateQuanRawData()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.RunStage"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.CycleCount"));
            foreach (KeyValuePair<int, string> pair in _samplingChannels) dt.Columns.Add(pair.Value);


            // Stage types come from the run-time program, or from the planned program when none
            // was recorded. A RawData StageIndex outside it would throw here.
            var stages = _exper.RunInfo.Program != null ? _exper.RunInfo.Program.Stages : _exper.Program.Stages;
            // Keeps readings whose stage is not a melting stage, so hold and quantification
            // readings both appear.
            var list = _exper.RawData.Where(x => stages[x.StageIndex].StageType != RunStageType.Melting).ToList();
            

            // ToList never returns null, so this returns only the header when there are no such
            // readings.
            if (list == null || list.Count == 0)
            {
                return dt;
            }

            DataRow dr = dt.NewRow();

            // Copied into a new list so the passive reference channel can be added without
            // changing the collection GetPlateUsedChannels returned.
            var channels = new List<byte>( _exper.GetPlateUsedChannels());
            // The passive reference dye's channel is read too. First throws
            // InvalidOperationException when no dye has that name, and the channel needs an entry
            // in _samplingChannels. If that channel is already used on the plate, its cell is
            // written twice with the same value.
            if (!string.IsNullOrEmpty(_exper.Properties.PassiveReferenceDyeName))
                channels.Add((byte)_exper.Dyes.First(x => x.Name == _exper.Properties.PassiveReferenceDyeName).Channel);
            var wells = GetArrangedWells();

            // Rows come grouped by reading, not by well, unlike the melt detail table.
            foreach (var prc in list)
            {
                foreach (var well in wells)
                {
                    var wellIdx = well.WellIndex;
                    bool anyChannelSampled = false;

                    dr = dt.NewRow();
                    foreach (var channel in channels)
                    {
                        var channelIdx = channel - 1;
                        // Raw or smoothed, as chosen by the constructor flag.
                        var flrdata = GetIntensity(prc, channelIdx, wellIdx);

                        // A negative value means no reading for this channel and well, so the cell
                        // stays empty.
                        if (flrdata < 0)
                        {
                            continue;
                        }

                        dr[_samplingChannels[channelIdx]] = flrdata.ToString("f2");
                        anyChannelSampled = true;
                    }

                    if (anyChannelSampled == false)
                    {
                        continue;
                    }
                     
                    // Plate.Wells is indexed by WellIndex here, so list position and WellIndex
                    // must agree. Stage and cycle are shown one-based.
                    dr[0] = _exper.Plate.Wells[wellIdx].Name;
                    dr[1] = prc.StageIndex+1;
                    dr[2] = prc.CycleIndex+1;
                    dt.Rows.Add(dr);
                    
                }
            }
            return dt;
        }

        
        /// <summary>
        /// Same layout and formats as the melt detail sheet: key 2 is SamplingCount, and the last
        /// _samplingChannels.Count + 1 columns (Temp and the channels) get two decimals.
        /// </summary>
        private void ExportMeltRawData(ExcelHelper eh)
        {
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.MeltRawData), true);

            int origTop = 1;
            int origLeft = 1;

            DataTable dt = CreateMeltRawData();

            var dfd = new Dictionary<int, string>();
            dfd.Add(2, IntegerFormatString);
            for (int k = 0; k < _samplingChannels.Count + 1; k++) dfd.Add(dt.Columns.Count - _samplingChannels.Count - 1 + origLeft + k, TwoDecimalFormatString);

            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);

            eh.FreezePanes("A2");
        }
        
        private void ExportMeltRawData()
        {
            DataTable dt = CreateMeltRawData();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.MeltRawData);
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Raw readings of the melt stage used by the melt analysis: one row per reading and well,
        /// with the one-based reading number, its temperature and one two-decimal value per
        /// channel, passive reference included.
        /// </summary>
        private DataTable CreateMeltRawData()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SamplingCount"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Temp"));
            foreach (KeyValuePair<int, string> pair in _samplingChannels) dt.Columns.Add(pair.Value);


            // Same stage selection as CreateMeltDetailResult, so both sheets cover the same
            // readings.
            short meltStageIndex = (short)_exper.Analysis.Setting.MeltSetting.UsedStageIndex;
            var list = _exper.RawData.Where(x => x.StageIndex == meltStageIndex).ToList();
            if (list == null || list.Count == 0)
            {
                return dt;
            }

            DataRow dr = dt.NewRow();

            // Same channel list as the quantification raw table, including the passive reference
            // channel.
            var channels = new List<byte>(_exper.GetPlateUsedChannels());

            if (!string.IsNullOrEmpty(_exper.Properties.PassiveReferenceDyeName))
                channels.Add((byte)_exper.Dyes.First(x => x.Name == _exper.Properties.PassiveReferenceDyeName).Channel);
            var wells = GetArrangedWells();

            // i counts readings, not rows. It rises once per reading before the well loop, so
            // every well's row for that reading shows the same number, even when some wells were
            // skipped.
            int i = 0;
            foreach (var prc in list)
            {
                i++;
                foreach (var well in wells)
                {
                    var wellIdx = well.WellIndex;
                    bool anyChannelSampled = false;

                    dr = dt.NewRow();
                    foreach (var channel in channels)
                    {
                        var channelIdx = channel - 1;
                        var flrdata = GetIntensity(prc, channelIdx, wellIdx);
                        if (flrdata < 0)
                        {
                            continue;
                        }
                        dr[_samplingChannels[channelIdx]] = flrdata.ToString("f2");
                        anyChannelSampled = true;
                    }

                    if (anyChannelSampled == false)
                    {
                        continue;
                    }

                    // Plate.Wells is indexed by WellIndex, as in the other raw table.
                    dr[0] = _exper.Plate.Wells[wellIdx].Name;
                    dr[1] = i;
                    dr[2] = prc.Temp;
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        
        /// <summary>
        /// Writes the Ct result table to a new worksheet. Keys 5 to 7 are Ct, Ct mean and Ct SD,
        /// with two decimals. Keys 8 to 10 are concentration and its mean and SD, in scientific
        /// notation.
        /// </summary>
        private void ExportQuanResult(ExcelHelper eh)
        {
            logger.Debug("ExportQuanResult called.");

            int origTop = 1;
            int origLeft = 1;
            DataTable dt = createCtAnaysisResultTable();
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.QuanResult), true);

            var dfd = new Dictionary<int, string>();
            // Keys count from Well as column 1: Ct is 5, ConcentrationSD is 10.
            for (int k = 0; k < 3; k++)
            {
                dfd.Add(k + 5, TwoDecimalFormatString);
                dfd.Add(k + 8, ScientificNotationFormatString);
            }

            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        
        private void ExportQuanResult()
        {
            DataTable dt = createCtAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.QuanResult);
            DataTable.Add(dt);

        }
        
        /// <summary>
        /// Column positions matter: createSampleResultDataTable reads Target at index 1 and Dye at
        /// index 3. Rows come from createCtResultRowsWithWell for each arranged well.
        /// </summary>
        private DataTable createCtAnaysisResultTable()
        {


            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Target"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Task"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Dye"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Ct"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.CtMean"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.CtSD"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Concentration"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.ConcentrationMean"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.ConcentrationSD"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleID"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleName"));

            var items = GetArrangedWells();

            foreach (Well item in items)
            {
                createCtResultRowsWithWell(dt, item);
            }

            return dt;
        }

        /// <summary>
        /// Horizontal returns the plate's own order. Otherwise each well goes to slot location.X *
        /// RowCount + location.Y of an array sized by GetWellCount. Example: with RowCount 8, a
        /// well at location (2, 3) lands in slot 19. Callers dereference every element, so each
        /// slot must receive a well and every location must fall inside the array.
        /// </summary>
        private IEnumerable<Well> GetArrangedWells()
        {
            Well[] wells = null;

            if (_wellArrangeMethod == ExperExportWellArrangeMethod.Horizontal)
            {
                wells = _exper.Plate.Wells.ToArray();
            }
            else
            {
                wells = new Well[_exper.GetWellCount()];
                foreach (Well well in _exper.Plate.Wells)
                {
                    var location = _exper.Plate.PlateType.GetWellLocation(well.WellIndex);
                    wells[location.X * _exper.Plate.PlateType.RowCount + location.Y] = well;
                }
            }

            // The empty-well filter runs after ordering, so the remaining wells keep the chosen
            // order.
            if (_isNotExportEmptyWell) wells = wells.Where(x => x.Tasks.Count() > 0).ToArray();
            return wells;
        }

        
        /// <summary>
        /// Same row layout as createMeltResultRowsWithWell, plus the sample name. A well with a
        /// sample ID must match a sample in _exper.Samples, because the name is read from the found
        /// sample without a null check.
        /// </summary>
        private void createCtResultRowsWithWell(DataTable dt, Well item)
        {
            DataRow newRow;
            if (item.Tasks.Count == 0)
            {
                newRow = dt.NewRow();
                if (!string.IsNullOrEmpty(item.SampleId))
                {
                    newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                }
                newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                dt.Rows.Add(newRow);
            }
            else
            {
                foreach (DetectorTask detectorTask in item.Tasks)
                {
                    foreach (AssayTask assayTask in detectorTask.AssayTasks)
                    {
                        newRow = dt.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                        newRow[I18nHelper.GetMessage("Export.Target")] = assayTask.Detector.Name;
                        newRow[I18nHelper.GetMessage("Export.Dye")] = assayTask.Assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Task")] = EnumHelper.GetLocalizationString(assayTask.TaskType);
                        createCtResultDataRowWithTasks(item, assayTask.Assay, newRow);
                        if (!string.IsNullOrEmpty(item.SampleId))
                        {
                            newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                        }
                        // Looked up once per task row, by the well's sample ID.
                        var sample = string.IsNullOrEmpty(item.SampleId) ? null : _exper.Samples.FirstOrDefault(x => x.SampleId == item.SampleId);
                        if(!string.IsNullOrEmpty(item.SampleId))
                            newRow[I18nHelper.GetMessage("Export.SampleName")] = sample.SampleName;
                        dt.Rows.Add(newRow);
                    }
                }

            }

        }

        
        /// <summary>
        /// Fills Ct, replicate statistics and concentration for one well and assay. GetWcResult
        /// must return a result for the well and channel, because it is read without a null check.
        /// Values are rounded with Math.Round, which by default rounds halves to even, and then
        /// written with two fixed decimals. Example: 31.456 becomes "31.46".
        /// </summary>
        private void createCtResultDataRowWithTasks(
               Well well, Assay assay, DataRow newRow)
        {
            AnalysisResult result = _exper.Analysis.Result;
            if (result != null)
            {

                CtWcResult wcResult = result.GetWcResult(well.WellIndex, assay.ChannelIndex);
                int countOfBiggerThanZero = result.WcResults.Where(w => w.Concentration > 0).Count();

                // Replicate-group statistics for the well's result. When there are none, the mean,
                // SD and concentration statistics stay empty.
                CtScResult scResult = _exper.GetCtScResult(wcResult);
                if (scResult != null)
                {
                    if (!well.Omit)
                    {
                        // Mean and SD are written whenever the group exists, even if the well
                        // itself has no Ct.
                        newRow[I18nHelper.GetMessage("Export.CtMean")]
                            = Math.Round(scResult.CtMean, 2).ToString("f2");
                        newRow[I18nHelper.GetMessage("Export.CtSD")]
                            = Math.Round(scResult.CtSD, 2).ToString("f2");
                    }
                    else
                    {
                        newRow[I18nHelper.GetMessage("Export.CtMean")]
                            = null;
                        newRow[I18nHelper.GetMessage("Export.CtSD")]
                            = null;
                    }
                    // The else below belongs to the inner Omit check. Concentration mean and SD
                    // are written or cleared only when the well's own concentration is positive.
                    if (wcResult.Concentration > 0)
                        if (!well.Omit)
                        {
                            newRow[I18nHelper.GetMessage("Export.ConcentrationSD")]
                               = scResult.ConcentrationSD.ToString("f2");
                            newRow[I18nHelper.GetMessage("Export.ConcentrationMean")]
                                = scResult.ConcentrationMean.ToString("f2");
                        }
                        else
                        {
                            newRow[I18nHelper.GetMessage("Export.ConcentrationSD")]
                                = null;
                            newRow[I18nHelper.GetMessage("Export.ConcentrationMean")]
                                = null;
                        }

                }
                // A Ct of 0 or below means no Ct, so the cell stays empty.
                if (wcResult.Ct > 0)
                {
                    if (!well.Omit)
                        newRow[I18nHelper.GetMessage("Export.Ct")]
                            = Math.Round(wcResult.Ct, 2).ToString("f2");
                    else
                        newRow[I18nHelper.GetMessage("Export.Ct")]
                            = null;
                }

                string Concentration="";
                // A zero concentration leaves an empty string. Any other value, including a
                // negative one, is formatted by ConcentrationHelper.
                if (wcResult.Concentration != 0)
                {
                    Concentration = ConcentrationHelper.Format(wcResult.Concentration);
                }

                newRow[I18nHelper.GetMessage("Export.Concentration")] = Concentration;
                
            }

        }

        /// <summary>
        /// Shortcut to the experiment's analysis, read by the SNP data-kind checks.
        /// </summary>
        private AnalysisInfo AnalysisInfo
        {
            get { return _exper.Analysis; }
        }

        /// <summary>
        /// Only the first SNP detector setting decides the data kind for the whole table, and
        /// DetectorSettings must not be empty. The SNP builders need the kind to be Ct or
        /// Fluorescence: the fluorescence cells are written whenever the kind is not Ct, but their
        /// columns exist only for Fluorescence.
        /// </summary>
        private bool isAnalyaisCt
        {
            get { return AnalysisInfo.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.Ct; }
        }
        private bool isAnalyaisFluorescence
        {
            get { return AnalysisInfo.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.Fluorescence; }
        }
        /// <summary>
        /// Writes the SNP table to a new worksheet. Keys 9 and 10 are the two allele value columns
        /// after the eight fixed ones.
        /// </summary>
        private void ExportSnpResult(ExcelHelper eh)
        {
            logger.Debug("ExportSnpResult called.");

            int origTop = 1;
            int origLeft = 1;
            DataTable dt = createSnpAnaysisResultTable();

            var dfd = new Dictionary<int, string>();
            for (int k = 0; k < 2; k++)
            {
                dfd.Add(k + 9, TwoDecimalFormatString);
            }
            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.SnpResult), true);
            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        
        private void ExportSnpResult()
        {
            DataTable dt = createSnpAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.SnpResult);
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Eight fixed columns, then two allele value columns labelled Ct or Fluorescence according
        /// to the first detector setting's data kind. There is one row per well without tasks, or
        /// per two-assay detector task.
        /// </summary>
        private DataTable createSnpAnaysisResultTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Target"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Task"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Allele1-Dye"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Allele2-Dye"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleID"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Genotype"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Manual"));
            if (isAnalyaisCt)
            {
                dt.Columns.Add(I18nHelper.GetMessage("Export.Allele1-Ct"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.Allele2-Ct"));
            }
            else if(isAnalyaisFluorescence)
            {
                dt.Columns.Add(I18nHelper.GetMessage("Export.Allele1-Fluorescence"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.Allele2-Fluorescence"));
            }

            var items = GetArrangedWells();
            foreach (Well item in items)
            {
                createSNPResultRowsWithWell(dt, item);
            }
            return dt;
        }

        
        /// <summary>
        /// Matches by well index alone and returns the first hit, or null. Every detector row of a
        /// well therefore shows the same SNP result.
        /// </summary>
        private SnpWdResult getSnpWdResult(int wellIndex)
        {
            return _exper.Analysis.Result.SnpResult.WdResults.FirstOrDefault(
                   r => r.WellIndex == wellIndex);
        }
        
        /// <summary>
        /// A detector task contributes a row only when it has exactly two assay tasks. The first
        /// assay task is allele 1, the second is allele 2, and the task type shown is the first
        /// one's.
        /// </summary>
        private void createSNPResultRowsWithWell(DataTable dt, Well item)
        {
            DataRow newRow;
            if (item.Tasks.Count == 0)
            {
                newRow = dt.NewRow();
                if (!string.IsNullOrEmpty(item.SampleId))
                {
                    newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                }
                newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                dt.Rows.Add(newRow);
            }
            else
            {
                foreach (DetectorTask detectorTask in item.Tasks)
                {
                    // Detector tasks with one or more than two assays add no row, so a well can
                    // vanish from this table entirely.
                    if (detectorTask.AssayTasks.Count == 2)
                    {
                        newRow = dt.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = item.Name;
                        newRow[I18nHelper.GetMessage("Export.Target")] = detectorTask.AssayTasks[0].Detector.Name;
                        newRow[I18nHelper.GetMessage("Export.Allele1-Dye")] = detectorTask.AssayTasks[0].Assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Allele2-Dye")] = detectorTask.AssayTasks[1].Assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Task")] = EnumHelper.GetLocalizationString(detectorTask.AssayTasks[0].TaskType);
                        createSnpResultDataRowWithTasks(item, newRow);
                        if (!string.IsNullOrEmpty(item.SampleId))
                        {
                            newRow[I18nHelper.GetMessage("Export.SampleID")] = item.SampleId;
                        }
                        dt.Rows.Add(newRow);
                    }

                }

            }

        }

        
        /// <summary>
        /// Fills the manual flag, the two allele values and the genotype from the well's SNP
        /// result, and leaves them empty when there is none. Data must hold at least two values.
        /// </summary>
        private void createSnpResultDataRowWithTasks(Well well, DataRow newRow)
        {
            SnpWdResult res = getSnpWdResult(well.WellIndex);
            if (res != null)
            {
                string manual = "";
                // The manual cell shows the localized "Yes" or stays an empty string.
                if (res.IsManual)
                {
                    manual = I18nHelper.GetMessage("Export.Yes");
                }
                newRow[I18nHelper.GetMessage("Export.Manual")] = manual;
                if (isAnalyaisCt)
                {
                    if (!well.Omit)
                    {
                        // Ct values that format to "0" with "0.##" are shown as "-". Example:
                        // 0.004 becomes "-", while 0.006 rounds to "0.01" and is shown with two
                        // decimals.
                        if (res.Data[0].ToString("0.##") == "0")
                            newRow[I18nHelper.GetMessage("Export.Allele1-Ct")] = "-";
                        else
                            newRow[I18nHelper.GetMessage("Export.Allele1-Ct")] = res.Data[0].ToString("f2");
                        if (res.Data[1].ToString("0.##") == "0")
                            newRow[I18nHelper.GetMessage("Export.Allele2-Ct")] = "-";
                        else
                            newRow[I18nHelper.GetMessage("Export.Allele2-Ct")] = res.Data[1].ToString("f2");
                    }
                    else
                    {
                        newRow[I18nHelper.GetMessage("Export.Allele1-Ct")] = null;
                        newRow[I18nHelper.GetMessage("Export.Allele2-Ct")] = null;
                    }
                }
                else
                {
                    if (!well.Omit)
                    {
                        newRow[I18nHelper.GetMessage("Export.Allele1-Fluorescence")] = res.Data[0].ToString("f2");
                        newRow[I18nHelper.GetMessage("Export.Allele2-Fluorescence")] = res.Data[1].ToString("f2");
                    }
                    else
                    {
                        newRow[I18nHelper.GetMessage("Export.Allele1-Fluorescence")] = null;
                        newRow[I18nHelper.GetMessage("Export.Allele2-Fluorescence")] = null;
                    }
                }

                // The detector task named in the result supplies the allele names, so the well
                // must have a task for that detector.
                DetectorTask task = well.Tasks.FirstOrDefault(x => x.DetectorName == res.DetectorName);

                // Allele1 gives "A/A" using the first assay's name, Allele2 gives "B/B" using the
                // second, and Multiple gives "A/B". Any other genotype shows its localized enum
                // text.
                if (res.Genotype == SnpGenotype.Allele1)
                    newRow[I18nHelper.GetMessage("Export.Genotype")] = task.Assays[0].Name + "/" + task.Assays[0].Name;
                else if (res.Genotype == SnpGenotype.Allele2)
                    newRow[I18nHelper.GetMessage("Export.Genotype")] = task.Assays[1].Name + "/" + task.Assays[1].Name;
                else if (res.Genotype == SnpGenotype.Multiple)
                    newRow[I18nHelper.GetMessage("Export.Genotype")] = task.Assays[0].Name + "/" + task.Assays[1].Name;
                else
                    newRow[I18nHelper.GetMessage("Export.Genotype")] = EnumHelper.GetLocalizationString(res.Genotype);
            }

        }
        
        /// <summary>
        /// Writes the relative quantification table. Keys run from 3 to 9 for k = 0 to 6. For an
        /// algorithm other than DDCT, k = 2 and 3 are skipped, so columns 5 and 6 (the normalized
        /// quantity mean and SD that ConcentrationHelper formats) get no two-decimal format.
        /// </summary>
        private void ExportRelativeResult(ExcelHelper eh)
        {
            int origTop = 1;
            int origLeft = 1;
            DataTable dt = createRelativeAnaysisResultTable();

            // Must match the check in createRelativeAnaysisResultTable, since both decide the
            // column layout.
            bool isValid = _exper.Analysis.Setting.RqSetting.Algorithm == RqAnalysisAlgorithm.DDCT;
            var dfd = new Dictionary<int, string>();

            for (int k = 0; k < 7; k++)
            {
                if ((!isValid && k >= 2) && k<=3)//相对定量 不同计算方式 列数不一致
                    continue;

                dfd.Add(k + 3, TwoDecimalFormatString);
            }

           

            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.RelativeResult), true);
            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        
        private void ExportRelativeResult()
        {
            DataTable dt = createRelativeAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.RelativeResult);
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Produces one row per sample-and-detector result of the relative analysis. DDCT shows Ct
        /// mean, delta Ct mean and SD, and delta delta Ct. Other algorithms show Ct mean and SD and
        /// the normalized quantity mean and SD. Every row ends with the average, maximum and
        /// minimum.
        /// </summary>
        private DataTable createRelativeAnaysisResultTable()
        {
            bool isValid = _exper.Analysis.Setting.RqSetting.Algorithm == RqAnalysisAlgorithm.DDCT;
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.SampleID"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Target"));
            if (isValid)
            {
                dt.Columns.Add(I18nHelper.GetMessage("Export.CtMean"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.DeltaCtMean"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.DeltaCtSD"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.DeltaDeltaCt"));
            }
            else
            {
                dt.Columns.Add(I18nHelper.GetMessage("Export.CtMean"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.CtSD"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.NormalizedQuantityMean"));
                dt.Columns.Add(I18nHelper.GetMessage("Export.NormalizedQuantityStdDev"));
            }
            dt.Columns.Add(I18nHelper.GetMessage("Export.Avg"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Max"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.Min"));

            RqResult rq = _exper.Analysis.Result.RqResult;

            DataRow newRow;
            foreach (RqSdResult sdResult in rq.SdResults)
            {
                newRow = dt.NewRow();
                // First throws InvalidOperationException when no detector has the result's name.
                AssayCollection assays
                    = _exper.Detectors.First(d => d.Name == sdResult.DetectorName).Assays;
                // Replicate statistics of the unknown-task group for the sample and the detector's
                // first assay. The Ct cells read it without a null check, so that group must
                // exist.
                CtScResult ctSc
                    = _exper.Analysis.Result.ScResults.Find(
                        sdResult.SampleId, assays[0], AssayTaskType.Unknown);

                newRow[I18nHelper.GetMessage("Export.SampleID")] = sdResult.SampleId;
                newRow[I18nHelper.GetMessage("Export.Target")] = sdResult.DetectorName;
                if (isValid)
                {
                    // The Ct mean is read from the replicate group, while the delta values come
                    // from the relative result itself.
                    newRow[I18nHelper.GetMessage("Export.CtMean")] = ctSc.CtMean.ToString("f2");
                    newRow[I18nHelper.GetMessage("Export.DeltaCtMean")] = sdResult.DeltaCtMean.ToString("f2");
                    newRow[I18nHelper.GetMessage("Export.DeltaCtSD")] = sdResult.DeltaCtSD.ToString("f2");
                    newRow[I18nHelper.GetMessage("Export.DeltaDeltaCt")] = sdResult.DeltaDeltaCt.ToString("f2");
                }
                else
                {
                    newRow[I18nHelper.GetMessage("Export.CtMean")] = ctSc.CtMean.ToString("f2");
                    newRow[I18nHelper.GetMessage("Export.CtSD")] = ctSc.CtSD.ToString("f2");
                    // Normalized quantities use ConcentrationHelper formatting rather than two
                    // fixed decimals.
                    newRow[I18nHelper.GetMessage("Export.NormalizedQuantityMean")] = ConcentrationHelper.Format(sdResult.NormalizedQuantityMean);
                    newRow[I18nHelper.GetMessage("Export.NormalizedQuantityStdDev")] = ConcentrationHelper.Format(sdResult.NormalizedQuantityStdDev);
                }

                newRow[I18nHelper.GetMessage("Export.Avg")] = sdResult.Avg.ToString("f2");
                newRow[I18nHelper.GetMessage("Export.Max")] = sdResult.Max.ToString("f2");
                newRow[I18nHelper.GetMessage("Export.Min")] = sdResult.Min.ToString("f2");
                dt.Rows.Add(newRow);
            }

            return dt;
        }

        /// <summary>
        /// Writes the HRM raw table with no column formats; the values are already two-decimal
        /// text.
        /// </summary>
        private void ExportHRMRaw(ExcelHelper eh)
        {
            logger.Debug("ExportHRMRaw called.");

            int origTop = 1;
            int origLeft = 1;
            DataTable dt = createHRMRawAnaysisResultTable();

            var dfd = new Dictionary<int, string>();

            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.HRMRaw), true);
            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        private void ExportHRMRaw()
        {
            DataTable dt = createHRMRawAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.HRMRaw);
            DataTable.Add(dt);
        }

        /// <summary>
        /// Produces one row per temperature point of each well's HRM result, for every used
        /// channel. Each row holds the well name, the HRM temperature, and the melt result's
        /// intensity and derivative at the same index. The melt per-well arrays must be at least as
        /// long as TempData, and a melt assay result must exist whenever an HRM result does.
        /// </summary>
        private DataTable createHRMRawAnaysisResultTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.Temperature"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.Fluorescence"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.Derivative"));


            var strippedArrangedWells = GetArrangedWells();

            var channels = _exper.GetPlateUsedChannels();

            DataRow newRow;

            foreach (var well in strippedArrangedWells)
            {
                foreach (var channel in channels) //依次导出孔中存在的荧光
                {
                    var channelIdx = channel - 1;
                    // Only the first assay task on the channel counts; a channel without a task in
                    // this well is skipped.
                    var task = well.FindAssayTasks(x => x.ChannelIndex == channelIdx).FirstOrDefault();
                    var aTask = well.FindAssayTasks(x => x.ChannelIndex == channelIdx).FirstOrDefault();

                    if (task != null)
                    {
                        // Both results are looked up by the same detector name and channel, so the
                        // melt and HRM curves belong to the same assay.
                        var ar = _exper.Analysis.Result.MeltResult.AssayResults.Find(aTask.Detector.Name, channelIdx); //获取满足荧光和孔的熔解结果
                        var harAResult = _exper.Analysis.Result.HRMResult.AssayResults.Find(aTask.Detector.Name,
                            channelIdx);
                        if (harAResult != null)
                        {
                            // The per-well melt result must exist whenever the HRM one does,
                            // because its arrays are read without a check.
                            var mwr = ar.WcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);
                            var harMwr = harAResult.HRMWcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);
                            // Without an HRM per-well result the well adds no rows for this
                            // channel.
                            if (harMwr != null)
                                for (int i = 0; i < harMwr.TempData.Count(); i++) //依次导出荧光数据
                                {
                                    newRow = dt.NewRow();
                                    newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;

                                    if (!well.Omit)
                                    {
                                        newRow[I18nHelper.GetMessage("Export.HRM.Temperature")] =
                                            harMwr.TempData[i].ToString("f2"); //记录温度
                                        newRow[I18nHelper.GetMessage("Export.HRM.Fluorescence")] =
                                            mwr.Intensities[i].ToString("f2"); //记录原始荧光值
                                        newRow[I18nHelper.GetMessage("Export.HRM.Derivative")] =
                                            mwr.Derivatives[i].ToString("f2"); //记录一阶导数

                                    }
                                    else
                                    {
                                        newRow[I18nHelper.GetMessage("Export.HRM.Temperature")] = null;
                                        newRow[I18nHelper.GetMessage("Export.HRM.Fluorescence")] = null;
                                        newRow[I18nHelper.GetMessage("Export.HRM.Derivative")] = null;
                                    }
                                    dt.Rows.Add(newRow);
                                }
                        }
                    }
                }
            }

             return dt;
        }
       

        private void ExportHRMAligned(ExcelHelper eh)
        {
            logger.Debug("ExportHRMAligned called.");

            int origTop = 1;
            int origLeft = 1;
            DataTable dt = createHRMAliAnaysisResultTable();

            var dfd = new Dictionary<int, string>();

            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.HRMAligned), true);
            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        private void ExportHRMAligned()
        {
            DataTable dt = createHRMAliAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.HRMAligned);
            DataTable.Add(dt);
        }
        
        /// <summary>
        /// Produces one row per temperature point, up to the shorter of TempData and AlignedData.
        /// The continue drops points past the end of the aligned data.
        /// </summary>
        private DataTable createHRMAliAnaysisResultTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.Temperature"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.AlignedFlu"));

            var strippedArrangedWells = GetArrangedWells();

            var channels = _exper.GetPlateUsedChannels();

            DataRow newRow;

            foreach (var well in strippedArrangedWells)
            {
                foreach (var channel in channels)   //依次导出孔中存在的荧光
                {
                    var channelIdx = channel - 1;
                    var task = well.FindAssayTasks(x => x.ChannelIndex == channelIdx).FirstOrDefault();

                    if (task != null)
                    {
                        // No melt result is needed here; only the HRM result is read.
                        var harAResult = _exper.Analysis.Result.HRMResult.AssayResults.Find(task.Detector.Name, channelIdx);
                        if (harAResult != null)
                        {
                            var harMwr = harAResult.HRMWcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);
                            if (harMwr != null)
                            for (int i = 0; i < harMwr.TempData.Count(); i++)  //依次导出荧光数据
                            {
                                // Keeps the index within AlignedData when it is shorter than
                                // TempData.
                                if (i >= harMwr.AlignedData.Count()) continue;
                                newRow = dt.NewRow();
                                newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;

                                if (!well.Omit)
                                {

                                    newRow[I18nHelper.GetMessage("Export.HRM.Temperature")] =
                                        harMwr.TempData[i].ToString("f2"); //记录温度
                                    newRow[I18nHelper.GetMessage("Export.HRM.AlignedFlu")] =
                                        harMwr.AlignedData[i].ToString("f2"); //记录校准后荧光值

                                }
                                else
                                {
                                    newRow[I18nHelper.GetMessage("Export.HRM.Temperature")] = null;
                                    newRow[I18nHelper.GetMessage("Export.HRM.AlignedFlu")] = null;

                                }
                                dt.Rows.Add(newRow);
                            }

                        }
                    }
                }
            }

             return dt;
        }


        private void ExportHRMDifference(ExcelHelper eh)
        {
            logger.Debug("ExportHRMDifference called.");

            int origTop = 1;
            int origLeft = 1;
            DataTable dt = createHRMDifAnaysisResultTable();

            var dfd = new Dictionary<int, string>();

            eh.AddWorksheet(I18nHelper.GetEnumText(ExperExportItems.HRMDifference), true);
            eh.DataTableToExcel(dt, origTop, origLeft, delCol: true, decimalFormatDict: dfd);
            eh.FreezePanes("A2");
        }
        private void ExportHRMDifference()
        {
            DataTable dt = createHRMDifAnaysisResultTable();
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.HRMDifference);
            DataTable.Add(dt);
        }

        /// <summary>
        /// Same layout as the aligned table, with the difference curve. Rows stop at the shorter of
        /// TempData and DifferenceData.
        /// </summary>
        private DataTable createHRMDifAnaysisResultTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(I18nHelper.GetMessage("Export.Well"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.Temperature"));
            dt.Columns.Add(I18nHelper.GetMessage("Export.HRM.Difference"));

            var strippedArrangedWells = GetArrangedWells();

            var channels = _exper.GetPlateUsedChannels();

            DataRow newRow;

            foreach (var well in strippedArrangedWells)
            {
                foreach (var channel in channels) //依次导出孔中存在的荧光
                {
                    var channelIdx = channel - 1;
                    var task = well.FindAssayTasks(x => x.ChannelIndex == channelIdx).FirstOrDefault();

                    if (task != null)
                    {
                        var harAResult = _exper.Analysis.Result.HRMResult.AssayResults.Find(task.Detector.Name, channelIdx);
                        if (harAResult != null)
                        {
                            var harMwr = harAResult.HRMWcResults.FirstOrDefault(x => x.WellIndex == well.WellIndex);
                            if (harMwr != null)
                            for (int i = 0; i < harMwr.TempData.Count(); i++) //依次导出荧光数据
                            {
                                if (i >= harMwr.DifferenceData.Count()) continue;
                                newRow = dt.NewRow();
                                newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;

                                if (!well.Omit)
                                {
                                    newRow[I18nHelper.GetMessage("Export.HRM.Temperature")] =
                                        harMwr.TempData[i].ToString("f2"); //记录温度
                                    newRow[I18nHelper.GetMessage("Export.HRM.Difference")] =
                                        harMwr.DifferenceData[i].ToString("f2"); //记录差异密度
                                }
                                else
                                {
                                    newRow[I18nHelper.GetMessage("Export.HRM.Temperature")] = null;
                                    newRow[I18nHelper.GetMessage("Export.HRM.Difference")] = null;
                                }
                                dt.Rows.Add(newRow);
                            }

                        }
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Each of these stage-path writers builds one table and writes it as its own workbook into
        /// filePath, named after the experiment and the localized item.
        /// </summary>
        private void ExportAllelicDisResults()
        {
            DataTable dt = createAllelicDisResultsTable();
            // The experiment name is used as stored; any clean-up of the file name is left to
            // NPOIHelper.
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.AllelicDiscrimination);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Produces one row per detector task of each arranged well: well name, sample ID, both
        /// allele Ct values, and the localized genotype from the well's SNP result. Type is always
        /// empty. The first column is added with an empty name, and no cell fills it.
        /// </summary>
        private DataTable createAllelicDisResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Well"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.Ct1"),
                I18nHelper.GetMessage("Export.Ct2"),
                I18nHelper.GetMessage("Export.Call"),
                I18nHelper.GetMessage("Export.Type")
            };
            var dataTable = new DataTable();
            // The unnamed first column is added before the headers, so every header sits one
            // column to the right.
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            var wells = GetArrangedWells();
            foreach (var well in wells)
            {
                foreach (var detectorTask in well.Tasks)
                {
                    var newRow = dataTable.NewRow();
                    newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;
                    if (!string.IsNullOrEmpty(well.SampleId))
                    {
                        newRow[I18nHelper.GetMessage("Export.Sample")] = well.SampleId;
                    }
                    // One SNP result per well, so every detector row of a well shows the same
                    // values.
                    var res = getSnpWdResult(well.WellIndex);
                    if (res != null)
                    {
                        if (!well.Omit)
                        {
                            // Same "-" rule as the SNP table: values that show as "0" with up to
                            // two decimals are replaced by a dash.
                            if (res.Data[0].ToString("0.##") == "0")
                                newRow[I18nHelper.GetMessage("Export.Ct1")] = "-";
                            else
                                newRow[I18nHelper.GetMessage("Export.Ct1")] = res.Data[0].ToString("f2");
                            if (res.Data[1].ToString("0.##") == "0")
                                newRow[I18nHelper.GetMessage("Export.Ct2")] = "-";
                            else
                                newRow[I18nHelper.GetMessage("Export.Ct2")] = res.Data[1].ToString("f2");
                        }
                        else
                        {
                            newRow[I18nHelper.GetMessage("Export.Ct1")] =null;
                            newRow[I18nHelper.GetMessage("Export.Ct2")] = null;
                        }
                        
                    }
                    // Without an SNP result, both Ct cells and the call stay empty.
                    if (res != null)
                        newRow[I18nHelper.GetMessage("Export.Call")] = EnumHelper.GetLocalizationString(res.Genotype);
                    newRow[I18nHelper.GetMessage("Export.Type")] = string.Empty;
                    dataTable.Rows.Add(newRow);
                }
            }

            return dataTable;
        }

        private void ExportEndPointResults()
        {
            DataTable dt = createEndPointResultsTable();
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.EndPoint);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Produces one row per assay task with well, dye, task name and sample ID. EndRFU is
        /// always empty, and Call shows the well's SNP genotype when a result exists.
        /// </summary>
        private DataTable createEndPointResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Well"),
                I18nHelper.GetMessage("Export.Fluor"),
                I18nHelper.GetMessage("Export.Content"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.EndRFU"),
                I18nHelper.GetMessage("Export.Call")
                
            };
            var dataTable = new DataTable();
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            var wells = GetArrangedWells();
            foreach (var well in wells)
            {
                // Looked up once per well and shared by all its rows.
                var res = getSnpWdResult(well.WellIndex);
                foreach (var detectorTask in well.Tasks)
                {
                    foreach(var assayTask in detectorTask.AssayTasks)
                    {
                        var assay = assayTask.Assay;
                        var newRow = dataTable.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;
                        newRow[I18nHelper.GetMessage("Export.Fluor")] = assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Content")] = assayTask.TaskName;
                        newRow[I18nHelper.GetMessage("Export.Sample")] = well.SampleId;
                        // Always written as an empty string.
                        newRow[I18nHelper.GetMessage("Export.EndRFU")] = string.Empty;
                        if(res!=null)
                            newRow[I18nHelper.GetMessage("Export.Call")] = EnumHelper.GetLocalizationString(res.Genotype);

                        dataTable.Rows.Add(newRow);
                    }

                }
            }

            return dataTable;
        }

        private void ExportGeneExpressionResults()
        {
            DataTable dt = createGeneExpressionResultsTable();
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.GeneExpression);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Returns only the header columns; no rows are added.
        /// </summary>
        private DataTable createGeneExpressionResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Target"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.Ctrl"),
                I18nHelper.GetMessage("Export.Expression"),
                I18nHelper.GetMessage("Export.ExpressionSEM"),
                I18nHelper.GetMessage("Export.CorrectedExpressionSEM"),
                I18nHelper.GetMessage("Export.MeanCt"),
                I18nHelper.GetMessage("Export.CtSEM")
            };
            var dataTable = new DataTable();
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            return dataTable;
        }
        
        /// <summary>
        /// Builds one table per dye used in the arranged wells, from the detectors that use that
        /// dye. The dye names go to RenderToExcel together with the tables.
        /// </summary>
        private void ExportMeltAmpResults()
        {
            var dataTables = new List<DataTable>();
            // Each dye also names its table through TableName in the builder.
            var assayNames = GetDyeName();
            foreach (var assayName in assayNames)
            {
                var detectorNames = GetDetectorNames(assayName);
                var dataTable = createMeltAmpResultsTable(assayName, detectorNames);
                dataTables.Add(dataTable);
            }
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.MeltAmp);
            NPOIHelper np = new NPOIHelper();
            // Tables and dye names are passed in the same order.
            np.RenderToExcel(dataTables, name, assayNames, filePath);
        }

        /// <summary>
        /// Builds a curve table for one dye: a blank first column, the temperature, then one column
        /// per plate well that holds a task with that dye. Each row is one intensity index, and
        /// each well column holds that well's intensity at that index.
        /// </summary>
        private DataTable createMeltAmpResultsTable(string detector,List<string> detectorNames)
        {
            var dataTable = new DataTable();
            dataTable.TableName = detector;
            dataTable.Columns.Add(string.Empty);
            dataTable.Columns.Add(I18nHelper.GetMessage("Export.AmpTemperature"));


            // Wells are taken in plate order, not arranged order, and the empty-well filter does
            // not apply. A well with two detector tasks using the dye would add its name twice,
            // which throws DuplicateNameException.
            foreach (var item in _exper.Plate.Wells)
            {
                if (item.Tasks.Count > 0)
                {
                    foreach (var task in item.Tasks)
                    {
                        if (task.Assays.Where(x => x.DyeName == detector).Count() > 0)
                            dataTable.Columns.Add(item.Name);
                    }
                }

            }

            // The channel comes from the last detector that has an assay with this dye, because
            // break leaves only the assay loop. With no such assay the channel stays 0.
            int channelIndex = 0;
            foreach (var detector1 in _exper.Detectors)
            {
                for (int i = 0; i < detector1.Assays.Count; i++)
                {
                    if (detector1.Assays[i].DyeName == detector)
                    {
                        channelIndex = detector1.Assays[i].ChannelIndex;
                        break;
                    }
                }
            }

            // Melt results on that channel for the detectors using the dye. The loop below needs
            // at least one, each with at least one per-well result.
            var WcResults = _exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == channelIndex && detectorNames.Contains(x.DetectorName)).ToList();

            // The temperature step is the StepTemp of the last step of the melt stage chosen by
            // the stage export. StepTemp must have a value there, because reading Value of an
            // empty nullable throws InvalidOperationException.
            double StepTemp = 0;
            if (_exper.Program.Stages[meltStageIdx].StageType == RunStageType.Melting)
                StepTemp = _exper.Program.Stages[meltStageIdx].Steps.Last().StepTemp.Value;

            double StartTemp = 0;

            // The first well of the first result sets the row count. The temperature cell is
            // rewritten for every well, so it shows the last well's StartTemp plus the accumulated
            // step. Example: StartTemp 60 with step 0.5 gives 61.00 in the third row.
            for (int i = 0; i < WcResults[0].WcResults[0].Intensities.Count(); i++)
            {
                var newRow = dataTable.NewRow();

                foreach (var assayResult in WcResults)
                {
                    for (int j = 0; j < assayResult.WcResults.Count; j++)
                    {
                        // Each well's own StartTemp is used, so wells that start at different
                        // temperatures overwrite each other's temperature cell.
                        newRow[I18nHelper.GetMessage("Export.AmpTemperature")] = (assayResult.WcResults[j].StartTemp + StartTemp).ToString("f2");
                        // Each result's well must exist and have a column above; otherwise the
                        // name lookup or the cell assignment throws.
                        string wellName = _exper.Plate.Wells.Where(x => x.WellIndex == assayResult.WcResults[j].WellIndex).FirstOrDefault().Name;

                        var well = _exper.Plate.Wells.Where(x => x.WellIndex == assayResult.WcResults[j].WellIndex).FirstOrDefault();

                        if (well != null && !well.Omit)
                            newRow[wellName] = assayResult.WcResults[j].Intensities[i];
                        else
                            newRow[wellName] = null;
                    }
                }
                // Accumulated after each row, so row n shows StartTemp plus n - 1 steps.
                StartTemp += StepTemp;

                dataTable.Rows.Add(newRow);
            }

            return dataTable;
        }

        /// <summary>
        /// Distinct dye names over every assay task of the arranged wells.
        /// </summary>
        private List<String> GetDyeName()
        {
            var assayNames = new List<string>();
            var wells = GetArrangedWells();

            foreach (var item in wells)
            {
                foreach (var task in item.Tasks)
                {
                    foreach (var task1 in task.AssayTasks)
                    {
                        assayNames.Add(task1.Assay.DyeName);
                    }
                }
            }

            assayNames = assayNames.Distinct().ToList();
            return assayNames;

        }

        /// <summary>
        /// Distinct names of detectors that have an assay task with the given dye in any arranged
        /// well.
        /// </summary>
        private List<String> GetDetectorNames(string dyeName)
        {
            var detectorNames = new List<string>();
            var wells = GetArrangedWells();

            foreach (var item in wells)
            {
                foreach (var task in item.Tasks)
                {
                    foreach (var task1 in task.AssayTasks)
                    {
                        if (task1.Assay.DyeName == dyeName)
                            detectorNames.Add(task.DetectorName);
                    }
                }
            }

            detectorNames = detectorNames.Distinct().ToList();
            return detectorNames;
           
        }


        /// <summary>
        /// Same as the melt amplification export, but builds derivative tables.
        /// </summary>
        private void ExportMeltDerResults()
        {
            var dataTables = new List<DataTable>();
            var assayNames = GetDyeName();
            foreach (var assayName in assayNames)
            {
                var detectorNames = GetDetectorNames(assayName);
                var dataTable = createMeltDerResultsTable(assayName, detectorNames);
                dataTables.Add(dataTable);
            }
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.MeltDer);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dataTables, name, assayNames, filePath);
        }

        private DataTable createMeltDerResultsTable(string detector, List<string> detectorNames)
        {
            var dataTable = new DataTable();
            dataTable.TableName = detector;
            dataTable.Columns.Add(string.Empty);
            dataTable.Columns.Add(I18nHelper.GetMessage("Export.AmpTemperature"));

            foreach (var item in _exper.Plate.Wells)
            {
                if (item.Tasks.Count > 0)
                {
                    foreach (var task in item.Tasks)
                    {
                        if (task.Assays.Where(x => x.DyeName == detector).Count() > 0)
                            dataTable.Columns.Add(item.Name);
                    }
                }

            }


            int channelIndex = 0;
            foreach (var detector1 in _exper.Detectors)
            {
                for (int i = 0; i < detector1.Assays.Count; i++)
                {
                    if (detector1.Assays[i].DyeName == detector)
                    {
                        channelIndex = detector1.Assays[i].ChannelIndex;
                        break;
                    }
                }
            }
            var WcResults = _exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == channelIndex && detectorNames.Contains(x.DetectorName)).ToList();

            double StepTemp = 0;
            if (_exper.Program.Stages[meltStageIdx].StageType == RunStageType.Melting)
                StepTemp = _exper.Program.Stages[meltStageIdx].Steps.Last().StepTemp.Value;

            double StartTemp = 0;

            // The step is a tenth of the melt step, with a floor of 0.1. Example: a step of 0.5
            // gives 0.05, which is raised to 0.1; a step of 2 gives 0.2. Rows follow the
            // derivative count of the first result's first well.
            StepTemp = StepTemp / 10;
            if(StepTemp < 0.1)
                StepTemp = 0.1;

            for (int i = 0; i < WcResults[0].WcResults[0].Derivatives.Count(); i++)
            {
                var newRow = dataTable.NewRow();

                foreach (var assayResult in WcResults)
                {
                    for (int j = 0; j < assayResult.WcResults.Count; j++)
                    {
                        // Same temperature rule as the amplification table, using the reduced
                        // step.
                        newRow[I18nHelper.GetMessage("Export.AmpTemperature")] = (assayResult.WcResults[j].StartTemp + StartTemp).ToString("f2");
                        string wellName = _exper.Plate.Wells.Where(x => x.WellIndex == assayResult.WcResults[j].WellIndex).FirstOrDefault().Name;

                        var well = _exper.Plate.Wells.Where(x => x.WellIndex == assayResult.WcResults[j].WellIndex).FirstOrDefault();

                        if (well != null && !well.Omit)
                            newRow[wellName] = assayResult.WcResults[j].Derivatives[i];
                        else
                            newRow[wellName] = null;
                    }
                }
                StartTemp += StepTemp;

                dataTable.Rows.Add(newRow);
            }

            return dataTable;
        }
        
        /// <summary>
        /// Melting peak table, written as its own workbook into filePath.
        /// </summary>
        private void ExportMeltPeakResults()
        {
            DataTable dt = createMeltPeakResultsTable();
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.MeltingPeaks);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Produces one row per assay task with well, dye, task, target and sample ID, plus peak
        /// cells from the melt result for the task's channel and detector. Both the assay result
        /// and the per-well result are read without a null check, so they must exist. The peak loop
        /// writes the same cells each time, so only the last valid peak remains. Example: with two
        /// peaks, the row shows peak 2's temperature and height.
        /// </summary>
        private DataTable createMeltPeakResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Well"),
                I18nHelper.GetMessage("Export.Fluor"),
                I18nHelper.GetMessage("Export.Content"),
                I18nHelper.GetMessage("Export.Target"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.MeltTemp"),
                I18nHelper.GetMessage("Export.PeakHeight"),
                I18nHelper.GetMessage("Export.BeginTemp"),
                I18nHelper.GetMessage("Export.EndTemp")
            };
            var dataTable = new DataTable();
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            var wells = GetArrangedWells();
            foreach (var well in wells)
            {
                foreach (var detectorTask in well.Tasks)
                {
                    foreach (var assayTask in detectorTask.AssayTasks)
                    {
                        var assay = assayTask.Assay;
                        var newRow = dataTable.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;
                        newRow[I18nHelper.GetMessage("Export.Fluor")] = assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Content")] = assayTask.TaskName;
                        newRow[I18nHelper.GetMessage("Export.Target")] = detectorTask.DetectorName;
                        newRow[I18nHelper.GetMessage("Export.Sample")] = well.SampleId;

                        // Matched by the task's own channel and detector name.
                        var ar = _exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == assayTask.ChannelIndex && x.DetectorName == detectorTask.DetectorName).FirstOrDefault();

                        var mwr = ar.WcResults.Where(x => x.WellIndex == well.WellIndex).FirstOrDefault();
                        // With no valid peak, the peak cells stay empty even for wells in use.
                        for (int i = 0; i < mwr.ValidPeakCount; ++i)
                        {
                            if (!well.Omit)
                            {
                                newRow[I18nHelper.GetMessage("Export.MeltTemp")] = mwr.Peaks[i].Temp.ToString("f2"); ;
                                newRow[I18nHelper.GetMessage("Export.PeakHeight")] = mwr.Peaks[i].Derivative;
                                newRow[I18nHelper.GetMessage("Export.BeginTemp")] = string.Empty;
                                newRow[I18nHelper.GetMessage("Export.EndTemp")] = string.Empty;
                            }
                            else
                            {
                                newRow[I18nHelper.GetMessage("Export.MeltTemp")] =null;
                                newRow[I18nHelper.GetMessage("Export.PeakHeight")] =null;
                                newRow[I18nHelper.GetMessage("Export.BeginTemp")] =null;
                                newRow[I18nHelper.GetMessage("Export.EndTemp")] =null;
                            }
                        }
                        dataTable.Rows.Add(newRow);
                    }
                }

            }

            return dataTable;
        }
        

        private void ExportMeltPlateResults()
        {
            var dataTables = new List<DataTable>();
            var assayNames = GetDyeName();
            foreach (var assayName in assayNames)
            {
                var detectorNames = GetDetectorNames(assayName);
                var dataTable = createMeltPlateResultsTable(assayName, detectorNames);
                dataTables.Add(dataTable);
            }
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.MeltPlate);
            NPOIHelper np = new NPOIHelper();
            // The experiment is passed so the renderer can read plate details for the grid.
            np.RenderPlateToExcel(dataTables, name, assayNames, filePath, _exper);
        }

        /// <summary>
        /// Builds a plate grid for one dye: two blank columns, then columns "1" to ColumnCount.
        /// Each plate row takes four table rows: task names, sample IDs, first peak height and
        /// second peak height. Each row kind keeps its own running index and reads wells with
        /// WellIndex in [index, index + ColumnCount), so WellIndex must run row by row across the
        /// plate.
        /// </summary>
        private DataTable createMeltPlateResultsTable(string detector,List<string> detectorNames)
        {
            var dataTable = new DataTable();
            dataTable.TableName = detector;
            dataTable.Columns.Add(string.Empty);
            dataTable.Columns.Add(string.Empty);
            // Columns are named by the one-based plate column, and cells are addressed by those
            // names.
            for (int i = 1; i <= _exper.Plate.PlateType.ColumnCount; i++)
            {
                dataTable.Columns.Add(i.ToString());
            }
            int contentIndex = 0;
            int sampleIndex = 0;
            int peak1Index = 0;
            int peak2Index = 0;
            // j runs from 1 to 4 * RowCount, and j % 4 cycles through 1, 2, 3, 0. Example with 12
            // columns: j = 1 to 4 read well indices 0 to 11, and j = 5 to 8 read 12 to 23.
            for (int j = 1; j <= _exper.Plate.PlateType.RowCount * 4; j++)
            {
                switch (j % 4)
                {
                    case 1:
                        var newRow1 = dataTable.NewRow();
                        var tasks =new List<DetectorTask> ();
                        int count1 = 1;
                        // The window holds wells with indices from contentIndex up to ColumnCount
                        // further. count1 gives each well found its column in list order.
                        // contentIndex moves on by the number of wells found, which equals
                        // ColumnCount when every index exists.
                        var wells = _exper.Plate.Wells.Where(x => x.WellIndex >= contentIndex && x.WellIndex < contentIndex + _exper.Plate.PlateType.ColumnCount).ToList();
                        foreach (var well in wells)
                        {
                            foreach (var task in well.Tasks)
                            {
                                // Only a task with this dye sets the cell; when a well has several
                                // such tasks, the last one's name remains.
                                var assayTask = task.AssayTasks.Where(x=>x.Assay.DyeName == detector).FirstOrDefault();
                                if (assayTask != null)
                                {
                                    newRow1[(count1).ToString()] = assayTask.TaskName;
                                }
                            }
                            count1++;
                            contentIndex++;
                        }
                        dataTable.Rows.Add(newRow1);
                        break;
                    case 2:
                        var newRow2 = dataTable.NewRow();
                        int count2 = 1;
                        // Same window rule with its own counter, sampleIndex.
                        var wells2 = _exper.Plate.Wells.Where(x => x.WellIndex >= sampleIndex && x.WellIndex < sampleIndex + _exper.Plate.PlateType.ColumnCount).ToList();
                        foreach (var well in wells2)
                        {
                            foreach (var task in well.Tasks)
                            {
                                var assayTask = task.AssayTasks.Where(x => x.Assay.DyeName == detector).FirstOrDefault();
                                if (assayTask != null)
                                {
                                    newRow2[(count2).ToString()] = well.SampleId;
                                }
                            } 
                            count2++;
                            sampleIndex++;
                        }
                        dataTable.Rows.Add(newRow2);
                        break;
                    case 3:
                        var newRow3 = dataTable.NewRow();
                        int count3 = 1;

                        // Same channel rule as the curve tables: the last detector with an assay
                        // of this dye wins, with 0 as the default.
                        int channelIndex = 0;
                        foreach (var detector1 in _exper.Detectors)
                        {
                            for (int i = 0; i < detector1.Assays.Count; i++)
                            {
                                if (detector1.Assays[i].DyeName == detector)
                                {
                                    channelIndex = detector1.Assays[i].ChannelIndex;
                                    break;
                                }
                            }
                        }

                        // Gathers the per-well results of every matching melt assay result, so the
                        // well lookup below covers all of them.
                        MeltWcResultCollection meltWcResults = new MeltWcResultCollection();

                        var WcResults = _exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == channelIndex && detectorNames.Contains(x.DetectorName)).ToList();
                        foreach (var item in WcResults)
                        {
                            meltWcResults.Add(item.WcResults);
                        }

                        // Same window rule with its own counter, peak1Index.
                        var wells31 = _exper.Plate.Wells.Where(x => x.WellIndex >= peak1Index && x.WellIndex < peak1Index + _exper.Plate.PlateType.ColumnCount).ToList();

                        foreach (var well in wells31)
                        {
                            var mwr =  meltWcResults.Where(x=>x.WellIndex == well.WellIndex).FirstOrDefault();
                            // The first peak height is shown only when at least one valid peak
                            // exists; an omitted well gets null instead.
                            if (mwr != null && mwr.ValidPeakCount >= 1)
                            {
                                if (!well.Omit)
                                    newRow3[(count3).ToString()] = mwr.Peaks[0].Derivative;
                                else
                                    newRow3[(count3).ToString()] =null;
                            }
                            // The column counter advances for every well in the window, whether or
                            // not it had a result.
                            count3++;
                            peak1Index++;
                        }
                        dataTable.Rows.Add(newRow3);
                        break;
                    case 0:
                        var newRow4 = dataTable.NewRow();
                        int count4 = 1;
                        int channelIndex1 = 0;
                        foreach (var detector1 in _exper.Detectors)
                        {
                            for (int i = 0; i < detector1.Assays.Count; i++)
                            {
                                if (detector1.Assays[i].DyeName == detector)
                                {
                                    channelIndex1 = detector1.Assays[i].ChannelIndex;
                                    break;
                                }
                            }
                        }

                        MeltWcResultCollection meltWcResults1 = new MeltWcResultCollection();
                        var WcResults1 = _exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == channelIndex1 && detectorNames.Contains(x.DetectorName)).ToList();
                        foreach (var item in WcResults1)
                        {
                            meltWcResults1.Add(item.WcResults);
                        }

                        var wells4 = _exper.Plate.Wells.Where(x=>x.WellIndex >= peak2Index && x.WellIndex < peak2Index + _exper.Plate.PlateType.ColumnCount).ToList();

                        foreach (var well in wells4)
                        {
                            var mwr = meltWcResults1.Where(x => x.WellIndex == well.WellIndex).FirstOrDefault();
                            // The second-peak row needs at least two valid peaks; otherwise the
                            // cell stays empty.
                            if (mwr != null && mwr.ValidPeakCount >= 2)
                            {
                                if (!well.Omit)
                                    newRow4[(count4).ToString()] = mwr.Peaks[1].Derivative;
                                else
                                    newRow4[(count4).ToString()] =null;
                            }
                            count4++;
                            peak2Index++;
                        }
                        dataTable.Rows.Add(newRow4);
                        break;
                }
            }
            return dataTable;
        }
        
        private void ExportMeltSummaryResults()
        {
            DataTable dt = createMeltSummaryResultsTable();
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.MeltSummary);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Same rows as the peak table, without the target. MeltTemp keeps only the last valid
        /// peak's temperature and stays empty when the well has no valid peak. The melt results
        /// must exist for every task, because they are read without a null check.
        /// </summary>
        private DataTable createMeltSummaryResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Well"),
                I18nHelper.GetMessage("Export.Fluor"),
                I18nHelper.GetMessage("Export.Content"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.MeltTemp"),
            };
            var dataTable = new DataTable();
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            var wells = GetArrangedWells();
            foreach (var well in wells)
            {
                foreach (var detectorTask in well.Tasks)
                {
                    foreach (var assayTask in detectorTask.AssayTasks)
                    {
                        var assay = assayTask.Assay;
                        var newRow = dataTable.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;
                        newRow[I18nHelper.GetMessage("Export.Fluor")] = assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Content")] = assayTask.TaskName;
                        newRow[I18nHelper.GetMessage("Export.Sample")] = well.SampleId;

                        // Matched by the task's own channel and detector name, as in the peak
                        // table.
                        var ar = _exper.Analysis.Result.MeltResult.AssayResults.Where(x => x.ChannelIndex == assayTask.ChannelIndex && x.DetectorName == detectorTask.DetectorName).FirstOrDefault();

                        var mwr = ar.WcResults.Where(x => x.WellIndex == well.WellIndex).FirstOrDefault();
                        // Each pass overwrites MeltTemp, so the last valid peak wins.
                        for (int i = 0; i < mwr.ValidPeakCount; ++i)
                        {
                            if (!well.Omit)
                                newRow[I18nHelper.GetMessage("Export.MeltTemp")] = mwr.Peaks[i].Temp.ToString("f2");
                            else
                                newRow[I18nHelper.GetMessage("Export.MeltTemp")] =null;
                    
                        }
                        dataTable.Rows.Add(newRow);
                    }
                }

            }

            return dataTable;
        }

        /// <summary>
        /// Builds one intensity table per dye, with no detector filter. Which wells show values
        /// depends on the dye stored with each fluorescence line.
        /// </summary>
        private void ExportQuanAmpResults()
        {
            var dataTables = new List<DataTable>();
            var assayNames = GetDyeName();
            foreach (var assayName in assayNames)
            {
                var dataTable = createQuanAmpResultsTable(assayName);
                dataTables.Add(dataTable);
            }
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.QuanAmp);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dataTables, name, assayNames, filePath);
        }

        /// <summary>
        /// Builds an amplification table for one dye: a blank column, the cycle number counted from
        /// 1, and one column per plate well that holds a task with that dye. Intensities come from
        /// getAnyData for the dye's channel.
        /// </summary>
        private DataTable createQuanAmpResultsTable(string detector)
        {
            var dataTable = new DataTable();
            dataTable.TableName = detector;
            dataTable.Columns.Add(string.Empty);
            dataTable.Columns.Add(I18nHelper.GetMessage("Export.Cycle"));


            foreach (var item in _exper.Plate.Wells)
            {
                if (item.Tasks.Count > 0)
                {
                    foreach (var task in item.Tasks)
                    {
                        if (task.Assays.Where(x => x.DyeName == detector).Count() > 0)
                            dataTable.Columns.Add(item.Name);
                    }
                }
                
            }

            int channelIndex = 0;
            foreach (var detector1 in _exper.Detectors)
            {
                for(int i = 0; i < detector1.Assays.Count; i ++)
                {
                    if(detector1.Assays[i].DyeName == detector)
                    {
                        channelIndex = detector1.Assays[i].ChannelIndex;
                        break;
                    }
                }
            }

            // getAnyData returns null when there are no intensities. The table then keeps only its
            // header columns.
            ObservableCollection<SingleFlrLine>[,] anyData = getAnyData(_exper);
            if (anyData == null)
                return dataTable;

            int count = 0;
            // count is the length of the longest intensity list over all wells on the channel.
            // channelIndex must be below 8, the first dimension of anyData.
            for (int i = 0; i < _exper.Plate.PlateType.WellCount; ++i)
            {
                if (anyData[channelIndex, i] != null)
                    if (count < anyData[channelIndex, i].Count)
                        count = anyData[channelIndex, i].Count;
            }

            // Cycle numbers are one-based, and index i - 1 reads the matching entry.
            for (int i = 1; i <= count; ++i)
            {
                var newRow = dataTable.NewRow();
                newRow[I18nHelper.GetMessage("Export.Cycle")] = i.ToString();

                for (int j = 0; j < _exper.Plate.PlateType.WellCount; ++j)
                {
                    // Only wells whose list reaches count are written; a shorter list leaves that
                    // well's cells empty for every cycle.
                    if (anyData[channelIndex, j] != null && anyData[channelIndex, j].Count >= count)
                    {
                        var flrLine = anyData[channelIndex, j][i - 1];
                        // DetectorName holds the dye name set by createSingleFlrLine, so this
                        // compares a dye with a dye. The column name comes from the line's
                        // WellIndex, while the omit flag is read from Plate.Wells[j] by position.
                        if (flrLine != null && flrLine.DetectorName ==detector)
                        {
                            string name = _exper.Plate.Wells.Where(x => x.WellIndex == flrLine.WellIndex).FirstOrDefault().Name;
                            if (!_exper.Plate.Wells[j].Omit)
                                newRow[name] = flrLine.Intensity;
                            else
                                newRow[name] = null;
                        }
                    }
                }
                dataTable.Rows.Add(newRow);
            }
            return dataTable;
        }

        /// <summary>
        /// Builds an 8-by-WellCount grid of fluorescence lines from the analysis Ct data, with null
        /// wherever GetIntensities returns null.
        /// </summary>
        private ObservableCollection<SingleFlrLine>[,] getAnyData(Experiment exp)
        {
            // The emptiness check looks only at the whole intensity collection, not at single
            // channels.
            var anyIntensities = _exper.Analysis.CtData.Intensities;
            if (anyIntensities.Count == 0)
            {
                return null;
            }
            // Grid size is fixed at 8 channels, whatever the plate uses.
            int maxChannelCount = 8;
            int wellCount = _exper.Plate.PlateType.WellCount;
            ObservableCollection<SingleFlrLine>[,] values
                = new ObservableCollection<SingleFlrLine>[maxChannelCount, wellCount];
            for (int c = 0; c < maxChannelCount; ++c)
            {
                for (int w = 0; w < wellCount; ++w)
                {
                    // Channel and well are zero-based here.
                    double[] temp = _exper.Analysis.CtData.GetIntensities(c, w);
                    if (temp != null)
                    {
                        values[c, w] = createSingleFlrLine(c, w, temp);
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Wraps each intensity of one channel and well as a line with a zero-based cycle index.
        /// The dye name comes from the first assay task on the channel in the last detector task
        /// that has one, because break leaves only the inner loop. It is null when there is none.
        /// The well must exist in the plate.
        /// </summary>
        private ObservableCollection<SingleFlrLine> createSingleFlrLine(int c, int w, double[] data)
        {
            ObservableCollection<SingleFlrLine> lines
                = new ObservableCollection<SingleFlrLine>();
            // Found by WellIndex; its Tasks are read without a null check.
            Well well = this._exper.Plate.Wells.FirstOrDefault(x => x.WellIndex == w);
            string t = null;
            foreach (DetectorTask dt in well.Tasks)
            {
                foreach (AssayTask at in dt.AssayTasks)
                {
                    if (at.ChannelIndex == c)
                    {
                        t = at.Assay.DyeName;
                        break;
                    }
                }
            }
            for (int i = 0; i < data.Length; ++i)
            {
                double value = data[i];
                SingleFlrLine line = new SingleFlrLine();
                line.ChannelIndex = c;
                line.Intensity = value;
                // The byte cast wraps in the default unchecked context, so a 257th value would get
                // cycle index 0.
                line.CycleIndex = (byte)i;
                line.DetectorName = t;
                line.WellIndex = well.WellIndex;
                lines.Add(line);
            }
            return lines;
        }

        
        private void ExportQuanCtResults()
        {
            DataTable dt = createtQuanCtResultsTable();
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.QuanCt);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Produces one row per assay task. ThresholdCycleCt is set to an empty string, or to null
        /// for omitted wells. The mean and SD of the replicate group appear, rounded to two
        /// decimals, only when they are positive. GetWcResult must return a result, because it is
        /// read without a null check.
        /// </summary>
        private DataTable createtQuanCtResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Well"),
                I18nHelper.GetMessage("Export.Fluor"),
                I18nHelper.GetMessage("Export.Content"),
                I18nHelper.GetMessage("Export.Target"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.ThresholdCycleCt"),
                I18nHelper.GetMessage("Export.MeanCt"),
                I18nHelper.GetMessage("Export.DevCt")
            };
            var dataTable = new DataTable();
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            var wells = GetArrangedWells();
            foreach (var well in wells)
            {
                foreach (var detectorTask in well.Tasks)
                {
                    foreach (var assayTask in detectorTask.AssayTasks)
                    {
                        var assay = assayTask.Assay;
                        var newRow = dataTable.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;
                        newRow[I18nHelper.GetMessage("Export.Fluor")] = assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Content")] = assayTask.TaskName;
                        newRow[I18nHelper.GetMessage("Export.Target")] = detectorTask.DetectorName;
                        newRow[I18nHelper.GetMessage("Export.Sample")] = well.SampleId;

                        // With no analysis result, only the well, dye, task, target and sample
                        // cells are filled.
                        var result = _exper.Analysis.Result;
                        if (result != null)
                        {
                             CtWcResult wcResult = result.GetWcResult(well.WellIndex, assay.ChannelIndex);
                            int countOfBiggerThanZero = result.WcResults.Where(w => w.Concentration > 0).Count();

                            CtScResult scResult = _exper.GetCtScResult(wcResult);
                            if (scResult != null)
                            {
                                if (!well.Omit)
                                {
                                    // Always an empty string for wells in use.
                                    newRow[I18nHelper.GetMessage("Export.ThresholdCycleCt")] = string.Empty;
                                    if (scResult.CtMean > 0)
                                        newRow[I18nHelper.GetMessage("Export.MeanCt")] =
                                            Math.Round(scResult.CtMean, 2);
                                    if (scResult.CtSD > 0)
                                        newRow[I18nHelper.GetMessage("Export.DevCt")] =
                                            Math.Round(scResult.CtSD, 2);
                                }
                                else
                                {
                                    newRow[I18nHelper.GetMessage("Export.ThresholdCycleCt")] = null;
                                    if (scResult.CtMean > 0)
                                        newRow[I18nHelper.GetMessage("Export.MeanCt")] =
                                            null;
                                    if (scResult.CtSD > 0)
                                        newRow[I18nHelper.GetMessage("Export.DevCt")] =
                                            null;
                                }
                            }
                        }
                        dataTable.Rows.Add(newRow);
                    }

                }


            }

            return dataTable;
        }

        private void ExportQuanPlateResults()
        {
            var dataTables = new List<DataTable>();
            var assayNames = GetDyeName();
            foreach (var assayName in assayNames)
            {
                var detectorNames = GetDetectorNames(assayName);
                var dataTable = createQuanPlateResultsTable(assayName, detectorNames);
                dataTables.Add(dataTable);
            }
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.QuanPlate);
            NPOIHelper np = new NPOIHelper();
            // Same renderer as the melt plate grid, with three rows per plate row instead of four.
            np.RenderPlateToExcel(dataTables, name, assayNames, filePath, _exper);
        }

        /// <summary>
        /// Plate grid with three table rows per plate row: task names, sample IDs and Ct. The Ct
        /// row uses Ct results on the dye's channel whose replicate group belongs to one of the
        /// dye's detectors. Ct is rounded to two decimals with default formatting, so 31.5 shows as
        /// "31.5". Windows follow the same running-index rule as the melt grid.
        /// </summary>
        private DataTable createQuanPlateResultsTable(string detector,List<string> detectorNames)
        {
            var dataTable = new DataTable();
            dataTable.TableName = detector;
            dataTable.Columns.Add(string.Empty);
            dataTable.Columns.Add(string.Empty);
            for (int i = 1; i <= _exper.Plate.PlateType.ColumnCount; i++)
            {
                dataTable.Columns.Add(i.ToString());
            }
            int contentIndex = 0;
            int sampleIndex = 0;
            int ctIndex = 0;
            for (int j = 1; j <= _exper.Plate.PlateType.RowCount * 3; j++)
            {
                // j % 3 cycles through 1, 2, 0 for the task, sample and Ct rows.
                switch (j % 3)
                {
                    case 1:
                        var newRow1 = dataTable.NewRow();
                        int count1 = 1;
                        var wells = _exper.Plate.Wells.Where(x => x.WellIndex >= contentIndex && x.WellIndex < contentIndex + _exper.Plate.PlateType.ColumnCount).ToList();
                        foreach (var well in wells)
                        {
                            foreach (var task in well.Tasks)
                            {
                                var assayTask = task.AssayTasks.Where(x => x.Assay.DyeName == detector).FirstOrDefault();
                                if (assayTask != null)
                                {
                                    newRow1[(count1).ToString()] = assayTask.TaskName;
                                }
                            }
                            count1++;
                            contentIndex++;
                        }
                        dataTable.Rows.Add(newRow1);
                        break;
                    case 2:
                        var newRow2 = dataTable.NewRow();
                        int count2 = 1;
                        var wells2 = _exper.Plate.Wells.Where(x => x.WellIndex >= sampleIndex && x.WellIndex < sampleIndex + _exper.Plate.PlateType.ColumnCount).ToList();
                        foreach (var well in wells2)
                        {
                            foreach (var task in well.Tasks)
                            {
                                var assayTask = task.AssayTasks.Where(x => x.Assay.DyeName == detector).FirstOrDefault();
                                if (assayTask != null)
                                {
                                    newRow2[(count2).ToString()] = well.SampleId;
                                }
                            }
                            count2++;
                            sampleIndex++;
                        }
                        dataTable.Rows.Add(newRow2);
                        break;
                    case 0:
                        var newRow3 = dataTable.NewRow();
                        int count3 = 1;
                        int channelIndex = 0;
                        foreach (var detector1 in _exper.Detectors)
                        {
                            for (int i = 0; i < detector1.Assays.Count; i++)
                            {
                                if (detector1.Assays[i].DyeName == detector)
                                {
                                    channelIndex = detector1.Assays[i].ChannelIndex;
                                    break;
                                }
                            }
                        }

                        CtWcResultCollection aWcResults = new CtWcResultCollection();

                        // All Ct results on the channel, filtered below by detector through their
                        // replicate group.
                        var WcResults = _exper.Analysis.Result.WcResults.Where(x => x.ChannelIndex == channelIndex).ToList();
                        foreach (var item in WcResults)
                        {
                            // A result without a replicate group is left out, so its well shows no
                            // Ct.
                            CtScResult sc = _exper.GetCtScResult(item);
                            if (sc != null && detectorNames.Contains(sc.DetectorName))
                            {
                                aWcResults.Add(item);
                            }
                        }

                        // Same window rule with its own counter, ctIndex.
                        var wells3 = _exper.Plate.Wells.Where(x => x.WellIndex >= ctIndex && x.WellIndex < ctIndex + _exper.Plate.PlateType.ColumnCount).ToList();
                        foreach (var well in wells3)
                        {
                            var cw= aWcResults.Where(x => x.WellIndex == well.WellIndex).FirstOrDefault();
                            if(cw != null)
                            {
                                if (!well.Omit)
                                {
                                    // A Ct of 0 or below leaves the cell empty, for omitted wells
                                    // and wells in use alike.
                                    if (cw.Ct > 0)
                                        newRow3[(count3).ToString()] = Math.Round(cw.Ct, 2).ToString();
                                }
                                else
                                {
                                    if (cw.Ct > 0)
                                        newRow3[(count3).ToString()] = null;
                                }
                            }
                            count3++;
                            ctIndex++;
                        }
                        dataTable.Rows.Add(newRow3);
                        break;
                }
            }
            return dataTable;
        }
       
        private void ExportQuanSummaryResults()
        {
            DataTable dt = createQuanSummaryResultsTable();
            string name = _exper.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.QuanSummary);
            NPOIHelper np = new NPOIHelper();
            np.RenderToExcel(dt, name, filePath);
        }

        /// <summary>
        /// Produces one row per assay task with well, dye, task name, sample ID and the Ct rounded
        /// to two decimals when it is positive. The else binds to the Omit check, so omitted wells
        /// with a positive Ct get null. GetWcResult must return a result for each task.
        /// </summary>
        private DataTable createQuanSummaryResultsTable()
        {
            var headerNames = new List<string>()
            {
                I18nHelper.GetMessage("Export.Well"),
                I18nHelper.GetMessage("Export.Fluor"),
                I18nHelper.GetMessage("Export.Content"),
                I18nHelper.GetMessage("Export.Sample"),
                I18nHelper.GetMessage("Export.QuantCt"),
            };
            var dataTable = new DataTable();
            dataTable.Columns.Add(string.Empty);
            foreach (var headerName in headerNames)
                dataTable.Columns.Add(headerName);
            var wells = GetArrangedWells();
            foreach (var well in wells)
            {
                foreach (var detectorTask in well.Tasks)
                {
                    foreach (var assayTask in detectorTask.AssayTasks)
                    {
                        var assay = assayTask.Assay;
                        var newRow = dataTable.NewRow();
                        newRow[I18nHelper.GetMessage("Export.Well")] = well.Name;
                        newRow[I18nHelper.GetMessage("Export.Fluor")] = assay.DyeName;
                        newRow[I18nHelper.GetMessage("Export.Content")] = assayTask.TaskName;
                        newRow[I18nHelper.GetMessage("Export.Sample")] = well.SampleId;


                        var result = _exper.Analysis.Result;
                        if (result != null)
                        {
                            CtWcResult wcResult = result.GetWcResult(well.WellIndex, assay.ChannelIndex);
                            // The else below belongs to the inner Omit check; a Ct of 0 or below
                            // writes nothing.
                            if (wcResult.Ct > 0)
                                if (!well.Omit)
                                    newRow[I18nHelper.GetMessage("Export.QuantCt")] =
                                        Math.Round(wcResult.Ct, 2).ToString();
                                else
                                    newRow[I18nHelper.GetMessage("Export.QuantCt")] =
                                        null;
                        }

                        dataTable.Rows.Add(newRow);
                    }

                }


            }

            return dataTable;
        }
        
        #region "数据导出接口 (QuanRawData, MeltRawData, CtResults)"
        
        /// <summary>
        /// Looks up a message under the "Export." prefix. SR("Well") reads the same text as
        /// GetMessage("Export.Well").
        /// </summary>
        private static string SR(string key)
        {
            return I18nHelper.GetMessage("Export." + key);
        }

        /// <summary>
        /// Reads one channel and well from the per-channel arrays of a reading; both indices are
        /// zero-based.
        /// </summary>
        private double GetIntensity(RawFlrData flrData, int channelIndex, int wellIndex)
        {
            // The flag comes from the constructor, so every raw sheet of one instance uses the
            // same source array.
            if (_exportNoSmoothData)
            {
                return flrData.RawIntensities[channelIndex][wellIndex];
            }
            else
            {
                return flrData.Intensities[channelIndex][wellIndex];
            }
        }
        #endregion
        
        /// <summary>
        /// Appends one amplification sheet per dye to the sheet list, named by the localized
        /// QuanAmpData label, a dash and the dye. Unlike createQuanAmpResultsTable there is no
        /// blank leading column. Every well with at least i values is written for cycle i, so a
        /// shorter list shows its values and leaves later cycles empty. When there are no
        /// intensities, the header-only table is still appended.
        /// </summary>
        private void ExportQuanAmpResultsData()
        {
            var assayNames = GetDyeName();
            foreach (var assayName in assayNames)
            {
                var dataTable = new DataTable();
                dataTable.TableName = I18nHelper.GetMessage("ExportToExcel.ExperExportItems.QuanAmpData") + "-" +assayName;
                dataTable.Columns.Add(I18nHelper.GetMessage("Export.Cycle"));


                foreach (var item in _exper.Plate.Wells)
                {
                    if (item.Tasks.Count > 0)
                    {
                        foreach (var task in item.Tasks)
                        {
                            if (task.Assays.Where(x => x.DyeName == assayName).Count() > 0)
                                dataTable.Columns.Add(item.Name);
                        }
                    }

                }

                int channelIndex = 0;
                foreach (var detector1 in _exper.Detectors)
                {
                    for (int i = 0; i < detector1.Assays.Count; i++)
                    {
                        if (detector1.Assays[i].DyeName == assayName)
                        {
                            channelIndex = detector1.Assays[i].ChannelIndex;
                            break;
                        }
                    }
                }

                // Rebuilt for each dye from the same analysis data.
                ObservableCollection<SingleFlrLine>[,] anyData = getAnyData(_exper);
                if (anyData == null)
                {
                    this.DataTable.Add(dataTable);
                    continue;
                }
                var stages = _exper.Analysis.Setting.CtSetting.UsedStages;
                int count = 0;
                for (int i = 0; i < _exper.Plate.PlateType.WellCount; ++i)
                {
                    if (anyData[channelIndex, i] != null)
                        if (count < anyData[channelIndex, i].Count)
                            count = anyData[channelIndex, i].Count;
                }

                for (int i = 1; i <= count; ++i)
                {
                    var newRow = dataTable.NewRow();
                    newRow[I18nHelper.GetMessage("Export.Cycle")] = i.ToString();

                    for (int j = 0; j < _exper.Plate.PlateType.WellCount; ++j)
                    {
                        // Each well is written up to its own list length, not only when it reaches
                        // the longest one.
                        if (anyData[channelIndex, j] != null && anyData[channelIndex, j].Count > 0 && i <= anyData[channelIndex, j].Count)
                        {
                            var flrLine = anyData[channelIndex, j][i - 1];
                            if (flrLine != null && flrLine.DetectorName == assayName)
                            {
                                string name = _exper.Plate.Wells.Where(x => x.WellIndex == flrLine.WellIndex).FirstOrDefault().Name;
                                if (!_exper.Plate.Wells[j].Omit)
                                    newRow[name] = flrLine.Intensity;
                                else
                                    newRow[name] = null;
                            }
                        }
                    }
                    dataTable.Rows.Add(newRow);
                }

                this.DataTable.Add(dataTable);
            }
        }


        /// <summary>
        /// One fluorescence value with its channel, well, stage and cycle. The parameterless
        /// constructor leaves every property at its default for createSingleFlrLine to set, and
        /// that method uses a zero-based cycle.
        /// </summary>
        public class SingleFlrLine
        {
            public SingleFlrLine()
            {
            }

            /// <summary>
            /// Copies position data from a raw reading and takes the smoothed intensity. CycleIndex
            /// is stored one-based here (reading cycle 0 becomes 1), unlike the zero-based index
            /// createSingleFlrLine sets.
            /// </summary>
            public SingleFlrLine(RawFlrData rfd,int channelIndex, int wellIndex)
            {
                this.RawFlrData = rfd;
                this.ChannelIndex = channelIndex;
                this.WellIndex = wellIndex;
                // Always the smoothed Intensities array, regardless of the export's raw-data flag.
                this.Intensity = rfd.Intensities[channelIndex][wellIndex];
                this.StageIndex = rfd.StageIndex;
                this.CycleIndex =   (byte)(rfd.CycleIndex + 1);
            }

            public RawFlrData RawFlrData
            {
                get;
                private set;
            }

            public int ChannelIndex
            {
                get;
                set;
            }

            public int WellIndex
            {
                get;
                set;
            }

            public double Intensity
            {
                get;
                set;
            }

            public byte StageIndex
            {
                get;
                set;
            }

            public byte CycleIndex
            {
                get;
                set;
            }
            public int FlrHorIndex
            {
                get;
                set;
            }
            public string DetectorName
            {
                get;
                set;
            }
        }
    }
}
