/*
 * Rebuilds the experiment's HRMResult from scratch for every assay used on the plate.
 * HRMCurveHelper supplies the stage and calibrated readings, each assay's curves, its region
 * setting and the normalized curves with their signal wells. Only signal wells go to
 * HRMGenotyping.Classify, and CalculateDifference runs last. The chosen stage index is stored in
 * the HRM setting, so HRMDifferenceAlgorithm later works on the same stage.
 */
namespace Qualero.LineGene.Algorithms.HRM
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// HRM 分析: 对板上用到的每个检测, 取 HRM 阶段 (熔解阶段) 的荧光, 按预熔解/后熔解区域归一化,
    /// 聚类分型, 再算与参考孔的差异曲线. 结果重建在 <see cref="AnalysisResult.HRMResult"/> 中.
    /// </summary>
    /// <remarks>
    /// 用到检测的每孔都有一项结果. 掩蔽的孔不参与分析 (全 0, 未分型 None);
    /// 没有熔解信号的孔全 0, 为 Undetermined, 没有差异曲线.
    /// 分型规则见 <see cref="HRMGenotyping"/>, 参考孔规则见 <see cref="HRMCurveHelper.CalculateDifference"/>.
    /// </remarks>
    public class HRMAnalysisAlgorithm : IAnalysisAlgorithm
    {
        public void Execute(Experiment exper)
        {
            if (exper.Analysis.Result.HRMResult == null)
                exper.Analysis.Result.HRMResult = new HRMResult();
            HRMAssayResultCollection assayResults = exper.Analysis.Result.HRMResult.AssayResults;
            // The list is cleared before the stage checks, so with no melt stage or fewer than two
            // readings the result list ends up empty rather than stale.
            assayResults.Clear();

            HRMAnalysisSetting setting = exper.Analysis.Setting.HRMSetting;
            int stageIndex = HRMCurveHelper.GetStageIndex(exper);
            if (stageIndex < 0)
                return;
            RawFlrData[] stageData = HRMCurveHelper.GetStageData(exper, stageIndex);
            if (stageData.Length < 2)
                return;
            // This is written back only once data exists, and GetStageIndex tries this index first
            // on later calls.
            setting.HRMUsedStageIndex = stageIndex;

            foreach (Assay assay in exper.GetPlateUsedAssays())
            {
                // Omitted wells are included here, so every well with a task for this assay gets a
                // result entry.
                Well[] wells = exper.Plate.Wells.Where(w => w.FindAssayTasks(t => t.Assay == assay).Any()).ToArray();
                if (wells.Length == 0)
                    continue;

                // Omitted wells are left out of the curves, so they never reach Align and receive
                // zero data below.
                HRMAssayCurves curves = HRMCurveHelper.ReadCurves(stageData, assay.ChannelIndex,
                    wells.Where(w => !w.Omit).Select(w => (int)w.WellIndex));
                HRMAssayAnalysisSetting assaySetting = HRMCurveHelper.PrepareSetting(exper, assay, curves.Temps);
                HashSet<int> signalWells;
                Dictionary<int, double[]> aligned = HRMCurveHelper.Align(curves, assaySetting, out signalWells);

                HRMAssayResult assayResult = new HRMAssayResult { DetectorName = assay.Detector.Name, ChannelIndex = assay.ChannelIndex };
                foreach (Well well in wells)
                {
                    double[] y;
                    // Omitted wells are absent from aligned and get zeros; wells without signal
                    // already hold zeros from Align.
                    if (!aligned.TryGetValue(well.WellIndex, out y))
                        y = new double[curves.Temps.Length];
                    assayResult.HRMWcResults.Add(new HRMWcResult(assay.ChannelIndex, well.WellIndex)
                    {
                        TempData = (double[])curves.Temps.Clone(),
                        AlignedData = y,
                        Genotype = well.Omit ? SnpGenotype.None : SnpGenotype.Undetermined,
                    });
                }

                // Only signal wells are classified; all other wells keep the None or Undetermined
                // set above.
                List<HRMWcResult> typed = assayResult.HRMWcResults.Where(x => signalWells.Contains(x.WellIndex)).ToList();
                // This is -1 when the set reference well has no signal or belongs to another
                // assay, and Classify then uses its largest cluster.
                int referenceIndex = typed.FindIndex(x => x.WellIndex == setting.ReferenceWellIndex);
                SnpGenotype[] genotypes = HRMGenotyping.Classify(curves.Temps, typed.Select(x => x.AlignedData).ToList(), referenceIndex);
                for (int i = 0; i < typed.Count; i++)
                    typed[i].Genotype = genotypes[i];

                // This must follow genotyping: without a usable reference well, it picks the
                // reference by the most common genotype.
                HRMCurveHelper.CalculateDifference(assayResult, signalWells, setting.ReferenceWellIndex);
                assayResults.Add(assayResult);
            }
        }
    }
}
