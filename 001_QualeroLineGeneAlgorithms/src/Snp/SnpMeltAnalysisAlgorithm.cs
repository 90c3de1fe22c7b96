/*
 * Genotypes SNPs from melt-curve peaks for each used detector that is not typed from amplification
 * data. Execute collects a detector's melt results in the order of its assays. With two or more
 * channels, it types each well by channel: a valid peak in a channel means that allele is present.
 * With one channel, it splits the valid-peak temperatures of all wells into a low window and a
 * high window. CreateResult turns a well's two peak sets into a genotype and two peak heights. At
 * the end, one ReplaceResults call swaps in the new results for every detector handled here.
 * Detectors skipped here keep their old results.
 */
namespace Qualero.LineGene.Algorithms.Snp
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// SNP 分型 (熔解峰), 用于不由扩增数据分型的检测器 (见 <see cref="SnpHelper.IsTypedByAmplification"/>).
    /// 只看每孔的有效峰 (前 ValidPeakCount 个峰).
    /// </summary>
    /// <remarks>
    /// 检测器在两个通道上有熔解结果时 (其检测顺序的前两个): 某通道有有效峰即该等位基因存在.
    /// 只有一个通道时按 Tm 窗口: 把该检测器所有孔的有效峰 Tm 排序, 在相邻 Tm 最大的间隔处
    /// (间隔至少 <see cref="MinAlleleTmGap"/> 度) 分成两个窗口, 低 Tm 窗口为等位基因 1, 高 Tm 窗口为等位基因 2;
    /// 找不到这样的间隔时 (所有峰的 Tm 相近) 无法区分等位基因, 有峰的孔为无法判定.
    /// 两个等位基因都存在为杂合, 只有一个为相应的纯合, 都没有为无法判定 (阴性或水孔为 NTC).
    /// <see cref="SnpWdResult.Data"/> 为两个等位基因的最高有效峰的高度 (-dF/dT), 没有峰为 0.
    /// 用户手工指定的基因型保留.
    /// </remarks>
    public class SnpMeltAnalysisAlgorithm : IAnalysisAlgorithm
    {
        /// <summary>
        /// 区分两个等位基因所需的最小 Tm 间隔 (度).
        /// </summary>
        public const double MinAlleleTmGap = 1.0;

        public void Execute(Experiment exper)
        {
            // The SNP result is created before the melt check, so it is non-null afterwards even
            // when no melt data exists.
            if (exper.Analysis.Result.SnpResult == null)
                exper.Analysis.Result.SnpResult = new SnpResult();
            MeltResult meltResult = exper.Analysis.Result.MeltResult;
            if (meltResult == null)
                return;

            // Results for detectors no longer on the plate are removed only when melt data exists,
            // because the early return above skips this step.
            SnpHelper.RemoveUnusedDetectors(exper);
            List<string> detectorNames = new List<string>();
            List<SnpWdResult> newResults = new List<SnpWdResult>();
            foreach (Detector detector in exper.Plate.GetUsedDetectors())
            {
                if (SnpHelper.IsTypedByAmplification(exper, detector))
                    continue;

                // 检测器的熔解结果, 按检测器中检测的顺序
                List<MeltAssayResult> assayResults = detector.Assays
                    .Select(a => meltResult.AssayResults.FirstOrDefault(r => r.DetectorName == detector.Name && r.ChannelIndex == a.ChannelIndex))
                    .Where(r => r != null)
                    .ToList();
                if (assayResults.Count == 0)
                    continue;

                // Only detectors that reach this point are listed for replacement. Detectors with
                // no melt result keep their earlier results.
                detectorNames.Add(detector.Name);
                if (assayResults.Count >= 2)
                    newResults.AddRange(TypeByChannels(exper, detector, assayResults[0], assayResults[1]));
                else
                    newResults.AddRange(TypeByTmWindows(exper, detector, assayResults[0]));
            }

            SnpHelper.ReplaceResults(exper.Analysis.Result.SnpResult, detectorNames, newResults);
        }

        /// <summary>
        /// 两个通道: 通道有有效峰即该等位基因存在.
        /// </summary>
        private static IEnumerable<SnpWdResult> TypeByChannels(Experiment exper, Detector detector, MeltAssayResult allele1, MeltAssayResult allele2)
        {
            // The union gives every well index found in either channel. A well with data in only
            // one channel is still typed, and its other channel counts as having no peaks.
            IEnumerable<int> wellIndexes = allele1.WcResults.Select(x => (int)x.WellIndex)
                .Union(allele2.WcResults.Select(x => (int)x.WellIndex))
                .OrderBy(x => x);
            foreach (int wellIndex in wellIndexes)
            {
                MeltPeakInfo[] peaks1 = GetValidPeaks(allele1.WcResults.FirstOrDefault(x => x.WellIndex == wellIndex));
                MeltPeakInfo[] peaks2 = GetValidPeaks(allele2.WcResults.FirstOrDefault(x => x.WellIndex == wellIndex));
                SnpWdResult result = CreateResult(exper, detector, wellIndex, peaks1, peaks2);
                if (result != null)
                    yield return result;
            }
        }

        /// <summary>
        /// 一个通道: 按 Tm 窗口区分两个等位基因的峰.
        /// </summary>
        private static IEnumerable<SnpWdResult> TypeByTmWindows(Experiment exper, Detector detector, MeltAssayResult assayResult)
        {
            double[] tms = assayResult.WcResults
                .SelectMany(x => GetValidPeaks(x))
                .Select(p => p.Temp)
                .OrderBy(t => t)
                .ToArray();
            // NaN means no gap qualified. Example: sorted Tms 78.0, 78.4, 81.2, 81.5 give gaps of
            // 0.4, 2.8 and 0.3. Only 2.8 reaches 1.0, so split = (78.4 + 81.2) / 2 = 79.8.
            double split = double.NaN;
            double largestGap = 0;
            for (int i = 1; i < tms.Length; i++)
            {
                double gap = tms[i] - tms[i - 1];
                // The strict greater-than keeps the first of several equal largest gaps.
                if (gap >= MinAlleleTmGap && gap > largestGap)
                {
                    largestGap = gap;
                    split = (tms[i] + tms[i - 1]) / 2;
                }
            }

            foreach (MeltWcResult wcResult in assayResult.WcResults.OrderBy(x => x.WellIndex))
            {
                MeltPeakInfo[] peaks = GetValidPeaks(wcResult);
                SnpWdResult result;
                // With no split, all peaks are passed as allele 1 only so CreateResult can apply
                // its omit and task checks and fill the heights. The genotype is then overwritten
                // with Undetermined. Wells without peaks take the else branch and get the
                // no-signal genotype.
                if (double.IsNaN(split) && peaks.Length > 0)
                {
                    result = CreateResult(exper, detector, wcResult.WellIndex, peaks, new MeltPeakInfo[0]);
                    if (result != null)
                        result.Genotype = SnpGenotype.Undetermined;
                }
                else
                {
                    // A peak exactly at the split temperature counts as allele 2.
                    result = CreateResult(exper, detector, wcResult.WellIndex,
                        peaks.Where(p => p.Temp < split).ToArray(),
                        peaks.Where(p => p.Temp >= split).ToArray());
                }
                if (result != null)
                    yield return result;
            }
        }

        /// <summary>
        /// 由两个等位基因的有效峰得到一孔的结果; 孔剔除或不用该检测器时为 null.
        /// </summary>
        private static SnpWdResult CreateResult(Experiment exper, Detector detector, int wellIndex, MeltPeakInfo[] peaks1, MeltPeakInfo[] peaks2)
        {
            // A well index outside the plate gives no result instead of an indexing exception.
            if (wellIndex < 0 || wellIndex >= exper.Plate.Wells.Count)
                return null;
            Well well = exper.Plate.Wells[wellIndex];
            DetectorTask task = SnpHelper.FindTask(well, detector);
            // Omitted wells, and wells with no task for this detector, give null. Both callers
            // skip null results.
            if (well.Omit || task == null)
                return null;

            SnpWdResult result = new SnpWdResult(wellIndex, detector.Name);
            // Example: peaks1 with derivatives 0.8 and 1.2 and an empty peaks2 give Data = {1.2,
            // 0} and the genotype Homozygote1.
            result.Data = new double[] { MaxHeight(peaks1), MaxHeight(peaks2) };
            if (peaks1.Length > 0 && peaks2.Length > 0)
                result.Genotype = SnpGenotype.Heterozygote;
            else if (peaks1.Length > 0)
                result.Genotype = SnpGenotype.Homozygote1;
            else if (peaks2.Length > 0)
                result.Genotype = SnpGenotype.Homozygote2;
            else
                result.Genotype = SnpHelper.NoSignalGenotype(SnpHelper.IsNtc(task));
            return result;
        }

        private static MeltPeakInfo[] GetValidPeaks(MeltWcResult wcResult)
        {
            if (wcResult == null || wcResult.Peaks == null)
                return new MeltPeakInfo[0];
            // ValidPeakCount limits how many leading peaks count. Take stops at the end of the
            // array if the count is larger. Null entries inside that range are dropped, so the
            // result can be shorter than the count.
            int count = (int)wcResult.ValidPeakCount;
            return wcResult.Peaks.Take(count).Where(p => p != null).ToArray();
        }

        private static double MaxHeight(MeltPeakInfo[] peaks)
        {
            // An empty set gives 0 here, because Max would throw on an empty sequence.
            return peaks.Length == 0 ? 0 : peaks.Max(p => p.Derivative);
        }
    }
}
