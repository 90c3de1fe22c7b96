/*
 * Combines the experiments of a gene-expression study into one merged experiment and runs relative
 * quantification over it. MergeExperiments pools dyes, detectors and samples, with the first entry
 * winning on a duplicate name or sample ID. It keeps only wells that have a sample and only
 * Unknown tasks, and numbers them one after another across all experiments. It then remaps each
 * experiment's well results to the new numbers and computes sample-level results for each detector
 * and sample. Analyze runs the merge first, then seeds the RQ setting and runs
 * RelativeAnalysisAlgorithm on a fresh RqResult.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.Relative;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class GeneStudyAnalyzer
    {
        public static void Analyze(GeneStudyInfo studyInfo)
        {
            MergeExperiments(studyInfo);

            // The merge has still stored an empty merged experiment, but with no experiments the
            // RQ setting and result are cleared.
            if (studyInfo.Experiments.Count == 0)
            {
                studyInfo.RqSetting = null;
                studyInfo.RqResult = null;
                return;
            }

            // An existing study setting is kept. Only a missing one is deep-copied from the first
            // experiment, so later edits do not reach that experiment.
            if (studyInfo.RqSetting == null) studyInfo.RqSetting = studyInfo.Experiments.First().RqSetting.DeepClone();
            studyInfo.RqResult = new RqResult();

            RqAnalysisContext context = new RqAnalysisContext(studyInfo);
            RelativeAnalysisAlgorithm alg = new RelativeAnalysisAlgorithm();
            alg.Execute(context);
        }

        public static void MergeExperiments(GeneStudyInfo studyInfo)
        {
            MergedStudyExperiment mergedExper = new MergedStudyExperiment();

            // Shared by all experiments, so merged well indexes stay unique. Three experiments
            // with 10 kept wells each give indexes 0 to 29.
            short nWell = 0;
            foreach (StudyExperiment exper in studyInfo.Experiments)
            {
                //1.合并染料,探针,样本
                foreach (Dye dye in exper.Dyes)
                {
                    if (mergedExper.Dyes.Any(x => x.Name == dye.Name)) continue;
                    mergedExper.Dyes.Add(dye);
                }

                foreach (Detector detector in exper.Detectors)
                {
                    if (mergedExper.Detectors.Any(x => x.Name == detector.Name)) continue;
                    mergedExper.Detectors.Add(detector);
                }

                foreach (Sample sample in exper.Samples)
                {
                    if (mergedExper.Samples.Any(x => x.SampleId == sample.SampleId)) continue;
                    mergedExper.Samples.Add(sample);
                }

                //2.只保留有样本且只含Unknown任务的Well
                Dictionary<short, short> wellKVPair = new Dictionary<short, short>();
                foreach (var well in exper.Wells)
                {
                    if (string.IsNullOrEmpty(well.SampleId)) continue;
                    // A well is dropped entirely if any of its tasks is not Unknown, such as
                    // Standard.
                    if (well.Tasks.Any(x => x.TaskType != AssayTaskType.Unknown)) continue;

                    wellKVPair.Add(well.WellIndex, nWell);
                    Well newWell = new Well(nWell){SampleId = well.SampleId };
                    
                    foreach (DetectorTask task in well.Tasks)
                    {
                        if (task.TaskType == AssayTaskType.Unknown) newWell.Tasks.Add(task);
                    }
                    mergedExper.Wells.Add(newWell);
                    nWell++;
                }

                //3.去掉Well之后重设WcResults.WellIndex
                foreach (var wcResult in exper.WcResults)
                {
                    // Results of dropped wells are skipped. Kept results are cloned, so the source
                    // experiment keeps its original indexes.
                    if (!wellKVPair.ContainsKey(wcResult.WellIndex)) continue;
                    var newWcResult = wcResult.DeepClone();
                    newWcResult.WellIndex = wellKVPair[wcResult.WellIndex];
                    mergedExper.WcResults.Add(newWcResult);
                }

                MergedStudyExperiment.AssociateRelatedObjects(mergedExper);
            }

            CalculateScResult(mergedExper);

            studyInfo.MergedExperiment = mergedExper;
        }

        /// <summary>
        /// For each detector, wells that have a task for it are grouped by SampleId. Because
        /// samples are merged by ID, one group can hold wells from several experiments. Only the
        /// detector's first assay is used, for both the result and the channel filter.
        /// </summary>
        private static void CalculateScResult(MergedStudyExperiment mergedStudyExper)
        {
            MergedStudyExperiment mergedExper = mergedStudyExper;
            foreach (Detector detector in mergedExper.Detectors)
            {
                //1.计算符合条件的样本组
                var groups = mergedExper.Wells.Where(x => x.Tasks.Any(t => t.Detector == detector)).ToArray()
                    .GroupBy(x => x.SampleId).ToArray();

                //2.计算SC结果
                foreach (var wells in groups)
                {
                    var firstWell = wells.First();
                    CtScResult scResult = new CtScResult(firstWell.SampleId, detector.Assays[0], AssayTaskType.Unknown);
                    var ctResults = mergedExper.WcResults.Where(x => x.ChannelIndex == detector.Assays[0].ChannelIndex && wells.Any(y => y.WellIndex == x.WellIndex)).ToArray();

                    CtScResultHelper.Calculate(scResult, ctResults);
                    mergedExper.ScResults.Add(scResult);
                }
            }
        }
    }
}
