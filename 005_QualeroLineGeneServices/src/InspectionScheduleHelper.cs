/*
 * Exports an inspection schedule by copying an .xls template and filling its first sheet: a date,
 * a report name with the hospital, then from row 3 one row per assay task on each well that has
 * tasks. GetReportPrintSetting also serves InspectionResultSummaryHelper.
 */
using System;
using System.Linq;
using Qualero.LineGene.Commons.Excel;
using Qualero.LineGene.Models;
using System.IO;

namespace Qualero.LineGene.Services
{
    public static class InspectionScheduleHelper
    {
        /// <summary>
        /// ColTaskType 3 and ColAssay 8 are the two slots the field loop skips.
        /// </summary>
        private const int ColAssay = 8;
        private const int ColTaskType = 3;

        public static void Export(Experiment exper, string outputPath)
        {
            string templatePath = GetExcelTemplatePath(exper);
            // The old output file is removed because File.Copy here does not overwrite.
            if (File.Exists(outputPath))
                File.Delete(outputPath);
            File.Copy(templatePath, outputPath);
            using (ExcelWrapper wrapper = new ExcelWrapper(outputPath))
            {
                ExportCore(exper, wrapper.Book);
                wrapper.Book.Save(wrapper.Book.ExcelPath);
            }
        }

        private static string GetExcelTemplatePath(Experiment exper)
        {
            string dir = ReportConfigHelper.GetConfigDir(ReportConfigHelper.SnpOrAbsoluteReportType(exper.Properties.ExperimentType));
            return Path.Combine(dir, "inspection_schedule.xls");
        }

        private static void ExportCore(Experiment exper, ExcelWorkbook excelBook)
        {
            var excelSheet = excelBook.GetSheet(0);
            // An experiment that has not run yet has no start time, so the current time is
            // printed.
            if (exper.RunState == RunStatus.CreatedExpriement)
                excelSheet.SetCellText(0, 0, DateTime.Now.ToString(I18nHelper.GetMessage("InspectionSchedule.DateFormat")));
            else
                excelSheet.SetCellText(0, 0, exper.RunInfo.StartTime.ToString(I18nHelper.GetMessage("InspectionSchedule.DateFormat")));

            var reportSetting = GetReportPrintSetting(exper);
            string hospitalName = reportSetting.Properties.Get(KnownColumns.HospitalName);

            excelSheet.SetCellText(0, 1, I18nHelper.GetMessage("InspectionSchedule.ReportNameA", hospitalName));
            
            // Layout: 0 SampleId, 1 well name, 2 SampleName, 3 task type, 4 Name, 5 Sex, 6 Age, 7
            // Doctor, 8 assay, 9 Department.
            var values = new string[10];
            int row = 3;
            foreach (Well well in exper.Plate.Wells)
            {
                var tasks = well.Tasks.SelectMany(x => x.AssayTasks).ToArray();
                // Wells without any assay task produce no row.
                if (tasks.Length == 0)
                    continue;
                // A well with no sample id, or an id that matches no sample, gets blank sample
                // columns, but its well name is still printed.
                var sample = string.IsNullOrEmpty(well.SampleId) ? null : exper.Samples.FirstOrDefault(x => x.SampleId == well.SampleId);
                int col = 0;
                values[col++] = sample == null ? string.Empty : sample.SampleId;
                values[col++] = exper.Plate.GetWellName((int)well.WellIndex);
                values[col++] = sample == null ? string.Empty : sample.SampleName;
                col++;
                values[col++] = sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Name);
                values[col++] = sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Sex);
                values[col++] = sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Age);
                values[col++] = sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Doctor);
                col++;
                values[col++] = sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Department);

                foreach (AssayTask task in tasks)
                {
                    values[ColAssay] = AssayHelper.GetTargetName(task.Assay);
                    values[ColTaskType] = GetTaskTypeString(exper, task, sample);
                    excelSheet.SetRowText(row, values);
                    row++;
                    // Only SampleId is blanked for a well's later tasks; the well name and patient
                    // fields repeat on each row.
                    values[0] = string.Empty;
                }
            }
        }

        private static string GetTaskTypeString(Experiment exper, AssayTask assayTask, Sample sample)
        {
            // The key is this prefix joined to the enum name that I18nHelper returns for the task
            // type.
            string k = "InspectionSchedule.AssayTaskType." + I18nHelper.GetEnumName(assayTask.TaskType);
            return I18nHelper.GetMessage(k);
        }

        /// <summary>
        /// When the experiment has no report setting, the default Absolute setting is loaded
        /// whatever the experiment type, and it is not stored on the experiment.
        /// </summary>
        public static ReportPrintSetting GetReportPrintSetting(Experiment exper)
        {
            var setting = exper.Report.Setting;
            if (setting == null)
            {
                setting = ReportConfigHelper.LoadSetting(ReportType.Absolute, true);
            }
            return setting;
        }
    }
}
