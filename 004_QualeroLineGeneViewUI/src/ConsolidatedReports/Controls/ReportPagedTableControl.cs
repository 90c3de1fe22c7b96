using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// A table of the report (ReportSampleControl, ReportRqAnalysisResultTableControl) split over
    /// pages: setting the experiment makes all its rows and shows them; UpdateView then shows the
    /// rows of one page.
    /// </summary>
    public abstract class ReportPagedTableControl : UserControl, IReportPagingControl
    {
        private readonly ObservableCollection<object> shownRows = new ObservableCollection<object>();
        private object[] allRows = new object[0];
        private ExperimentViewModel experimentViewModel;
        private DataGrid table;

        public ExperimentViewModel ExperimentViewModel
        {
            get { return this.experimentViewModel; }
            set
            {
                this.experimentViewModel = value;
                this.allRows = this.CreateRows(value).ToArray();
                this.UpdateView(0, this.allRows.Length);
            }
        }

        public void SetDataGridMinWidth(int minWidth)
        {
            this.table.MinWidth = minWidth;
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

        /// <summary>
        /// The grid that shows the rows of the page.
        /// </summary>
        protected void ShowRowsIn(DataGrid table)
        {
            this.table = table;
            table.ItemsSource = this.shownRows;
        }

        /// <summary>
        /// All the rows of the experiment.
        /// </summary>
        protected abstract IEnumerable<object> CreateRows(ExperimentViewModel experimentViewModel);
    }
}
