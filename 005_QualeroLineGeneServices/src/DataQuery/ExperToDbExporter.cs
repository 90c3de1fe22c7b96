/*
 * Exports an experiment's column values for each sample and assay to the query database through
 * DataAccessor. PrepareExportData builds one dictionary row per distinct assay of each sample,
 * using the query columns plus the fluorescence column. Execute then asks before overwriting
 * records that share a sample id and inserts every row under new sequential ids. Only after that
 * does it delete the old ids. OverwriteConfirm can be replaced so the question is answered without
 * a message box.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Impl;
using Commons;

namespace Qualero.LineGene.Services.DataQuery
{
    public class ExperToDbExporter
    {
        private readonly Experiment exper;
        private readonly DataAccessor accessor;

        /// <summary>
        /// Returning false cancels the export before anything is written.
        /// </summary>
        public Predicate<string> OverwriteConfirm = x => MsgBoxHelper.MsgBox.ShowYesNo(x) == MsgBoxResult.Yes;
        

        public ExperToDbExporter(Experiment exper, DataAccessor accessor)
        {
            this.exper = exper;
            this.accessor = accessor;
        }
        
        public void Execute()
        {
            var dataRows = PrepareExportData();
            // Rows with no sample id value are skipped here, since empty values are never added
            // to a row.
            var sampleIdsInData = dataRows.Where(x => x.ContainsKey(KnownColumns.SampleId)).Select(x => x[KnownColumns.SampleId]).Distinct().ToArray();
            var existIds = accessor.GetIDsBySampleIds(sampleIdsInData);
            if (existIds.Length > 0)
            {
                if (!ConfirmOverwriteSameSampleId()) return;
            }


            // Each row gets the next id, and all its columns share that id. For example, if
            // GetMaxID returns 40, three rows get 41, 42 and 43. ToArray runs the lazy Select
            // once, so maxId is incremented exactly once per row.
            int maxId = accessor.GetMaxID();
            var columns = dataRows.Select(x =>
            {
                maxId++;
                return x.Select(y =>
                {
                    var c = new SampleDataColumn() { ID = maxId, ColumnName = y.Key };
                    // Values longer than 100 characters go to ColumnValue2 and leave ColumnValue
                    // null; shorter values go to ColumnValue.
                    if (y.Value != null && y.Value.Length > 100) c.ColumnValue2 = y.Value; else c.ColumnValue = y.Value;
                    return c;
                }).ToArray();
            }).ToArray();
            accessor.Insert(columns);

            
            // existIds was read before the insert, so only the older records are deleted. If
            // Insert throws, this line is never reached and the old records remain.
            if(existIds.Length > 0) accessor.DeleteByIDs(existIds);
        }

        private bool ConfirmOverwriteSameSampleId()
        {
            return OverwriteConfirm(I18nHelper.GetMessage("ConfirmOverwriteQueryDataWithSameSampleId"));
        }

        private IEnumerable<Dictionary<string, string>> PrepareExportData()
        {
            IEnumerable<ColumnDef> queryColumns = exper.ColumnSetting.GetQueryColumns();
            EnsureIncludeFluorescenceColumn(ref queryColumns);

            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            ISampleAssayValueProvider provider = new FilterSampleAssayValueProvider(exper);
            foreach (Sample sample in exper.Samples)
            {
                // Assays are collected from every well holding the sample, across all its tasks;
                // Distinct drops an assay that appears in more than one well or task.
                var assays = (from well in exper.Plate.Wells
                    where well.SampleId == sample.SampleId
                    from task in well.Tasks
                    from assay in task.Assays
                    select assay)
                    .Distinct().ToArray();
                foreach (Assay assay in assays)
                {
                    provider.SetSampleAssay(sample, assay);
                    Dictionary<string, string> row = new Dictionary<string, string>();
                    foreach (ColumnDef column in queryColumns)
                    {
                        string val = provider.GetColumnValue(column);
                        // Empty values are left out, so rows can have different sets of keys.
                        if (!string.IsNullOrEmpty(val))
                        {
                            if (column.IsDateOrTime())
                            {
                                // DateTime.Parse uses the current culture and throws on text it
                                // cannot parse; parsed values are stored in one sortable format.
                                val = DateTime.Parse(val).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            row.Add(column.Name, val);
                        }
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }


        /// <summary>
        /// The column is added only if the column setting defines it. The caller's sequence is
        /// copied into a new list and the ref parameter is reassigned, so the original sequence is
        /// left unchanged.
        /// </summary>
        private void EnsureIncludeFluorescenceColumn(ref IEnumerable<ColumnDef> queryColumns)
        {
            if (!queryColumns.Any(x => x.Name == KnownColumns.Fluorescence))
            {
                ColumnDef fluColumn = exper.ColumnSetting.Columns.FirstOrDefault(x => x.Name == KnownColumns.Fluorescence);
                if (fluColumn != null)
                {
                    var lst = new List<ColumnDef>(queryColumns);
                    lst.Add(fluColumn);
                    queryColumns = lst;
                }
            }
        }
    }
}
