/*
 * Genotypes wells for detectors typed by amplification. Execute makes sure a SnpResult exists and
 * rebuilds the results only for the Normal reason. Then, for each detector that has a setting, it
 * runs ReadData before Classify, since classification reads the Data just written. In fluorescence
 * mode the raw data are fetched at most once per detector and only when needed. Manual genotypes
 * keep their value, but their Data is still refreshed.
 */
namespace Qualero.LineGene.Algorithms.Snp
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// SNP 分型 (扩增数据). 每个有两个检测的检测器: 等位基因 1 是第一个检测, 等位基因 2 是第二个.
    /// 每孔取两个等位基因的数据 (<see cref="SnpWdResult.Data"/>): Ct 方式取 Ct 分析得到的 Ct,
    /// 荧光方式取 <see cref="SnpDetectorAnalysisSetting.CycleIndex"/> 处的荧光 (基线校正后的定量曲线,
    /// 没有时为原始荧光减去该曲线的最小值), 再按 <see cref="SnpGenotypeRules"/> 分型
    /// (荧光方式以 Ct 分析的阈值判断孔在取数循环时是否已扩增).
    /// 用户手工指定的基因型 (<see cref="SnpWdResult.IsManual"/>) 始终保留.
    /// </summary>
    /// <remarks>
    /// Normal: 按板重建结果 (缺少设置的检测器补上默认设置), 取数, 分型.
    /// CycleChanged、SnpSettingChanged: 不重建结果, 从已有的 Ct 结果与曲线重新取数 (取数循环或数据方式
    /// 可能已改), 再分型; 不重做曲线分析.
    /// </remarks>
    public class SnpAnalysisAlgorithm : IAnalysisAlgorithm
    {
        public SnpAnalysisReason AnalysisReason { get; set; }

        public void Execute(Experiment exper)
        {
            if (exper.Analysis.Result.SnpResult == null)
                exper.Analysis.Result.SnpResult = new SnpResult();

            Detector[] detectors = exper.Plate.GetUsedDetectors()
                .Where(d => SnpHelper.IsTypedByAmplification(exper, d))
                .ToArray();
            SnpAnalysisSetting setting = exper.Analysis.Setting.SnpSetting;
            if (AnalysisReason == SnpAnalysisReason.Normal)
                Rebuild(exper, detectors, setting);

            foreach (Detector detector in detectors)
            {
                SnpDetectorAnalysisSetting detectorSetting = setting.DetectorSettings.Find(detector.Name);
                // For the other reasons, a detector that never got a setting from a Normal run is
                // skipped.
                if (detectorSetting == null)
                    continue;
                List<SnpWdResult> results = exper.Analysis.Result.SnpResult.WdResults
                    .Where(x => x.DetectorName == detector.Name)
                    .ToList();
                ReadData(exper, detector, detectorSetting, results);
                Classify(exper, detector, detectorSetting, results);
            }
        }

        /// <summary>
        /// 为每个检测器在每个用到它的孔 (剔除的孔除外) 建立结果.
        /// </summary>
        private static void Rebuild(Experiment exper, Detector[] detectors, SnpAnalysisSetting setting)
        {
            SnpHelper.RemoveUnusedDetectors(exper);

            List<SnpWdResult> newResults = new List<SnpWdResult>();
            foreach (Detector detector in detectors)
            {
                // Missing settings are created with defaults here, so the loop in Execute finds
                // one for every detector.
                if (setting.DetectorSettings.Find(detector.Name) == null)
                    setting.DetectorSettings.Add(new SnpDetectorAnalysisSetting { DetectorName = detector.Name });

                foreach (Well well in exper.Plate.Wells)
                {
                    // Omitted wells, and wells without a task for this detector, get no result.
                    if (!well.Omit && SnpHelper.FindTask(well, detector) != null)
                        newResults.Add(new SnpWdResult(well.WellIndex, detector.Name));
                }
            }
            SnpHelper.ReplaceResults(exper.Analysis.Result.SnpResult, detectors.Select(d => d.Name).ToList(), newResults);
        }

        /// <summary>
        /// 取两个等位基因的 Ct 或荧光.
        /// </summary>
        private static void ReadData(Experiment exper, Detector detector, SnpDetectorAnalysisSetting setting, IList<SnpWdResult> results)
        {
            // Reads Assays[0] as allele 1 and Assays[1] as allele 2.
            int channel1 = detector.Assays[0].ChannelIndex;
            int channel2 = detector.Assays[1].ChannelIndex;
            List<RawFlrData> quanFlrs = null;
            foreach (SnpWdResult result in results)
            {
                if (setting.DataKind == SnpAnalysisDataKind.Ct)
                {
                    // A well with no Ct result on a channel gets 0, which the Ct rules treat as
                    // not amplified.
                    result.Data = new double[] { GetCt(exper, result.WellIndex, channel1), GetCt(exper, result.WellIndex, channel2) };
                }
                else
                {
                    if (quanFlrs == null)
                        quanFlrs = GetQuanFlrs(exper);
                    result.Data = new double[]
                    {
                        GetFluorescence(exper, quanFlrs, channel1, result.WellIndex, setting.CycleIndex),
                        GetFluorescence(exper, quanFlrs, channel2, result.WellIndex, setting.CycleIndex),
                    };
                }
            }
        }

        /// <summary>
        /// 分型; 手工指定的结果不变.
        /// </summary>
        private static void Classify(Experiment exper, Detector detector, SnpDetectorAnalysisSetting setting, IList<SnpWdResult> results)
        {
            // NTC flags are built in result order, so index i lines up with results[i] and
            // genotypes[i].
            bool[] isNtc = results
                .Select(r => SnpHelper.IsNtc(SnpHelper.FindTask(exper.Plate.Wells[r.WellIndex], detector)))
                .ToArray();

            SnpGenotype[] genotypes;
            if (setting.DataKind == SnpAnalysisDataKind.Ct)
            {
                genotypes = results
                    .Select((r, i) => SnpGenotypeRules.ClassifyByCt(r.Data[0], r.Data[1], setting.XCtThreshold, setting.YCtThreshold, isNtc[i]))
                    .ToArray();
            }
            else
            {
                // Each allele's Ct threshold becomes its signal level. A well with no curve on a
                // channel gets level 0 there. Because both levels must be positive to force
                // no-signal, such a well is left to clustering.
                double[] thresholds = detector.Assays.Take(2).Select(a => GetCtThreshold(exper, a)).ToArray();
                List<double[]> signalLevels = results
                    .Select(r => new double[]
                    {
                        exper.Analysis.CtData.GetIntensities(detector.Assays[0].ChannelIndex, r.WellIndex) == null ? 0 : thresholds[0],
                        exper.Analysis.CtData.GetIntensities(detector.Assays[1].ChannelIndex, r.WellIndex) == null ? 0 : thresholds[1],
                    })
                    .ToList();
                genotypes = SnpGenotypeRules.ClassifyByFluorescence(results.Select(r => r.Data).ToList(), signalLevels, isNtc);
            }

            for (int i = 0; i < results.Count; i++)
            {
                // Manual results are skipped only when genotypes are assigned, so they still take
                // part in clustering.
                if (!results[i].IsManual)
                    results[i].Genotype = genotypes[i];
            }
        }

        /// <summary>
        /// Ct 分析给检测定的阈值 (基线校正后曲线上的荧光); 没有时为 0.
        /// </summary>
        private static double GetCtThreshold(Experiment exper, Assay assay)
        {
            CtAssayAnalysisSetting assaySetting = exper.Analysis.Setting.CtSetting.AssaySettings.Find(assay, exper.Properties.ExperimentType);
            // An assay with no Ct setting gives 0, which turns off the no-signal test for the
            // wells using it.
            return assaySetting == null ? 0 : assaySetting.Threshold;
        }

        private static double GetCt(Experiment exper, int wellIndex, int channelIndex)
        {
            CtWcResult wcResult = exper.Analysis.Result.GetWcResult(wellIndex, channelIndex);
            // A missing well result reads as Ct 0.
            return wcResult == null ? 0 : wcResult.Ct;
        }

        /// <summary>
        /// 一孔一通道在取数循环处的荧光: 基线校正后的定量曲线; 没有时为原始荧光减去该曲线的最小值.
        /// </summary>
        private static double GetFluorescence(Experiment exper, IList<RawFlrData> quanFlrs, int channelIndex, int wellIndex, int cycleIndex)
        {
            double[] curve = exper.Analysis.CtData.GetIntensities(channelIndex, wellIndex);
            // The baseline-corrected curve is preferred. A cycle index outside the curve selects
            // its last point.
            if (curve != null && curve.Length > 0)
                return curve[GetCurveIndex(curve.Length, cycleIndex)];

            // Falls back to raw data from the quantification stages, taking one value per
            // stage-cycle row that has this channel.
            double[] raw = quanFlrs
                .Where(x => x.Intensities != null && channelIndex < x.Intensities.Length)
                .Select(x => x.Intensities[channelIndex][wellIndex])
                .ToArray();
            if (raw.Length == 0)
                return 0;
            double value = raw[GetCurveIndex(raw.Length, cycleIndex)];
            // Subtracting the minimum brings the raw value near a baseline-corrected one. Example:
            // raw 100, 102, 150 at cycle 2 gives 50. A single value is kept as it is.
            return raw.Length > 1 ? value - raw.Min() : value;
        }

        private static int GetCurveIndex(int length, int cycleIndex)
        {
            // Example: for length 40, a cycle of 45 or -1 gives index 39.
            return cycleIndex < 0 || cycleIndex >= length ? length - 1 : cycleIndex;
        }

        /// <summary>
        /// 参与 Ct 分析的阶段 (未设置时为全部循环阶段) 的原始荧光, 按阶段、循环排序, 与定量曲线一一对应.
        /// </summary>
        private static List<RawFlrData> GetQuanFlrs(Experiment exper)
        {
            int[] usedStages = exper.Analysis.Setting.CtSetting.UsedStages;
            if (usedStages == null || usedStages.Length == 0)
            {
                // When no stages are chosen, every stage of type SegmentExpand is used.
                usedStages = Enumerable.Range(0, exper.Program.Stages.Count)
                    .Where(i => exper.Program.Stages[i].StageType == RunStageType.SegmentExpand)
                    .ToArray();
            }
            // Ordering by stage and then cycle makes the positions match the curve's points.
            return exper.RawData.Where(x => usedStages.Contains(x.StageIndex))
                .OrderBy(x => x.StageIndex).ThenBy(x => x.CycleIndex)
                .ToList();
        }
    }
}
