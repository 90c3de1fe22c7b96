/*
 * Shared helpers for SNP genotyping that both the amplification path and the melt-peak path use.
 * IsTypedByAmplification decides which path a detector takes. FindTask, IsNtc and NoSignalGenotype
 * turn a well without signal into NTC or Undetermined. RemoveUnusedDetectors and ReplaceResults
 * both edit the experiment's one shared list of per-well, per-detector results. ReplaceResults
 * copies manual genotypes from the old results to the new ones, matching on well index and
 * detector name.
 */
namespace Qualero.LineGene.Algorithms.Snp
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// SNP 分型的公用方法: 哪些检测器由扩增分型, 孔的任务类型, 替换结果时保留手工分型.
    /// </summary>
    internal static class SnpHelper
    {
        /// <summary>
        /// 由扩增数据 (<see cref="SnpAnalysisAlgorithm"/>) 分型的检测器: 实验有定量荧光, 检测器有两个检测
        /// (两个染料通道). 其余检测器由熔解峰 (<see cref="SnpMeltAnalysisAlgorithm"/>) 分型.
        /// </summary>
        public static bool IsTypedByAmplification(Experiment exper, Detector detector)
        {
            // The null test runs first, so a null detector returns false before Assays is read. A
            // detector with fewer than two assays always goes to melt typing, even when
            // quantification results exist.
            return detector != null && detector.Assays.Count >= 2 && exper.HasQuanResult();
        }

        /// <summary>
        /// 孔内该检测器的任务; 没有时为 null.
        /// </summary>
        public static DetectorTask FindTask(Well well, Detector detector)
        {
            return well.Tasks.FirstOrDefault(t => t.Detector == detector);
        }

        /// <summary>
        /// 孔是否为无模板对照 (阴性或水).
        /// </summary>
        public static bool IsNtc(DetectorTask task)
        {
            if (task == null || task.AssayTasks.Count == 0)
                return false;
            // Only the first assay task's type is looked at. A well counts as a no-template
            // control only when that first task is Negative or Water.
            AssayTaskType taskType = task.AssayTasks[0].TaskType;
            return taskType == AssayTaskType.Negative || taskType == AssayTaskType.Water;
        }

        /// <summary>
        /// 无扩增 (或无熔解峰) 的孔: 无模板对照为 NTC, 其余为无法判定.
        /// </summary>
        public static SnpGenotype NoSignalGenotype(bool isNtc)
        {
            return isNtc ? SnpGenotype.NTC : SnpGenotype.Undetermined;
        }

        /// <summary>
        /// 删去板上已不用的检测器的结果.
        /// </summary>
        public static void RemoveUnusedDetectors(Experiment exper)
        {
            HashSet<string> usedNames = new HashSet<string>(exper.Plate.GetUsedDetectors().Select(d => d.Name));
            // Matching is by detector name. A result is dropped only when its name is not among
            // the names of the detectors used on the plate.
            exper.Analysis.Result.SnpResult.WdResults.RemoveAll(x => !usedNames.Contains(x.DetectorName));
        }

        /// <summary>
        /// 用新结果替换 <paramref name="detectorNames"/> 这些检测器的旧结果; 旧结果中手工指定的基因型
        /// (按孔与检测器对应) 保留到新结果上.
        /// </summary>
        public static void ReplaceResults(SnpResult snpResult, ICollection<string> detectorNames, IList<SnpWdResult> newResults)
        {
            // The old results are copied into a separate list, so removing entries from WdResults
            // later does not change what the loop below can match.
            List<SnpWdResult> oldResults = snpResult.WdResults
                .Where(x => detectorNames.Contains(x.DetectorName))
                .ToList();
            foreach (SnpWdResult result in newResults)
            {
                // Only results marked manual are carried over. If more than one manual result
                // exists for the same well and detector, the first one in list order is used.
                SnpWdResult old = oldResults.FirstOrDefault(x => x.IsManual
                    && x.WellIndex == result.WellIndex && x.DetectorName == result.DetectorName);
                if (old != null)
                {
                    result.Genotype = old.Genotype;
                    result.IsManual = true;
                }
            }

            // Every old result for the listed detectors is removed. A manual genotype on a well
            // that has no new result is therefore not kept.
            snpResult.WdResults.RemoveAll(x => detectorNames.Contains(x.DetectorName));
            snpResult.WdResults.AddRange(newResults);
        }
    }
}
