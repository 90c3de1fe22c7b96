/*
 * Keeps an observable sample list in step with the experiment's samples without making the list
 * the owner. Reload fills the list from the experiment. Each later list change removes from the
 * experiment only the samples that left the list, then adds any listed sample the experiment
 * lacks. The listed snapshot keeps the list as it was after the last change.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 实验的样本列表. 列表的增删直接写入实验的样本 (实验中不在列表里的样本不动).
    /// </summary>
    public class SampleInfoViewModel : ViewModelBase
    {
        private readonly Experiment experiment;

        /// <summary>
        /// True while Reload runs. Without it, the Clear in Reload would raise Reset and remove
        /// every previously listed sample from the experiment.
        /// </summary>
        private bool isLoading;

        /// <summary>
        /// A Reset event carries no old items, so this snapshot is the only record of what was
        /// removed.
        /// </summary>
        private List<SampleViewModel> listed = new List<SampleViewModel>();

        public SampleInfoViewModel(Experiment experiment)
        {
            this.experiment = experiment;
            this.Samples = new ObservableCollection<SampleViewModel>();
            this.Samples.CollectionChanged += this.Samples_CollectionChanged;
            this.Reload();
        }

        /// <summary>
        /// 导入了设置, 样本列表已按实验重建.
        /// </summary>
        public event EventHandler OnSetupOptionsImported;

        public ObservableCollection<SampleViewModel> Samples { get; private set; }

        /// <summary>
        /// 按实验的样本重新填充.
        /// </summary>
        internal void Reload()
        {
            this.isLoading = true;
            this.Samples.Clear();
            foreach (Sample sample in this.experiment.Samples)
            {
                this.Samples.Add(new SampleViewModel(sample));
            }
            this.isLoading = false;
            // The snapshot is retaken here because it is the baseline for the next Reset.
            this.listed = this.Samples.ToList();
        }

        internal void FireSetupOptionsImported()
        {
            if (this.OnSetupOptionsImported != null)
            {
                this.OnSetupOptionsImported(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 列表中的样本都在实验的样本中.
        /// </summary>
        internal void WriteToExperiment()
        {
            foreach (SampleViewModel sample in this.Samples)
            {
                // The Contains check avoids adding a sample twice. New samples are appended, so
                // the experiment's order is not made to match the list.
                if (!this.experiment.Samples.Contains(sample.Sample))
                {
                    this.experiment.Samples.Add(sample.Sample);
                }
            }
        }

        private void Samples_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.isLoading)
            {
                return;
            }
            // For example, with a list of A, B and C, Clear raises Reset and all three count as
            // removed. Removing B raises Remove with B in OldItems. Add carries no old items, so
            // nothing counts as removed.
            var removed = e.Action == NotifyCollectionChangedAction.Reset ? this.listed : e.OldItems == null ? new List<SampleViewModel>() : e.OldItems.Cast<SampleViewModel>().ToList();
            // A sample that was moved or replaced but is still listed stays in the experiment.
            foreach (SampleViewModel sample in removed.Where(x => !this.Samples.Contains(x)))
            {
                this.experiment.Samples.Remove(sample.Sample);
            }
            // Adds back anything listed that the experiment lacks, which covers items from Add and
            // Replace.
            this.WriteToExperiment();
            this.listed = this.Samples.ToList();
        }
    }
}
