/*
 * Fills a confirmation dialog before a run. It shows the run check messages and a summary of the
 * experiment: its name, type, the number of wells that have tasks, its stages and the cover
 * temperature. OK sets DialogResult to true. When ExperimentViewModel is null, only the messages
 * are shown.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Asks before a run starts: it shows what will run and the messages of the run check.
    /// </summary>
    public partial class RunConfirmWindow : Window
    {
        public RunConfirmWindow()
        {
            InitializeComponent();
            // The main window is set as owner in the constructor, so callers don't need to set it.
            Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// The messages of the run check (null for none).
        /// </summary>
        public string[] Messages { get; set; }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lbMessages.ItemsSource = Messages ?? new string[0];
            // The message list is collapsed when there are no messages, whether Messages is null
            // or empty.
            lbMessages.Visibility = Messages == null || Messages.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (ExperimentViewModel == null)
                return;
            var experiment = ExperimentViewModel.Experiment;
            txbName.Text = experiment.Properties.Name;
            txbType.Text = experiment.Properties.ExperimentType.GetEnumText();
            // Counts only wells that have at least one task, not every well on the plate.
            txbWells.Text = experiment.Plate.Wells.Count(w => w.Tasks.Count > 0).ToString(CultureInfo.CurrentCulture);
            txbProgram.Text = string.Join(", ", ExperimentViewModel.RunMethodViewModel.RunStages.Select(describeStage));
            // The "0.#" format drops a zero decimal and rounds to one decimal place. For example,
            // 105 shows as "105 °C" and 104.56 as "104.6 °C".
            txbCoverTemp.Text = ExperimentViewModel.RunInitViewModel.CoverTemp.ToString("0.#", CultureInfo.CurrentCulture) + " °C";
        }

        private static string describeStage(RunStageViewModel stage)
        {
            // Each stage becomes, for example, "<localized stage type> x40 (3 steps)". Stages are
            // joined with ", ".
            return string.Format(CultureInfo.CurrentCulture, "{0} x{1} ({2} steps)", stage.StageType.GetEnumText(), stage.CycleCount, stage.Steps.Count);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
