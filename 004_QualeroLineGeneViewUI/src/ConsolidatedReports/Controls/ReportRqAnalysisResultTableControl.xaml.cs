/*
 * A paged report table whose rows are the relative quantification results of the experiment. The
 * base class keeps all rows and shows one page at a time in dgRqResult.
 */
using System.Collections.Generic;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The relative quantification results of the report, split over pages as needed.
    /// </summary>
    public partial class ReportRqAnalysisResultTableControl : ReportPagedTableControl
    {
        public ReportRqAnalysisResultTableControl()
        {
            this.InitializeComponent();
            // Must follow InitializeComponent, because dgRqResult is created there.
            this.ShowRowsIn(this.dgRqResult);
        }

        protected override IEnumerable<object> CreateRows(ExperimentViewModel experimentViewModel)
        {
            RqResultViewModel result = new RqResultViewModel(experimentViewModel.Experiment);
            // The three delta Ct columns are passed to
            // RqAnalysisResultTableControl.ShowAlgorithmColumns together with this result before
            // the rows are returned.
            RqAnalysisResultTableControl.ShowAlgorithmColumns(result, this.colDeltaCtMean, this.colDeltaCtSD, this.colDeltaDeltaCt);
            return result.Results;
        }
    }
}
