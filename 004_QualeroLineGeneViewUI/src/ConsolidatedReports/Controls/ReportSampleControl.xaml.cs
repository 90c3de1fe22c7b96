using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The samples of the experiment and the wells they are in, split over pages as needed.
    /// </summary>
    public partial class ReportSampleControl : ReportPagedTableControl
    {
        public ReportSampleControl()
        {
            this.InitializeComponent();
            this.ShowRowsIn(this.dgSample);
        }

        /// <summary>
        /// All the samples of the experiment.
        /// </summary>
        protected override IEnumerable<object> CreateRows(ExperimentViewModel experimentViewModel)
        {
            Experiment exp = experimentViewModel.Experiment;
            return exp.Samples.Select(s => (object)new
            {
                SampleId = s.SampleId,
                SampleName = s.SampleName,
                Wells = string.Join(", ", exp.Plate.Wells.Where(w => w.SampleId == s.SampleId).Select(w => w.Name)),
            });
        }
    }
}
