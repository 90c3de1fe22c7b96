using System.Collections.ObjectModel;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The relative quantification results of the report, split over pages as needed.
    /// </summary>
    public partial class ReportRqAnalysisResultTableControl : UserControl, IReportPagingControl
    {
        private readonly ObservableCollection<RqAnalysisResultTableViewModel> shownRows = new ObservableCollection<RqAnalysisResultTableViewModel>();
        private RqAnalysisResultTableViewModel[] allRows = new RqAnalysisResultTableViewModel[0];
        private ExperimentViewModel experimentViewModel;

        public ReportRqAnalysisResultTableControl()
        {
            this.InitializeComponent();
            this.dgRqResult.ItemsSource = this.shownRows;
        }

        public ExperimentViewModel ExperimentViewModel
        {
            get { return this.experimentViewModel; }
            set
            {
                this.experimentViewModel = value;
                RqResultViewModel result = new RqResultViewModel(value.Experiment);
                RqAnalysisResultTableControl.ShowAlgorithmColumns(result, this.colDeltaCtMean, this.colDeltaCtSD, this.colDeltaDeltaCt);
                this.allRows = result.Results.ToArray();
                this.UpdateView(0, this.allRows.Length);
            }
        }

        public void SetDataGridMinWidth(int minWidth)
        {
            this.dgRqResult.MinWidth = minWidth;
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
