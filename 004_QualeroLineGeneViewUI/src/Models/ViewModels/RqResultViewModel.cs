/*
 * Builds one table row per standard deviation result of the experiment's relative quantification.
 * Each result is matched to an experiment sample by id and to a detector by name.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 实验的相对定量结果: 每个样本每个目标检测器一行.
    /// </summary>
    public class RqResultViewModel : ViewModelBase
    {
        public RqResultViewModel(Experiment experiment)
        {
            this.Experiment = experiment;
            // When nothing matches, a new sample or detector is made from the result's own id or
            // name, so every result still gets a row. The experiment's lists are not changed. With
            // duplicate ids or names, the first match is used.
            this.Results = experiment.Analysis.Result.RqResult.SdResults
                .Select(x => new RqAnalysisResultTableViewModel(
                    x,
                    experiment.Samples.FirstOrDefault(s => s.SampleId == x.SampleId) ?? new Sample(x.SampleId),
                    experiment.Detectors.FirstOrDefault(d => d.Name == x.DetectorName) ?? new Detector { Name = x.DetectorName }))
                .ToList();
        }

        public Experiment Experiment { get; private set; }

        /// <summary>
        /// 相对定量所用的算法.
        /// </summary>
        public RqAnalysisAlgorithm Algorithm
        {
            // Read from the experiment's current setting on each access, not stored.
            get { return this.Experiment.Analysis.Setting.RqSetting.Algorithm; }
        }

        public List<RqAnalysisResultTableViewModel> Results { get; private set; }
    }
}
