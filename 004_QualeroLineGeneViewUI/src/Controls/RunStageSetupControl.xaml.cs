using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The stages and steps of a run program, read only, with the stage and step that the instrument
    /// is running selected.
    /// </summary>
    public partial class RunStageSetupControl : UserControl
    {
        private ObservableCollection<RunStageViewModel> stageList = new ObservableCollection<RunStageViewModel>();
        private int currentStage = -1;
        private int currentStep = -1;

        public RunStageSetupControl()
        {
            InitializeComponent();
            lbStages.ItemsSource = stageList;
        }

        public ObservableCollection<RunStageViewModel> StageList
        {
            get { return stageList; }
            set
            {
                stageList = value ?? new ObservableCollection<RunStageViewModel>();
                lbStages.ItemsSource = stageList;
                showCurrent();
            }
        }

        /// <summary>
        /// Index of the running stage; -1 for none.
        /// </summary>
        public int CurrentStage
        {
            get { return currentStage; }
            set
            {
                currentStage = value;
                showCurrent();
            }
        }

        /// <summary>
        /// Index of the running step in the running stage; -1 for none.
        /// </summary>
        public int CurrentStep
        {
            get { return currentStep; }
            set
            {
                currentStep = value;
                showCurrent();
            }
        }

        private void showCurrent()
        {
            for (int i = 0; i < stageList.Count; i++)
            {
                RunStageViewModel stage = stageList[i];
                int step = i == currentStage && currentStep < stage.Steps.Count ? currentStep : -1;
                if (stage.SelectedIdx != step)
                    stage.SelectedIdx = step;
            }
            lbStages.SelectedIndex = currentStage < stageList.Count ? currentStage : -1;
            if (lbStages.SelectedItem != null)
                lbStages.ScrollIntoView(lbStages.SelectedItem);
        }

        private void List_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The selection shows the run, so clicks on the items do not change it; the scroll bar
            // still works.
            if (ItemsControl.ContainerFromElement((ItemsControl)sender, e.OriginalSource as DependencyObject) != null)
                e.Handled = true;
        }
    }
}
