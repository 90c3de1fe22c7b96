/*
 * Builds replicate summaries for one assay. It first removes the assay's old summaries, then
 * groups non-omitted plate wells by sample id and task type, looks up each well's stored result,
 * and computes mean and standard deviation of Ct and concentration plus the median concentration.
 * The well results must already be in the experiment's analysis result before this runs.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 复孔汇总: 同一样本、同一检测、同一任务类型的各孔 Ct 与浓度的平均值和标准差.
    /// </summary>
    public static class CtScResultHelper
    {
        /// <summary>
        /// 由复孔结果算出汇总值; 没有 Ct (或浓度) 的孔不参与计算. 样本值取浓度的中位数.
        /// </summary>
        public static void Calculate(CtScResult scResult, CtWcResult[] wells)
        {
            double[] cts = wells.Where(x => x.Ct > 0).Select(x => x.Ct).ToArray();
            // A concentration counts only when the well also has a Ct, so a leftover concentration
            // on a Ct-less well is ignored.
            double[] concentrations = wells.Where(x => x.Ct > 0 && x.Concentration > 0).Select(x => x.Concentration).ToArray();

            scResult.CtMean = Mean(cts);
            scResult.CtSD = StdDev(cts);
            scResult.ConcentrationMean = Mean(concentrations);
            scResult.ConcentrationSD = StdDev(concentrations);
            scResult.SampleValue = Median(concentrations);
        }

        /// <summary>
        /// 重新生成一个检测的全部汇总结果.
        /// </summary>
        public static void Calculate(Experiment exper, Assay assay)
        {
            var scResults = exper.Analysis.Result.ScResults;
            // Old summaries are matched by detector name and channel, not by assay name.
            scResults.RemoveAll(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);

            // A null sample id is grouped as an empty string. A well with several tasks of this
            // assay appears once per task.
            var groups = exper.Plate.Wells
                .Where(w => !w.Omit)
                .SelectMany(w => w.FindAssayTasks(t => t.Assay == assay).Select(t => new { Well = w, t.TaskType }))
                .GroupBy(x => new { SampleId = x.Well.SampleId ?? string.Empty, x.TaskType });

            foreach (var group in groups)
            {
                CtWcResult[] wcResults = group
                    .Select(x => exper.Analysis.Result.GetWcResult(x.Well.WellIndex, assay.ChannelIndex))
                    .Where(x => x != null)
                    .ToArray();
                var scResult = new CtScResult(group.Key.SampleId, assay, group.Key.TaskType);
                Calculate(scResult, wcResults);
                scResults.Add(scResult);
            }
        }

        private static double Mean(double[] values)
        {
            return values.Length == 0 ? 0 : values.Average();
        }

        /// <summary>
        /// 样本标准差; 少于两个值时为 0.
        /// </summary>
        private static double StdDev(double[] values)
        {
            if (values.Length < 2)
                return 0;
            double mean = values.Average();
            // Example: 20 and 22 have mean 21 and squared deviations summing to 2. Dividing by n −
            // 1 = 1 gives SD √2 ≈ 1.414.
            return Math.Sqrt(values.Sum(x => (x - mean) * (x - mean)) / (values.Length - 1));
        }

        private static double Median(double[] values)
        {
            if (values.Length == 0)
                return 0;
            double[] sorted = values.OrderBy(x => x).ToArray();
            int mid = sorted.Length / 2;
            // Example: [3, 1, 2] gives 2; [4, 1, 3, 2] gives (2 + 3) / 2 = 2.5.
            return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
        }
    }
}
