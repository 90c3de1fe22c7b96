/*
 * Holds the working state for one Ct analysis run, and the calls must come in order.
 * CalibrateFlrData first fills a private list of cloned fluorescence samplings. SetCurrentTarget
 * is then called once per assay: it builds a target with per-well curves cut from that list, plus
 * imported standard curves, and appends it to the target list. Algorithms read and write
 * CurrentTarget and SCurveResults. AcceptAnalyzedResult runs last: it replaces the experiment's
 * previous results with those of every target built so far, then rebuilds each assay's replicate
 * summaries.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms.Core;
    using Qualero.LineGene.Commons.Log;
    using Qualero.LineGene.Models;

    /// <summary>
    /// Ct 分析的上下文. 荧光只校准一次; 每个检测分析时建立一个目标 (<see cref="CurrentTarget"/>),
    /// 结果先留在目标里, 直到 <see cref="AcceptAnalyzedResult"/> 才写回实验.
    /// </summary>
    public class CtAnalyzeAlgorithmContext : ICtAnalyzeAlgorithmContext
    {
        /// <summary>
        /// Targets accumulate in the order SetCurrentTarget is called, and the shown code never
        /// removes any.
        /// </summary>
        private readonly List<CtAnalyzedTarget> _targets = new List<CtAnalyzedTarget>();

        /// <summary>
        /// 参与 Ct 分析的荧光 (按阶段、循环排序) 的副本.
        /// </summary>
        private List<RawFlrData> _quanFlrs = new List<RawFlrData>();

        public CtAnalyzeAlgorithmContext(Experiment exper)
        {
            Exper = exper;
            Logger = LogManager.Default.GetLogger("Analyze");
            SCurveResults = new Dictionary<AnalyzedWell, Alg01.SCurveFittingResult>();
        }

        public Experiment Exper { get; private set; }

        public ICtAnalyzedTarget CurrentTarget { get; private set; }

        public ILogger Logger { get; private set; }

        public IDictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults { get; private set; }

        /// <summary>
        /// 取出参与 Ct 分析的阶段 (<see cref="CtAnalysisSetting.UsedStages"/>, 未设置时为全部循环阶段)
        /// 的荧光; <paramref name="isUseRawData"/> 为 false 时先经 <see cref="CalibrationAlg"/> 校准.
        /// </summary>
        public void CalibrateFlrData(bool isUseRawData)
        {
            // The raw path still clones, so the in-place baseline subtraction done later never
            // reaches the experiment's data.
            IEnumerable<RawFlrData> flrs = isUseRawData
                ? Exper.RawData.Select(x => x.DeepClone())
                : new CalibrationAlg().Calibrate(Exper, CalibrationDataType.Intensity);

            int[] usedStages = Exper.Analysis.Setting.CtSetting.UsedStages;
            if (usedStages == null || usedStages.Length == 0)
            {
                usedStages = Enumerable.Range(0, Exper.Program.Stages.Count)
                    .Where(i => Exper.Program.Stages[i].StageType == RunStageType.SegmentExpand)
                    .ToArray();
            }

            // Sorting by stage and then cycle makes a value's position in each curve its cycle
            // order. The Ct calculation turns that position into a cycle number.
            _quanFlrs = flrs.Where(x => usedStages.Contains(x.StageIndex))
                .OrderBy(x => x.StageIndex).ThenBy(x => x.CycleIndex)
                .ToList();
        }

        /// <summary>
        /// 为一个检测建立分析目标: 找到 (或新建) 它的 Ct 设置, 取出用到该检测的孔的定量曲线.
        /// </summary>
        public void SetCurrentTarget(Assay assay)
        {
            CtAnalysisSetting ctSetting = Exper.Analysis.Setting.CtSetting;
            // A setting created here is added to the experiment's Ct settings, so it persists and
            // is found again on the next analysis.
            CtAssayAnalysisSetting assaySetting = ctSetting.AssaySettings.Find(assay, Exper.Properties.ExperimentType);
            if (assaySetting == null)
            {
                assaySetting = new CtAssayAnalysisSetting
                {
                    DetectorName = assay.Detector.Name,
                    ChannelIndex = assay.ChannelIndex,
                    AssayName = assay.Name,
                    Assay = assay,
                };
                ctSetting.AssaySettings.Add(assaySetting);
            }

            var target = new CtAnalyzedTarget(assay, assaySetting, ctSetting.QuanCurveAlgorithmName);
            int channelIndex = assay.ChannelIndex;
            foreach (var well in Exper.Plate.Wells)
            {
                // Only the first task of this assay in a well is used.
                AssayTask task = well.FindAssayTasks(t => t.Assay == assay).FirstOrDefault();
                if (task == null)
                    continue;

                // 掩蔽的孔不参与分析, 但和其他孔一样有结果 (没有 Ct).
                target.WcResults[well.WellIndex] = new CtWcResult(well.WellIndex, channelIndex)
                {
                    DetectorName = assay.Detector.Name,
                    SampleId = well.SampleId,
                    TaskType = task.TaskType,
                    KnownConcentration = task.KnownConcentration,
                };
                // An omitted well gets a result but no AnalyzedWell, so it never receives a fit
                // and its Ct stays 0.
                if (!well.Omit)
                    AddAnalyzedWell(target, well.WellIndex, _quanFlrs.Select(x => x.Intensities[channelIndex][well.WellIndex]).ToArray());
            }

            // 使用导入的标准曲线时, 本检测使用的导入检测的每条曲线是一个标准品伪孔, 序号为孔数加上它的伪孔序号.
            StandardCurveSetting stdCurveSetting = Exper.Analysis.Setting.StdCurveSetting;
            if (stdCurveSetting.IsUsedImportedSetting)
            {
                ImportedStdCurveSetting imported = stdCurveSetting.ImportedSetting;
                foreach (ImportedStdCurveUsedAssay used in imported.UsedAssays.Where(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == channelIndex && x.AssayName == assay.Name && x.ImportedAssayId >= 0))
                {
                    foreach (ImportedStdCurveItem item in imported.GetImportedAssay(used).Curves)
                    {
                        // Example: on a 96-well plate, imported curve 2 becomes index 98, keeping
                        // pseudo-wells beyond the real ones.
                        int exWellIndex = Exper.GetWellCount() + imported.GetExWellIndex(used, item);
                        target.WcResults[exWellIndex] = new CtWcResult(exWellIndex, channelIndex)
                        {
                            DetectorName = assay.Detector.Name,
                            TaskType = AssayTaskType.Standard,
                            KnownConcentration = item.Concentration,
                        };
                        // ToArray gives the target its own array, so baseline subtraction does not
                        // alter the imported curve.
                        AddAnalyzedWell(target, exWellIndex, item.Intensities.ToArray());
                    }
                }
            }

            _targets.Add(target);
            CurrentTarget = target;
        }

        private static void AddAnalyzedWell(CtAnalyzedTarget target, int wellIndex, double[] quanIntensities)
        {
            target.Wells.Add(new AnalyzedWell(wellIndex));
            target.QuanIntensities[wellIndex] = quanIntensities;
            // A well baseline setting is added only once per index, so repeated analyses do not
            // create duplicates.
            if (!target.CtSetting.WellSettings.Any(x => x.WellIndex == wellIndex))
                target.CtSetting.WellSettings.Add(new WellBaselineSetting { WellIndex = wellIndex });
        }

        /// <summary>
        /// 把各检测的结果写回实验: 分析后的定量曲线、每孔 Ct 与浓度、标准曲线和复孔汇总.
        /// </summary>
        public void AcceptAnalyzedResult()
        {
            AnalysisResult result = Exper.Analysis.Result;
            // 上次分析的结果 (包括现在已掩蔽的孔的) 全部换成本次的.
            result.WcResults.Clear();
            // Clearing the imported-standard results and the standard curves as well keeps results
            // from an earlier run from surviving beside the new ones.
            result.ExWcResults.Clear();
            result.StandardResults.Clear();
            // The stored quantification curves are rebuilt from the targets only; channels with no
            // target are left empty.
            Exper.Analysis.CtData.Intensities.Clear();
            foreach (var target in _targets)
            {
                int channelIndex = target.ChannelIndex;
                // These curves are the target's arrays, so if the Ct step has already run they are
                // baseline-subtracted.
                foreach (var kv in target.QuanIntensities)
                    Exper.Analysis.CtData.SetIntensities(channelIndex, kv.Key, kv.Value);

                foreach (var wcResult in target.WcResults.Values)
                {
                    AnalyzedWell well = target.Wells.FirstOrDefault(x => x.WellIndex == wcResult.WellIndex);
                    // Wells with no AnalyzedWell, such as omitted ones, get a null fitted curve.
                    wcResult.FittedCurve = well == null ? null : well.FittedCurve;
                    // Indexes below the well count are real wells; the rest are imported standard
                    // pseudo-wells.
                    if (wcResult.WellIndex < Exper.GetWellCount())
                        result.WcResults.Add(wcResult);
                    else
                        result.ExWcResults.Add(wcResult);
                }

                if (target.StdCurveResult != null)
                    result.StandardResults.Add(target.StdCurveResult);
            }

            // Summaries run in a second pass because they read well results back from
            // exper.Analysis.Result, which is complete only after the first loop.
            foreach (var target in _targets)
                CtScResultHelper.Calculate(Exper, target.Assay);
        }
    }

    /// <summary>
    /// 一个检测的分析目标.
    /// </summary>
    internal class CtAnalyzedTarget : ICtAnalyzedTarget
    {
        /// <summary>
        /// Sorted dictionaries make enumeration follow well index, so real wells come before
        /// imported pseudo-wells.
        /// </summary>
        public CtAnalyzedTarget(Assay assay, CtAssayAnalysisSetting ctSetting, string quanCurveAlgorithmName)
        {
            Assay = assay;
            CtSetting = ctSetting;
            QuanCurveAlgorithmName = quanCurveAlgorithmName;
            QuanIntensities = new SortedDictionary<int, double[]>();
            Wells = new List<AnalyzedWell>();
            WcResults = new SortedDictionary<int, CtWcResult>();
        }

        public Assay Assay { get; private set; }

        public int ChannelIndex
        {
            get { return Assay.ChannelIndex; }
        }

        public CtAssayAnalysisSetting CtSetting { get; private set; }

        public IDictionary<int, double[]> QuanIntensities { get; private set; }

        public IList<AnalyzedWell> Wells { get; private set; }

        public string QuanCurveAlgorithmName { get; private set; }

        public IDictionary<int, CtWcResult> WcResults { get; private set; }

        public StdCurveResult StdCurveResult { get; set; }
    }
}
