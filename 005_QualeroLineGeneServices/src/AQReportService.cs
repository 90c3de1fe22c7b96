 /*
  * Supports experiment reports and runs: a bindable per-assay row for the AQ report, small column
  * and template-gain data holders, helpers for the Custom1 report, and an automatic gain adjuster
  * driven by fluorescence readings. The Custom1 helpers read one report.xml from the Custom1
  * config directory and cache the parsed config in the experiment's TempCaches. They use that
  * config to filter templates by SNP detectors and to pass kit names to the printer before the
  * print preview opens. AutoGainService is fed intensities channel by channel. During the first
  * Default.AutoGainCycleCount cycles it records a reference well per sampling channel, and at the
  * end of each of those cycles it recomputes gains and sends any change to the instrument on a
  * background task. AdjustReceivedIntensities then copies later raw data back over those early
  * cycles.
  */
 using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Qualero.LineGene.Reports;
using System.Threading.Tasks;
using Qualero.LineGene.Services.CustomReport201604;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.Services.Reports;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// Row model for one assay in the AQ report, built from the assay, its report item and the
    /// sample's report item. Only IsPrinted raises PropertyChanged; TestItem can be reassigned
    /// without any notification.
    /// </summary>
    public class AqReportAssayModel : INotifyPropertyChanged
    {
        public Assay Assay { get; private set; }
        public Models.AqReportAssayItem AssayReport { get; private set; }
		public ISampleReportItem SampleReport { get; private set; }

        public AqReportAssayModel(Assay assay, Models.AqReportAssayItem assayReport, ISampleReportItem sampleReport)
        {
            Assay = assay;
            AssayReport = assayReport;
			SampleReport = sampleReport;

            // TestItem is the dye name, with the assay name appended in parentheses when one is
            // present, e.g. dye FAM and assay X give FAM(X).
            TestItem = assay.Dye.Name;
            if (!string.IsNullOrEmpty(assay.Name))
                TestItem = string.Format("{0}({1})", TestItem, assay.Name);
        }

        public bool IsPrinted
        {
            get
            {
                return AssayReport.IsPrinted;
            }
            set
            {
                // Writes through to the underlying report item and notifies only on a real change,
                // so assigning the current value raises no event.
                if (AssayReport.IsPrinted == value)
                    return;

                AssayReport.IsPrinted = value;
                OnPropertyChanged("IsPrinted");
            }
        }

        public string TestItem { get; set; }

        public string DetectResult
        {
            get
            {
                // A result of 0 is treated as no result and shows as blank.
                if (AssayReport.DetectResult == 0)
                    return null;

                // Ct values use custom formats that drop trailing zeros and a leading zero, e.g.
                // 23.456 shows as 23.46 under the shimadzu theme and 23.5 otherwise. Other results
                // go through ConcentrationHelper.
                if (AssayReport.IsJudgeByCt)
                {
                    if (AppHelper.CurrentTheme.GetThemeName().Equals("shimadzu"))
                    {
                        return AssayReport.DetectResult.ToString("#.##");
                    }
                    else
                    {
                        return AssayReport.DetectResult.ToString("#.#");
                    }
                }
                else
                {
                    return ConcentrationHelper.Format(AssayReport.DetectResult);
                }
            }
        }

        public string Conclusion
        {
            get
            {
                return AssayReport.Conclusion.GetEnumText();
            }
        }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// Pairs a column's internal name with a display name and a list of distinct select items.
    /// </summary>
    public class SelectableColumn
    {
        public SelectableColumn(string columnName, string localizedName)
        {
            ColumnName = columnName;
            LocalizedName = localizedName;
            SelectItems = new List<string>();
        }

        /// <summary>
        /// Takes the display name from the column definition's localized name.
        /// </summary>
        public SelectableColumn(ColumnDef column)
            : this(column.Name, column.GetLocalizedName())
        {
        }


        public string ColumnName { get; private set; }

        public string LocalizedName
        {
            get;
            set;
        }

        public IList<string> SelectItems { get; private set; }
        public void AddSelectItem(string selectItem)
        {
            // Skips duplicates using exact, case-sensitive string equality and keeps first-seen
            // order.
            if (!SelectItems.Contains(selectItem))
                SelectItems.Add(selectItem);
        }
    }

    /// <summary>
    /// Plain data holder pairing a template's category and name with its gain bytes. It has no
    /// behaviour of its own.
    /// </summary>
    public class TemplateReferenceGain
    {
        public TemplateReferenceGain()
        {
        }

        public string TemplateCategory { get; set; }
        public string TemplateName { get; set; }
        public byte[] Gains { get; set; }
    }

    public static class Custom1ReportHelper
    {
        /// <summary>
        /// True only while report.xml exists in the Custom1 config directory. The check runs on
        /// every read and is not cached.
        /// </summary>
        public static bool IsUsed
        {
            get
            {   
                var configPath = GetCustom1ReportConfigPath();
                return File.Exists(configPath);
            }    
        }

        public static string[] GetTemplateNames(Experiment exper, ref string defaultTemplateName)
        {
            // Starts from all Custom1 template files. A template is kept only if the cached config
            // describes it, at least one of its kit names matches a configured kit, and the SNP
            // detectors of those kits share a name with a detector in the experiment.
            string[] templateNames = ReportConfigHelper.GetTemplateNames(ReportType.Custom1, ref defaultTemplateName);

            var config = GetCustom1ReportConfig(exper);

            templateNames = templateNames.Where(templateName =>
            {
                var template = config.FindTemplateByFileName(templateName);
                if (template == null)
                    return false;


                var kits = template.KitNames
                    .Select(kitName=>config.Kits.FirstOrDefault(kit=>kit.Name==kitName))
                    .Where(kit=>kit!=null)
                    .ToArray();

                // Kit names with no matching kit were dropped above, so a template whose kits are
                // all unknown is excluded here.
                if (kits.Length==0)
                    return false;

                var detectorNames = kits.SelectMany(x => x.Detectors.Where(d => d.DetectorType == CrDetectorType.SNP).Select(d=>d.Name))
                    .Distinct()
                    .ToArray();
                
                if (!exper.Detectors.Any(x => detectorNames.Contains(x.Name)))
                    return false;

                return true;
            }).ToArray();

            // If filtering removed the default, the first remaining template becomes the default,
            // or null when none remain.
            if (!templateNames.Contains(defaultTemplateName))
            {
                defaultTemplateName = templateNames.FirstOrDefault();
            }

            return templateNames;
        }

        public static void Print(Experiment exper, string templateName, bool isPreview)
        {
            // Loads the template file and builds a printer for it. It then hands the template's
            // kit names from the cached config to the value provider before previewing.
            ReportDocument reportTemplate = ReportDocument.Load(ReportConfigHelper.GetTemplatePath(ReportType.Custom1, templateName));
            var printer = new InspectionSheetPrinter(exper, ReportType.Custom1, reportTemplate);

            // The cast expects a Custom1 printer to return a Custom1InspectionSheetValueProvider;
            // any other provider type throws InvalidCastException.
            var valueProvider = (Custom1InspectionSheetValueProvider)printer.GetValueProvider();
            valueProvider.SetKitNames(GetCustom1ReportConfig(exper).FindTemplateByFileName(templateName).KitNames);

            CoolPrintPreviewDialog printPreview = new CoolPrintPreviewDialog
            {
                Document = printer.GetPrintDocument(),
                Size = new Size(860, 640),
                StartPosition = FormStartPosition.CenterParent,
                PageSetupVisible = false
            };
            // The dialog captures errors raised while printing, and they are rethrown here after
            // it closes.
            printPreview.ShowDialog();
            if (printPreview.PrintingException != null)
                throw printPreview.PrintingException;
        }
        
        #region 做成缓存的几个方法
        /// <summary>
        /// Key under which the parsed config is stored in the experiment's TempCaches.
        /// </summary>
        private static readonly string CK_Custom1ReportConfig = "Custom1ReportConfig";
       
        public static CustomReport201604.Custom1ReportConfig GetCustom1ReportConfig(Models.Experiment exper)
        {
            object obj;
            // A cached config is returned directly. report.xml is therefore parsed at most once
            // per experiment, and later edits to the file are not seen by that experiment.
            if (exper.TempCaches.TryGetValue(CK_Custom1ReportConfig, out obj))
            {
                return (CustomReport201604.Custom1ReportConfig)obj;
            }

            var path = GetCustom1ReportConfigPath();
            if (!File.Exists(path))
            {
                // A missing file is an error here, whereas IsUsed simply reports false.
                throw new ApplicationException("Cannot found config file [" + path + "]");
            }

            var config = new CustomReport201604.Custom1ReportConfigReader().Read(path);

            exper.TempCaches[CK_Custom1ReportConfig] = config;

            return config;
        }

        private static string GetCustom1ReportConfigPath()
        {
            var configPath = Path.Combine(ReportConfigHelper.GetConfigDir(ReportType.Custom1), "report.xml");
            return configPath;
        }

        public static string ConvertToNameInReport(CustomReport201604.Custom1ReportConfig config, string kitName, string fieldName)
        {
            // The field lookup ignores case, and an unknown field name is returned unchanged.
            // Otherwise the ${kitName} placeholder is filled in, e.g. NameInReport "${kitName}
            // Result" with kit K1 gives "K1 Result".
            var field = config.Fields.FirstOrDefault(x => x.Name.ToLower() == fieldName.ToLower());
            if (field == null)
                return fieldName;


            return field.NameInReport.Replace("${kitName}", kitName);
        }

        public static string EncodeAqAssayTitle(string detectorName, string dyeName)
        {
            // Joins the two names with a colon; DecodeAqAssayTitle reverses this.
            return detectorName + ":" + dyeName;
        }

        public static void DecodeAqAssayTitle(string title, out string detectorName, out string dyeName)
        {
            // Splits at the last colon, so detector names may contain colons but dye names must
            // not, e.g. "A:B:FAM" gives detector "A:B" and dye "FAM". A title with no colon makes
            // Substring throw ArgumentOutOfRangeException.
            var index = title.LastIndexOf(':');
            detectorName = title.Substring(0, index);
            dyeName = title.Substring(index + 1);
        }

        /// <summary>
        /// 获取所有样本的所有KitResults
        /// </summary>
        public static List<CrSampleKitResult> GetCachedSampleKitResults(Experiment exper)
        {
            // Flattens the cached per-sample kit results across every Custom1 report item, in item
            // order.
            return exper.Report.Custom1Items
                .SelectMany(x => Custom1ReportKitResultHelper.GetCachedSampleKitResults(exper, x.SampleId))
                .ToList();
        }

        #endregion
    }

    /// <summary>
    /// Adjusts channel gains from the intensities read back during the opening cycles of a run. All
    /// state is per instance and tied to the run context given at construction.
    /// </summary>
    public class AutoGainService
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        private readonly IExperimentRunContext _context;
        private readonly Experiment _exper;
        private readonly bool _autoGainEnabled;
        private bool _isAutoGaining = false;
        /// <summary>
        /// Number of completed cycles. A cycle ends when the last sampling channel reports.
        /// </summary>
        private int _autoGainCycleCount = 0;
        /// <summary>
        /// Zero-based sampling channel indexes in the order GetSamplingChannels returns them. The
        /// last one marks the end of a cycle.
        /// </summary>
        private readonly byte[] _samplingChannelIndexes;
        /// <summary>
        /// Reference well and latest intensity for each zero-based channel. ReceivedIntensities
        /// fills the entries and AutoGain reads them; an entry stays null until recorded.
        /// </summary>
        private readonly AutoGainWell[] _autoGainWells;

        public bool IsAutoGaining
        {
            get
            {
                return _isAutoGaining;
            }
        }

		//从0开始
        public bool ReceivedIntensities(int channelIndex, double[] intensities)
        {
            // Returns true only when new gains were computed and sent. Every call is ignored once
            // auto gain is off or if it was never enabled.
            if (!_isAutoGaining)
                return false;

            // Reference wells are recorded only during the first AutoGainCycleCount cycles, and
            // each cycle replaces the channel's previous entry.
            if (_autoGainCycleCount < Default.AutoGainCycleCount)
            {
                logger.Debug("ReceivedIntensities channelIndex={0}, autoGainCycleCount={1}",
                    channelIndex, _autoGainCycleCount);

                short wellIndex = _exper.AutoGainWellIndexes[channelIndex];
                // A negative configured index means the brightest well is picked.
                if (wellIndex < 0)
                {
                    //自动寻找荧光最亮的孔
                    double maxIntensity = intensities.Max();
                    // Counting the wells before the first maximum gives the index of its first
                    // occurrence, e.g. [5, 9, 3, 9] gives well 1.
                    wellIndex = (short)intensities.TakeWhile(x => x < maxIntensity).Count();
                    _autoGainWells[channelIndex] = new AutoGainWell { Intensity = maxIntensity, WellIndex = wellIndex };
                }
                else
                {
                    _autoGainWells[channelIndex] = new AutoGainWell { Intensity = intensities[wellIndex], WellIndex = wellIndex };
                }

                logger.Debug("auto gain well index=" + wellIndex);
            }

            // Gains are recomputed only after the last sampling channel, so every channel of the
            // cycle has reported first.
            if (channelIndex != _samplingChannelIndexes.Last())
                return false;

            // With AutoGainCycleCount 3, AutoGain runs at the end of cycles 1 to 3. When the next
            // cycle ends the count reaches 4, and auto gain switches off for the rest of the run.
            _autoGainCycleCount += 1;
            if (_autoGainCycleCount <= Default.AutoGainCycleCount)
            {
                return AutoGain();
            }
            else
            {
                _isAutoGaining = false;
                return false;
            }
        }

        public AutoGainService(IExperimentRunContext context)
        {
            _context = context;
            _exper = context.Experiment;
            // Sampling channels are one-based, so they are shifted to zero-based bytes for
            // indexing gains and arrays.
            _samplingChannelIndexes = _exper.GetSamplingChannels()
                .Select(x => (byte)(x - 1))
                .ToArray();
            _autoGainEnabled = _exper.Calibration.Gain.GainType == GainType.AutoDetermine
                && ExperimentEditor.CanUseAutoGain(_exper);
            _autoGainWells = new AutoGainWell[AppConsts.ChannelCount];

            // Auto gaining starts active only when the gain type asks for auto determination and
            // the editor allows it.
            _isAutoGaining = _autoGainEnabled;
        }

        private bool AutoGain()
        {
            // Works on a deep copy so the experiment's stored gains remain the baseline for the
            // equality check below.
            var gains = _exper.Calibration.Gain.Gains.DeepClone();
            foreach (var channelIndex in _samplingChannelIndexes)
                gains[channelIndex] = GetNewGain(channelIndex,
                    gains[channelIndex],
                    _autoGainWells[channelIndex].Intensity,
                    _autoGainWells[channelIndex].WellIndex);

            // When no gain changed, nothing is sent.
            if (gains.AreEqual(_exper.Calibration.Gain.Gains))
                return false;

            // The instrument call runs on a background task, so true is returned before the gains
            // are actually sent. A failure is logged, and if the experiment is still running it is
            // stopped with a communication reason.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _context.Instrument.SetChannelGain(gains);
                }
                catch (Exception x)
                {
                    try
                    {
                        logger.Error(x);
                        if (_context.Controller != null && _context.Controller.Context != null)
                        {
                            if (_context.Controller.Context.IsRunning)
                            {
                                logger.Info("Stop experiment because of failed to send channel gain.");
                                _context.Controller.Stop(ExperimentStopReason.Communication, true);
                            }
                        }
                    }
                    catch (Exception xx)
                    {
                        logger.Error(xx);
                    }
                }
            });
            return true;
        }

        private byte GetNewGain(byte channelIndex, byte oldGain, double intensity, int wellIndex)
        {
            logger.Info("GetNewGain channelIndex={0},oldGain={1},intensity={2},wellIndex={3}",
                channelIndex, oldGain, intensity, wellIndex);

            // Uses the per-gain reference intensities from the baseline when the experiment has
            // one. Otherwise it steps the gain assuming a fixed ratio per step.
            if (_exper.Baseline == null)
                return GetNewGainWithoutBaselineParameter(channelIndex, oldGain, intensity);

            return GetNewGainWithBaselineParameter(channelIndex, oldGain, intensity, wellIndex);
        }

        private byte GetNewGainWithBaselineParameter(byte channelIndex, byte oldGain, double intensity, int wellIndex)
        {
            var baseline = _exper.Baseline;
            // refInts holds this well and channel's reference intensity at each gain, with gain g
            // at index g-1.
            var refInts = baseline.GetIntensities(wellIndex, channelIndex);
            var targetInt = _exper.AutoGainTargetIntensities[channelIndex];
            // Rescales the target by the ratio of the measured reading to the reference at the
            // current gain, e.g. target 1000, reading 2000 and reference 1000 at the old gain give
            // an adjusted target of 500.
            targetInt = targetInt / (intensity / refInts[oldGain - 1]);

            byte newGain = 0;

            // The post-increment leaves newGain one past the first entry not below the target,
            // capped at MaxGainNum. With refInts [100, 200, 400, 800], MaxGainNum 4 and target
            // 500, the loop exits at 4.
            while (refInts[newGain++] < targetInt && newGain < _context.Experiment.GainSetting.MaxGainNum)
                ;

            // Stepping back gives the highest gain whose reference is below the target, 3 in that
            // example. It is clamped to 1 when even gain 1 already reaches the target.
            newGain--;//回退一个增益
            if (newGain < 1)
                newGain = 1;

            if (newGain > 1 && newGain < _context.Experiment.GainSetting.MaxGainNum)
            {
                
                // Rounds up when the target lies beyond the midpoint of this gain's and the next
                // gain's references. Target 700 exceeds (400+800)/2 = 600 and moves gain 3 to 4,
                // while target 500 stays at 3.
                if (((refInts[newGain-1]+refInts[newGain])/2) < targetInt)
                {
                    newGain++;
                }
            }
            
            
            if (newGain == _context.Experiment.GainSetting.MaxGainNum)
            {
                // At the top gain, if the reference plus a 10.5% allowance still falls short, the
                // change is abandoned and the old gain kept, e.g. target 900 against 800 × 1.105 =
                // 884.
                if (refInts[newGain-1]*1.105 < targetInt)
                {
                    logger.Warn("Auto gain canceled.Cannot achieve the target fluorescence intensity." );
                    newGain = oldGain;
                }
            }

            logger.Info("GetNewGainWithBaselineParameter newGain={0}", newGain);
            return newGain;
        }

        private byte GetNewGainWithoutBaselineParameter(byte channelIndex, byte oldGain, double intentensity)
        {
            var targetInt = _exper.AutoGainTargetIntensities[channelIndex];

            byte newGain = oldGain;
            // Each direction uses a threshold offset from the target by half of (GainZoom - 1), so
            // small deviations leave the gain unchanged. An exact match changes nothing.
            if (intentensity > targetInt)
            {
                // The threshold mirrors the one used for raising the gain. Each step scales the
                // intensity by GainZoom converted to an integer.
                var dInt = targetInt * (1.0 + (_context.Experiment.GainSetting.GainZoom - 1) / 2);
                //增益倍数降低。仪器增益最小值为1。
                while (newGain > 1
                    && intentensity >= dInt)
                {
                    // Each step down divides the estimate by GainZoom as an integer. With GainZoom
                    // 2, target 1000 and a reading of 3000 at gain 5, the gain steps to 4 (1500),
                    // then 3 (750), and stops; it never drops below 1.
                    newGain--;
                    intentensity /= Convert.ToInt32(_context.Experiment.GainSetting.GainZoom);
                }

            }
            else if (intentensity < targetInt)
            {
                var dInt = targetInt * (1.0 - (_context.Experiment.GainSetting.GainZoom - 1) / 2);
                //增益倍数增大
                while (newGain < _context.Experiment.GainSetting.MaxGainNum
                    && intentensity <= dInt)
                {
                    // Raising mirrors this, multiplying per step and stopping at MaxGainNum.
                    newGain++;
                    intentensity *= Convert.ToInt32(_context.Experiment.GainSetting.GainZoom);
                }
            }

            logger.Info("GetNewGainWithoutBaselineParameter newGain={0}, newIntentensity={1}", newGain, intentensity);
            return newGain;
        }

        public void AdjustReceivedIntensities()
        {
            logger.Debug("AdjustReceivedIntensities called. ");

            // For every sampling channel and well, replaces the raw data at indexes 0 to
            // AutoGainCycleCount - 1 with the data at index AutoGainCycleCount. RawData must
            // therefore hold at least AutoGainCycleCount + 1 entries.
            foreach (var channelIndex in _samplingChannelIndexes)
            {
                for (int wellIndex = 0; wellIndex < _exper.GetWellCount(); wellIndex++)
                {
                    for (int i = 0; i < Default.AutoGainCycleCount; i++)
                    {
                        _exper.RawData[i].Intensities[channelIndex][wellIndex] = _exper.RawData[Default.AutoGainCycleCount].Intensities[channelIndex][wellIndex];
                    }
                }
            }
        }

        public struct Default
        {
            /// <summary>
            /// Static and mutable, so a change applies to every instance and shifts both the
            /// recording window and the range AdjustReceivedIntensities overwrites.
            /// </summary>
            public static int AutoGainCycleCount = 3;
        }

        /// <summary>
        /// Reference well chosen for a channel, with the intensity read from it in the latest
        /// recording cycle.
        /// </summary>
        class AutoGainWell
        {
            public double Intensity { get; set; }
            public int WellIndex { get; set; }
        }
    }
}
