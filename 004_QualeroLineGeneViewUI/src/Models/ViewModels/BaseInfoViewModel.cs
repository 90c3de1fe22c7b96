/*
 * Exposes an experiment's basic properties for editing. It reads and writes straight through to
 * experiment.Properties, so the view model and the experiment never hold separate copies. The
 * detector list is built from the experiment. Adding or replacing entries in that list pushes any
 * new detectors back into experiment.Detectors. Removing entries leaves the experiment's detectors
 * as they are.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Specialized;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services.ExperimentEditHelpers;

    /// <summary>
    /// 实验的基本信息: 名称、备注、用户、被动参考染料与检测器 (每个检测一项). 修改直接写入实验.
    /// </summary>
    public class BaseInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// Every property reads and writes this object's Properties directly, so edits take effect
        /// in the experiment immediately.
        /// </summary>
        private readonly Experiment experiment;

        public BaseInfoViewModel(Experiment experiment)
        {
            this.experiment = experiment;
            this.Detectors = new DetectorViewModels(experiment);
            // Keeps experiment.Detectors in step with detectors added through this list.
            this.Detectors.CollectionChanged += this.Detectors_CollectionChanged;
        }

        public string ExperimentName
        {
            get { return this.experiment.Properties.Name; }
            set
            {
                this.experiment.Properties.Name = value;
                this.OnPropertyChanged("ExperimentName");
            }
        }

        public string Comment
        {
            get { return this.experiment.Properties.Comment; }
            set
            {
                this.experiment.Properties.Comment = value;
                this.OnPropertyChanged("Comment");
            }
        }

        public string UserName
        {
            get { return this.experiment.Properties.UserName; }
            set
            {
                this.experiment.Properties.UserName = value;
                this.OnPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// 可选的被动参考染料 (按实验的运行状态).
        /// </summary>
        public string[] AvailablePassiveReferenceDyes
        {
            // Recomputed from the experiment on each read; no change notification is raised here
            // when the result changes.
            get { return this.experiment.GetAvailablePassiveReferenceDyes(); }
        }

        public string PassiveReferenceDyeName
        {
            get { return this.experiment.Properties.PassiveReferenceDyeName; }
            set
            {
                this.experiment.Properties.PassiveReferenceDyeName = value;
                this.OnPropertyChanged("PassiveReferenceDyeName");
            }
        }

        public DetectorViewModels Detectors { get; private set; }

        /// <summary>
        /// 列表中的检测器都在实验的检测器中.
        /// </summary>
        internal void WriteToExperiment()
        {
            // Several rows, one per assay, can share a detector. For example, rows FAM and HEX of
            // detector D yield D twice, and Distinct keeps it once.
            foreach (Detector detector in this.Detectors.Select(x => x.Detector).Distinct())
            {
                // The existing entries are checked first, so a detector already in the experiment
                // is not added a second time.
                if (!this.experiment.Detectors.Contains(detector))
                {
                    this.experiment.Detectors.Add(detector);
                }
            }
        }

        private void Detectors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Replace write back; Remove, Move and Reset leave experiment.Detectors
            // unchanged.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                this.WriteToExperiment();
            }
        }
    }
}
