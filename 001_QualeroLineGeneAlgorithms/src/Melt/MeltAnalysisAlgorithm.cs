/*
 * Runs melt analysis for every assay used on the plate and replaces the experiment's melt results.
 * It picks a melt stage, keeps that stage's calibrated readings and makes sure each assay has a
 * melt setting. It then wraps assay, wells and data in a MeltAnalyzedTarget, which
 * MeltAnalysisAlgorithmForTarget fills with a result. Each new result takes the peak threshold of
 * the previous run, and MeltPeakCountAlgorithm.CountValidPeaks runs last over the complete list.
 */
namespace Qualero.LineGene.Algorithms.Melt
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms.Commons;
    using Qualero.LineGene.Commons.Log;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 熔解分析: 对熔解阶段用到的每个检测做导数曲线与峰提取, 再按峰阈值统计有效峰.
    /// </summary>
    public class MeltAnalysisAlgorithm : IAnalysisAlgorithm
    {
        private static readonly ILogger logger = LogManager.Default.GetLogger("Analyze");

        public void Execute(Experiment exper)
        {
            MeltAnalysisSetting meltSetting = exper.Analysis.Setting.MeltSetting;
            int stageIndex = GetMeltStageIndex(exper, meltSetting.UsedStageIndex);
            if (stageIndex < 0)
                return;
            // The chosen stage is written back, so later runs and HRM's stage lookup reuse it.
            meltSetting.UsedStageIndex = stageIndex;

            // 熔解数据与定量数据一样先校准 (副本), 原始荧光不变.
            RawFlrData[] meltData = new CalibrationAlg().Calibrate(exper, CalibrationDataType.Intensity)
                .Where(x => x.StageIndex == stageIndex)
                .ToArray();
            // These early returns happen before Clear, so the previous melt results are kept.
            if (meltData.Length == 0)
                return;

            List<MeltAssayResult> assayResults = exper.Analysis.Result.MeltResult.AssayResults;
            // The old results are copied before Clear so their peak thresholds can be looked up by
            // detector name and channel.
            List<MeltAssayResult> oldResults = assayResults.ToList();
            assayResults.Clear();

            foreach (Assay assay in exper.GetPlateUsedAssays())
            {
                // The lookup takes the experiment type as well as the assay.
                MeltAssayAnalysisSetting assaySetting = meltSetting.AssaySettings.Find(assay, exper.Properties.ExperimentType);
                if (assaySetting == null)
                {
                    // A new setting spans the full temperature range read on this assay's channel.
                    double[] temps = meltData.Select(x => x.GetTemp(assay.ChannelIndex)).ToArray();
                    assaySetting = new MeltAssayAnalysisSetting
                    {
                        DetectorName = assay.Detector.Name,
                        ChannelIndex = assay.ChannelIndex,
                        AssayName = assay.Name,
                        MinTem = temps.Min(),
                        MaxTem = temps.Max(),
                    };
                    meltSetting.AssaySettings.Add(assaySetting);
                }

                // The constructor fills missing channel temperatures in the shared readings, so
                // later assays see values that are already filled.
                var target = new MeltAnalyzedTarget(exper, assay, meltData, logger);
                // Assays whose wells are all omitted get no result.
                if (target.Wells.Count == 0)
                    continue;

                // The range passed is NewMinTem/NewMaxTem, not the MinTem/MaxTem filled in above.
                new MeltAnalysisAlgorithmForTarget().Execute(target, assaySetting.NewMinTem, assaySetting.NewMaxTem, exper.GetWellCount());

                // 重新分析时保留用户拖动过的峰阈值, 否则用分析得到的峰高下限.
                MeltAssayResult oldResult = oldResults.FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
                // A negative MinTm gives a threshold of 0.
                target.MeltResult.PeakThreshold = oldResult != null ? oldResult.PeakThreshold : System.Math.Max(assaySetting.MinTm, 0);
                assayResults.Add(target.MeltResult);
            }

            // This runs once, after all assays, over the complete new result list.
            MeltPeakCountAlgorithm.CountValidPeaks(exper);
        }

        /// <summary>
        /// 设置的阶段是熔解阶段时用它, 否则用第一个熔解阶段; 没有熔解阶段时为 -1.
        /// </summary>
        private static int GetMeltStageIndex(Experiment exper, int usedStageIndex)
        {
            var stages = exper.Program.Stages;
            if (usedStageIndex >= 0 && usedStageIndex < stages.Count && stages[usedStageIndex].StageType == RunStageType.Dissociation)
                return usedStageIndex;
            for (int i = 0; i < stages.Count; i++)
            {
                if (stages[i].StageType == RunStageType.Dissociation)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// 一个检测的熔解分析目标.
        /// </summary>
        private class MeltAnalyzedTarget : IMeltAnalyzedTarget
        {
            public MeltAnalyzedTarget(Experiment exper, Assay assay, RawFlrData[] meltData, ILogger logger)
            {
                Assay = assay;
                ExperimentType = exper.Properties.ExperimentType;
                MeltSetting = exper.Analysis.Setting.MeltSetting;
                Logger = logger;
                MeltData = meltData;
                MeltResult = new MeltAssayResult { DetectorName = assay.Detector.Name, ChannelIndex = assay.ChannelIndex };
                // Unlike HRM, omitted wells are excluded entirely instead of being kept with empty
                // data.
                Wells = exper.Plate.Wells
                    .Where(w => !w.Omit && w.FindAssayTasks(t => t.Assay == assay).Any())
                    .Select(w => new AnalyzedWell(w.WellIndex))
                    .ToList();
                foreach (RawFlrData flr in meltData)
                {
                    // The new array has one slot per channel, sized by Intensities.Length.
                    if (flr.ChannelTemp == null)
                        flr.ChannelTemp = new double[flr.Intensities.Length];
                    // A channel temperature of zero or below counts as unset and takes the
                    // reading's overall Temp; this edits the calibrated readings in place.
                    if (flr.ChannelTemp[assay.ChannelIndex] <= 0)
                        flr.ChannelTemp[assay.ChannelIndex] = flr.Temp;
                }
            }

            public Assay Assay { get; private set; }

            public ExperimentType ExperimentType { get; private set; }

            public int ChannelIndex
            {
                get { return Assay.ChannelIndex; }
            }

            public IList<AnalyzedWell> Wells { get; private set; }

            public IEnumerable<RawFlrData> MeltData { get; private set; }

            public MeltAnalysisSetting MeltSetting { get; private set; }

            public MeltAssayResult MeltResult { get; private set; }

            public ILogger Logger { get; private set; }
        }
    }
}
