/*
 * Wraps one program stage and its steps. The constructor wraps each existing step, links it back
 * to this stage, and then subscribes to the step list. From then on, any list change rebuilds the
 * stage's own step list in list order. The cycle count and the selected step index raise change
 * notices, and the stage type and its display name are read from the stage.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 运行程序的一个阶段. 循环数与步骤的增删直接写入阶段.
    /// </summary>
    public class RunStageViewModel : ViewModelBase
    {
        private int selectedIdx = -1;

        public RunStageViewModel(RunStage runStage)
        {
            this.RunStage = runStage;
            this.Steps = new ObservableCollection<RunStepViewModel>();
            foreach (RunStep step in runStage.Steps)
            {
                this.Steps.Add(new RunStepViewModel(step) { RunStageViewModel = this });
            }
            // Subscribed after the first fill, so wrapping the existing steps does not rewrite the
            // stage's list.
            this.Steps.CollectionChanged += this.Steps_CollectionChanged;
        }

        public RunStage RunStage { get; private set; }

        public RunStageType StageType
        {
            get { return this.RunStage.StageType; }
        }

        /// <summary>
        /// 阶段类型的显示文本.
        /// </summary>
        public string StageName
        {
            get { return this.StageType.GetEnumText(); }
        }

        public int CycleCount
        {
            get { return this.RunStage.CycleCount; }
            set
            {
                this.RunStage.CycleCount = value;
                this.OnPropertyChanged("CycleCount");
            }
        }

        public ObservableCollection<RunStepViewModel> Steps { get; private set; }

        /// <summary>
        /// 选中的步骤序号; 没有时为 -1.
        /// </summary>
        public int SelectedIdx
        {
            get { return this.selectedIdx; }
            set
            {
                this.selectedIdx = value;
                this.OnPropertyChanged("SelectedIdx");
            }
        }

        private void Steps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The model's step list is cleared and rebuilt from the view list, and each step's
            // Stage is pointed at this stage. A step dropped in from another stage is moved over
            // this way.
            this.RunStage.Steps.Clear();
            foreach (RunStepViewModel step in this.Steps)
            {
                step.RunStep.Stage = this.RunStage;
                this.RunStage.Steps.Add(step.RunStep);
                // Only steps linked to another stage are reassigned. This avoids raising two
                // change notices for every step on each list change.
                if (step.RunStageViewModel != this)
                {
                    step.RunStageViewModel = this;
                }
            }
        }
    }
}
