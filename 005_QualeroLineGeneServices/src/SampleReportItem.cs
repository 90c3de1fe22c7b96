/*
 * Wraps one per-sample analysis result of an experiment for report display. Column values are
 * resolved from the sample, the detector name, the plate well or the result's own properties. The
 * constructor ties the result to its sample. For absolute quantification, or when
 * AppHelper.IsMeltReport is set, it also builds one AqReportAssayModel per quantified assay.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 样品分析结果分组
    /// </summary>
    public class SampleReportItem : ISampleReportItem
    {
        public readonly Experiment Exper;
        public ExperReportItem Report { get; private set; }
        private readonly Sample Sample;

        public SampleReportItem(Experiment exper, ExperReportItem report)
        {
            Exper = exper;
            Report = report;
            // The report's SampleId must match a sample in the experiment, or First throws.
            Sample = exper.Samples.First(x => x.SampleId == report.SampleId);

            // In every other case AqTestItems stays null.
            if (exper.Properties.ExperimentType == ExperimentType.AbsoluteQuantification || AppHelper.IsMeltReport)
            {
                var list = new System.Collections.Generic.List<AqReportAssayModel>();
                // The detector is found by the report's DetectorName. Each assay result is then
                // paired with that detector's assay on the same ChannelIndex: a result on channel
                // 2 is matched to the assay whose ChannelIndex is 2, and a missing detector or
                // channel throws.
                var detector = exper.Detectors.First(x => x.Name == report.DetectorName);
                foreach (var aqAssay in report.AqAssays)
                {
                    list.Add(new AqReportAssayModel(detector.Assays.First(x => x.ChannelIndex == aqAssay.ChannelIndex), aqAssay, this));
                }
                AqTestItems = list.ToArray();
            }
        }

        /// <summary>
        /// 绝对定量结果测试项
        /// </summary>
        public AqReportAssayModel[] AqTestItems { get; private set; }

        /// <summary>
        /// 获取指定属性的值
        /// </summary>
        /// <param name="columnName">字段名</param>
        public string GetValue(string columnName)
        {
			// Sample columns are checked first, so a name listed there wins over the test-item and
			// well columns. Any other name falls through to the result's own properties.
			if (Exper.ColumnSetting.SampleColumnNames().Contains(columnName))
				return Sample.Get(columnName);
			else if (columnName == KnownColumns.TestItem)
			{
				return Report.DetectorName;
			}
			else if (columnName == KnownColumns.Well)
				 return Exper.Plate.GetWellName((int)Report.WellIndex);
			else
				return Report.Properties.Get(columnName);
		}

		/// <summary>
        /// 指定属性的值
        /// </summary>
        /// <param name="columnName">字段名</param>
        /// <param name="value">值</param>
        public void SetValue(string columnName, string value)
        {
            // Only the result's properties are written, whatever the column. Sample fields and the
            // well are left unchanged.
            Report.Properties.Set(columnName, value);
        }
    }
}
