/*
 * Wraps one sample's report item for report output. The constructor finds the sample by id and
 * turns each assay title into an AqReportAssayModel, using the experiment's matching detector and
 * dye. GetValue reads sample columns from the sample and all other columns from the report
 * properties, while SetValue writes only to the report properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.CustomReport201604
{
    public class Custom1SampleReportItem : ISampleReportItem
    {
        public readonly Experiment Exper;
        private readonly Sample Sample;
        public ExperReportItem Report { get; private set; }

        public Custom1SampleReportItem(Experiment exper, ExperReportItem report)
        {
            Exper = exper;
            Report = report;
            // First throws if the experiment has no sample with the report's sample id, and the
            // same holds for the detector and dye lookups below.
            Sample = exper.Samples.First(x => x.SampleId == report.SampleId);

            var aqTestItems = new List<AqReportAssayModel>();
            foreach (var item in report.AqAssays)
            {
                // The title is split at the last ':', so "Gene:A:FAM" gives detector "Gene:A" and
                // dye "FAM". A title with no ':' gives -1, and Substring(0, -1) throws
                // ArgumentOutOfRangeException.
                int idx = item.Title.LastIndexOf(':');
                string detectorName = item.Title.Substring(0, idx);
                string dyeName = item.Title.Substring(idx + 1);
                var assay = new Assay();
                assay.Detector = exper.Detectors.First(x => x.Name == detectorName);
                assay.Dye = exper.Dyes.First(x => x.Name == dyeName);
                var aqTestItem = new AqReportAssayModel(assay, item, this);
                aqTestItem.TestItem = item.Title;
                aqTestItems.Add(aqTestItem);
            }
            AqTestItems = aqTestItems.ToArray();
        }

        public AqReportAssayModel[] AqTestItems { get; private set; }
 
        public string GetValue(string columnName)
        {
            if (Exper.ColumnSetting.SampleColumnNames().Contains(columnName))
                return Sample.Get(columnName);

            return Report.Properties.Get(columnName);
        }

        /// <summary>
        /// Values are always written to the report properties, so for a sample column a later
        /// GetValue still returns the sample's own value.
        /// </summary>
        public void SetValue(string columnName, string value)
        {
            Report.Properties.Set(columnName, value);
        }
    }

}
