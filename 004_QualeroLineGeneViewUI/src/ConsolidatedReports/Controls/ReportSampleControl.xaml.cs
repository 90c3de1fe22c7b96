using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The samples of the experiment and the wells they are in, split over pages as needed.
    /// </summary>
    public partial class ReportSampleControl : UserControl, IReportPagingControl
    {
        private readonly ObservableCollection<object> shownRows = new ObservableCollection<object>();
        private object[] allRows = new object[0];
        private ExperimentViewModel experimentViewModel;

        public ReportSampleControl()
        {
            this.InitializeComponent();
            this.dgSample.ItemsSource = this.shownRows;
        }

        /// <summary>
        /// Setting the experiment lists all its samples.
        /// </summary>
        public ExperimentViewModel ExperimentViewModel
        {
            get { return this.experimentViewModel; }
            set
            {
                this.experimentViewModel = value;
                Experiment exp = value.Experiment;
                this.allRows = exp.Samples.Select(s => (object)new
                {
                    SampleId = s.SampleId,
                    SampleName = s.SampleName,
                    Wells = string.Join(", ", exp.Plate.Wells.Where(w => w.SampleId == s.SampleId).Select(w => w.Name)),
                }).ToArray();
                this.UpdateView(0, this.allRows.Length);
            }
        }

        public void SetDataGridMinWidth(int minWidth)
        {
            this.dgSample.MinWidth = minWidth;
        }

        public void UpdateView(int index, int count)
        {
            this.shownRows.Clear();
            for (int i = 0; i < count; i++)
                this.shownRows.Add(this.allRows[index + i]);
        }

        public int GetTotalCount()
        {
            return this.allRows.Length;
        }

        public double GetHeaderHeight()
        {
            return 20;
        }
    }
}
