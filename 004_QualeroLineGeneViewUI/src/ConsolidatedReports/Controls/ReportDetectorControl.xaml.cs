/*
 * Fills the detector grid with one row per assay used on the plate, giving its target, dye,
 * channel, task types and well count. UpdateView reads ExperimentViewModel, so that property must
 * be set before it is called.
 */
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The targets used on the plate: assay, dye, channel, the tasks they have and their wells.
    /// </summary>
    public partial class ReportDetectorControl : UserControl
    {
        public ReportDetectorControl()
        {
            this.InitializeComponent();
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public void UpdateView()
        {
            Experiment exp = this.ExperimentViewModel.Experiment;
            // The list is built once per UpdateView call, and the grid shows that snapshot until
            // the next call.
            this.dgDetector.ItemsSource = exp.GetPlateUsedAssays().Select(assay =>
            {
                // Gathers the assay tasks of this assay across every task of every well, so the
                // task types below come from the whole plate.
                AssayTask[] tasks = exp.Plate.Wells.SelectMany(w => w.Tasks.SelectMany(t => t.AssayTasks)).Where(a => a.Assay == assay).ToArray();
                // Channel shows the zero-based ChannelIndex counted from 1, so index 0 shows as 1.
                // A task type used in many wells is listed once because of Distinct. A well counts
                // once however many of its tasks use the assay.
                return new
                {
                    Target = assay.Detector.Name,
                    Assay = assay.Name,
                    Dye = assay.DyeName,
                    Channel = assay.ChannelIndex + 1,
                    Tasks = string.Join(", ", tasks.Select(a => a.TaskType).Distinct().Select(t => t.GetEnumText())),
                    Wells = exp.Plate.Wells.Count(w => w.Tasks.Any(t => t.AssayTasks.Any(a => a.Assay == assay))),
                };
            }).ToList();
        }
    }
}
