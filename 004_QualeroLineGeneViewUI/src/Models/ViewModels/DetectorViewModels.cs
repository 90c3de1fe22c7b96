/*
 * Flattens an experiment's detectors into one observable entry per assay, and keeps each
 * detector's endogenous-control flag in line with the relative quantification setting. Reload
 * clears and rebuilds the whole list from the experiment, and it runs once from the constructor.
 * Every entry is built with the same list of dyes used on the plate.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 实验的检测器, 每个检测一项.
    /// </summary>
    public class DetectorViewModels : ObservableCollection<DetectorDisplayViewModels>
    {
        private readonly Experiment experiment;

        public DetectorViewModels(Experiment experiment)
        {
            this.experiment = experiment;
            this.Reload();
        }

        public Experiment Experiment
        {
            get { return this.experiment; }
        }

        /// <summary>
        /// 按实验的检测器重新填充.
        /// </summary>
        internal void Reload()
        {
            this.Clear();
            // The used dyes are read once per reload and shared by every entry. ToList keeps the
            // plate from being queried again for each assay.
            var usedDyes = this.experiment.GetPlateUsedDyes().ToList();
            foreach (Detector detector in this.experiment.Detectors)
            {
                // One DetectorViewModel is shared by all of a detector's entries. Index restarts
                // at 0 for each detector, so a detector with two assays gives entries with Index 0
                // and 1.
                var detectorViewModel = new DetectorViewModel(detector);
                int index = 0;
                foreach (Assay assay in detector.Assays)
                {
                    this.Add(new DetectorDisplayViewModels(usedDyes, detectorViewModel, assay) { Index = index++ });
                }
            }
        }

        /// <summary>
        /// 检测器的内参标记与相对定量设置中的内参检测器一致.
        /// </summary>
        public void SynchronousEndogenousControlWithRqAnalysisSetting()
        {
            // A null RqSetting clears the flag on every listed detector.
            RqAnalysisSetting setting = this.experiment.Analysis.Setting.RqSetting;
            // A detector appears once per assay in this list, so Distinct collapses those entries
            // and each detector is updated once.
            foreach (Detector detector in this.Select(x => x.Detector).Distinct())
            {
                detector.IsEndogenousControl = setting != null && setting.IsEndogenousControl(detector.Name);
            }
        }
    }
}
