/*
 * Exports an inspection result summary by copying an .xls template to the output path and filling
 * its first sheet. Row 0 gets the run date and row 1 gets the report name with the hospital name.
 * From row 2, each inspection sheet produces one row per assay result. Patient fields and
 * per-assay values come from the nested _ValueProvider, which extends
 * AbsoluteInspectionSheetValueProvider and formats the assay name, concentration and conclusion.
 */
using Qualero.LineGene.Commons.Excel;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Reports;
using System.Data;
using System.IO;

namespace Qualero.LineGene.Services
{
    public class InspectionResultSummaryHelper
    {
        /// <summary>
        /// Positions inside the row array; ColConclusion + 1 also sizes that array to 10 columns.
        /// </summary>
        private const int ColAssay = 6;
        private const int ColResult = 8;
        private const int ColConclusion = 9;

        public static void Export(Experiment exper, string outputPath)
        {
            string templatePath = GetExcelTemplatePath(exper);
            // An existing file is deleted first, because File.Copy without overwrite throws when
            // the target exists.
            if (File.Exists(outputPath))
                File.Delete(outputPath);
            File.Copy(templatePath, outputPath);
            using (ExcelWrapper wrapper = new ExcelWrapper(outputPath))
            {
                ExportCore(exper, wrapper.Book);
                // The copy is saved in place; the template itself is never opened for writing.
                wrapper.Book.Save(wrapper.Book.ExcelPath);
            }
        }

        private static string GetExcelTemplatePath(Experiment exper)
        {
            // The template folder depends on the report type derived from the experiment type.
            string dir = ReportConfigHelper.GetConfigDir(ReportConfigHelper.SnpOrAbsoluteReportType(exper.Properties.ExperimentType));
            return Path.Combine(dir, "inspection_result_summary.xls");
        }

        private static void ExportCore(Experiment exper, ExcelWorkbook excelBook)
        {
            var excelSheet = excelBook.GetSheet(0);
            // Uses the run start time, formatted with a localized format string.
            excelSheet.SetCellText(0, 0, exper.RunInfo.StartTime.ToString(I18nHelper.GetMessage("InspectionResultSummary.DateFormat")));

            // Shares the lookup that falls back to the default absolute report setting when the
            // experiment has none.
            var reportSetting = InspectionScheduleHelper.GetReportPrintSetting(exper);
            string hospitalName = reportSetting.Properties.Get(KnownColumns.HospitalName);
            
            excelSheet.SetCellText(0, 1, I18nHelper.GetMessage("InspectionResultSummary.ReportNameA", hospitalName));

            var dataProvider = new _ValueProvider(exper);
            // Data rows start at 2, below the two header rows written above.
            int row = 0x02;
            var values = new string[InspectionResultSummaryHelper.ColConclusion+1];
            for (int index = 0x00; index < dataProvider.InspectionSheetCount; index++)
            {
                dataProvider.SetCurrentInspectionSheet(index);
                // Layout: 0 SampleId, 1 Name, 2 Sex, 3 Age, 4 SampleName, 5 Department, 6 assay, 7
                // BedNo, 8 result, 9 conclusion.
                int col = 0;
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.SampleId);
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.Name);
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.Sex);
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.Age);
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.SampleName);
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.Department);
                // Skips column 6, which holds the assay name filled in for each result below.
                col++;
                values[col++] = dataProvider.GetDataFieldValue(KnownColumns.BedNo);

                var dtAssays = dataProvider.GetAssayResults();
                foreach (DataRow dtAssay in dtAssays.Rows)
                {
                    values[InspectionResultSummaryHelper.ColAssay] = dtAssay[KnownColumns.Assay].ToString();
                    values[InspectionResultSummaryHelper.ColResult] = dtAssay[KnownColumns.CalculatedConcentration].ToString();
                    // The unit is appended only to a non-empty result, so an undetected value
                    // stays blank without a stray unit.
                    if (!string.IsNullOrEmpty(values[InspectionResultSummaryHelper.ColResult]))
                        values[InspectionResultSummaryHelper.ColResult] += " " + dataProvider.GetDataFieldValue(KnownColumns.ConcentrationUnit);
                    values[InspectionResultSummaryHelper.ColConclusion] = dtAssay[KnownColumns.AqConclusion].ToString();
                    excelSheet.SetRowText(row, values);
                    row++;

                    // Blanks SampleId, Name, Sex and Age so they show only on a sheet's first
                    // assay row, while SampleName, Department and BedNo repeat. A sheet with no
                    // assay rows writes nothing, and the next sheet overwrites these columns.
                    for (int i = 0; i < 4; i++) values[i] = string.Empty;
                }
            }
        }

        private class _ValueProvider : AbsoluteInspectionSheetValueProvider
        {
            /// <summary>
            /// Passes fixed constructor arguments to the base provider.
            /// </summary>
            public _ValueProvider(Experiment exper)
                : base(exper, 100, false)
            {
            }

            public DataTable GetAssayResults()
            {
                // Asks the base provider for a table holding only the assay, concentration and
                // conclusion columns that ExportCore reads.
                return GetAbsoluteTestResult(null, new string[] { KnownColumns.Assay, KnownColumns.CalculatedConcentration, KnownColumns.AqConclusion });
            }

            /// <summary>
            /// The name rules match AssayHelper.GetTargetName, except that the detector prefix
            /// depends on how many detectors the current report holds, not on how many assays the
            /// detector has.
            /// </summary>
            protected override string GetAbsoluteTestItemValue(AqReportAssayItemEx item, string columnName)
            {
                var aqItem = item.AqAssay;
                if (columnName == KnownColumns.Assay)
                {
                    if (!string.IsNullOrEmpty(item.Assay.Name))
                    {
                        if (_currentOneReport.DetectorCount > 1)
                            return item.Assay.Detector.Name + " " + item.Assay.Name;
                        else
                            return item.Assay.Name;
                    }
                    else if (item.Assay.Detector.Assays.Count == 1)
                    {
                        return item.Assay.Detector.Name;
                    }
                    else
                    {
                        if (_currentOneReport.DetectorCount > 1)
                            return item.Assay.Detector.Name + " " + item.Assay.DyeName;
                        else
                            return item.Assay.DyeName;
                    }
                }
                else if (columnName == KnownColumns.CalculatedConcentration)
                {
                    // A zero or negative detection result gives an empty cell.
                    if (aqItem.DetectResult <= 0)
                        return string.Empty;
                    else
                        return ConcentrationHelper.Format(aqItem.DetectResult);
                }
                else if (columnName == KnownColumns.AqConclusion)
                {
                    return I18nHelper.GetEnumText(aqItem.Conclusion);
                }
                // Other columns get null.
                return null;
            }

            /// <summary>
            /// Every assay item is included.
            /// </summary>
            protected override bool IsPrinted(AqReportAssayItem item) { return true; }
        }
    }
}
