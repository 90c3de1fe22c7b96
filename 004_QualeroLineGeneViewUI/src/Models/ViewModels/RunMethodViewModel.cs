/*
 * Keeps an observable list of stage view models in step with the experiment's program. Reload
 * fills the list from the program. Any later change to the list then rewrites the program's stage
 * list in list order. The isLoading flag stops Reload's own Clear and Add calls from being written
 * back.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 设置的运行程序: 各阶段. 阶段的增删直接写入实验的程序.
    /// </summary>
    public class RunMethodViewModel : ViewModelBase
    {
        private readonly Experiment experiment;

        /// <summary>
        /// True only while Reload runs. Without it, the Clear at the start of Reload would empty
        /// the program's stages before the loop reads them.
        /// </summary>
        private bool isLoading;

        public RunMethodViewModel(Experiment experiment)
        {
            this.experiment = experiment;
            this.RunStages = new ObservableCollection<RunStageViewModel>();
            this.RunStages.CollectionChanged += this.RunStages_CollectionChanged;
            this.Reload();
        }

        public ObservableCollection<RunStageViewModel> RunStages { get; private set; }

        /// <summary>
        /// 按实验的程序重新填充.
        /// </summary>
        internal void Reload()
        {
            this.isLoading = true;
            this.RunStages.Clear();
            foreach (RunStage stage in this.experiment.Program.Stages)
            {
                this.RunStages.Add(new RunStageViewModel(stage));
            }
            this.isLoading = false;
        }

        /// <summary>
        /// 实验程序的阶段与列表相同.
        /// </summary>
        internal void WriteToProgram()
        {
            // Clears the program's stages and adds every listed stage again, so the program order
            // matches the list order. A stage listed twice is added twice.
            this.experiment.Program.Stages.Clear();
            foreach (RunStageViewModel stage in this.RunStages)
            {
                this.experiment.Program.Stages.Add(stage.RunStage);
            }
        }

        private void RunStages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.isLoading)
            {
                return;
            }
            // Any kind of list change rewrites the whole program stage list; the single change is
            // not applied on its own.
            this.WriteToProgram();
        }
    }
}
