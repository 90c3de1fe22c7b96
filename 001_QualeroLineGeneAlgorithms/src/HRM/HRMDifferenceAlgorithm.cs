/*
 * Refreshes an existing HRM result after its regions or reference well change: curves are re-read
 * and re-normalized, and difference curves are rebuilt, in the same order HRMAnalysisAlgorithm
 * uses. The well list comes from the stored results, not from the plate, and no genotyping is
 * done.
 */
namespace Qualero.LineGene.Algorithms.HRM
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 预熔解/后熔解区域或参考孔改变后的部分重算: 对已有的 HRM 结果, 按当前区域重算归一化荧光,
    /// 再按当前参考孔重算差异曲线. 温度与基因型不变.
    /// </summary>
    public class HRMDifferenceAlgorithm
    {
        public void CalculateDifferenceData(Experiment exper)
        {
            HRMResult hrmResult = exper.Analysis.Result.HRMResult;
            // Nothing is recomputed without a prior result; nothing is cleared on any early
            // return.
            if (hrmResult == null || hrmResult.AssayResults.Count == 0)
                return;
            int stageIndex = HRMCurveHelper.GetStageIndex(exper);
            if (stageIndex < 0)
                return;
            RawFlrData[] stageData = HRMCurveHelper.GetStageData(exper, stageIndex);
            if (stageData.Length < 2)
                return;

            Assay[] usedAssays = exper.GetPlateUsedAssays().ToArray();
            foreach (HRMAssayResult assayResult in hrmResult.AssayResults)
            {
                // Stored results whose assay is no longer used on the plate are left unchanged.
                Assay assay = usedAssays.FirstOrDefault(a => a.Detector.Name == assayResult.DetectorName && a.ChannelIndex == assayResult.ChannelIndex);
                if (assay == null)
                    continue;

                // Wells omitted since the last analysis are skipped here and get zero data below.
                IEnumerable<int> wellIndexes = assayResult.HRMWcResults
                    .Select(x => (int)x.WellIndex)
                    .Where(w => !exper.Plate.Wells.Any(x => x.WellIndex == w && x.Omit));
                HRMAssayCurves curves = HRMCurveHelper.ReadCurves(stageData, assay.ChannelIndex, wellIndexes);
                HRMAssayAnalysisSetting assaySetting = HRMCurveHelper.PrepareSetting(exper, assay, curves.Temps);
                HashSet<int> signalWells;
                Dictionary<int, double[]> aligned = HRMCurveHelper.Align(curves, assaySetting, out signalWells);

                foreach (HRMWcResult wc in assayResult.HRMWcResults)
                {
                    double[] y;
                    wc.AlignedData = aligned.TryGetValue(wc.WellIndex, out y) ? y : new double[curves.Temps.Length];
                }
                // Genotypes stay as stored, even for wells whose signal status changed with the
                // new regions, and they decide the fallback reference well.
                HRMCurveHelper.CalculateDifference(assayResult, signalWells, exper.Analysis.Setting.HRMSetting.ReferenceWellIndex);
            }
        }
    }
}
