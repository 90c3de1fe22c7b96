/*
 * Wraps an experiment for editing and printing its sample report. The constructor picks the report
 * columns by experiment type. CanInput and IsAassayColumn classify columns by name, and
 * GetReportSamples wraps the experiment's stored report items for one report type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.Models.GeneralExperiment;
using Qualero.LineGene.Services.CustomReport201604;

namespace Qualero.LineGene.Services
{
    public class SampleReportEditor
    {
        public readonly Experiment Exper;
        public readonly IEnumerable<ColumnDef> Columns;
        public SampleReportEditor(Experiment exper)
        {
            this.Exper = exper;
            // A melt report uses the absolute column set whatever the experiment type. Types other
            // than Absolute, Snp and HRM throw NotImplementedException, so the order of these
            // checks matters.
            if (exper.Properties.ExperimentType == ExperimentType.Absolute || AppHelper.IsMeltReport)
            {
                this.Columns = exper.ColumnSetting.GetAbsoluteReportColumns();
            }
            else if (exper.Properties.ExperimentType == ExperimentType.Snp)
            {
                this.Columns = exper.ColumnSetting.GetSnpReportColumns();
            }
            else if (exper.Properties.ExperimentType == ExperimentType.HRM)
            {
                this.Columns = exper.ColumnSetting.GetHRMReportColumns();
            }
            else throw new NotImplementedException(exper.Properties.ExperimentType.ToString());
        }
        /// <summary>
        /// 列是否可以输入编辑
        /// </summary>
        public bool CanInput(string columnName)
        {
            // Sample columns and the Ct, calculated concentration, well, test item and genotype
            // columns are read-only. Every other name, including unknown ones, is editable.
            if (Exper.ColumnSetting.SampleColumnNames().Contains(columnName))
                return false;
            else if (columnName == KnownColumns.Ct
                || columnName == KnownColumns.CalculatedConcentration
                || columnName == KnownColumns.Well
                || columnName == KnownColumns.TestItem)
                return false;

            else if (columnName == KnownColumns.Genotype)
                return false;

            return true;
        }
        /// <summary>
        /// 是否为检测的结果列
        /// </summary>
        public bool IsAassayColumn(string columnName)
        {
            return columnName == KnownColumns.Assay
                || columnName == KnownColumns.CalculatedConcentration
                || columnName == KnownColumns.ReferenceConcentration
                || columnName == KnownColumns.ConcentrationConclusion;
        }
        /// <summary>
        /// 获取用于生成报告的样品的列表
        /// </summary>
        public IEnumerable<ISampleReportItem> GetReportSamples(ReportType reportType)
        {
            // Items are wrapped and copied into an array at once, so the result is a snapshot of
            // the current list. Melt and Custom1 read their own item lists, Custom1 with its own
            // item type; every other report type uses Items.
            if (reportType == ReportType.Melt)
            {
                return Exper.Report.MeltItems.Select(x => new SampleReportItem(Exper, x)).ToArray();
            }
            else if(reportType == ReportType.Custom1)
            {
                return Exper.Report.Custom1Items.Select(x => new Custom1SampleReportItem(Exper, x)).ToArray();
            }
            else
            {
                return Exper.Report.Items.Select(x => new SampleReportItem(Exper, x)).ToArray();
            }
        }
    }
}
