/*
 * Helpers for report templates: launching the external report designer and printing an
 * experiment's inspection sheet. StartDesigner first writes a file listing the data fields a
 * template may use for the report type. It then starts ReportDesigner.exe from the entry
 * assembly's folder, passing options that point at that file, the template folder and the settings
 * file. Print fills in a missing report setting, loads the named template and shows a print
 * preview dialog, rethrowing any printing error after the dialog closes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Services.Reports;
using NPOI.HSSF.Util;
using NPOI.SS.Util;

namespace Qualero.LineGene.Services
{
    public static class InspectionSheetHelper
    {
        public static void StartDesigner(ReportType reportType)
        {
            var knownCtrlPath = ReportConfigHelper.GetDesignKnownControlFilePath(reportType);
            // Written before the designer starts, since its path is passed on the command line
            // below.
            WriteDesignKnownControls(reportType, knownCtrlPath);
            var sb = new StringBuilder();
            sb.AppendFormat("/Lang:{0}", I18nHelper.GetCurrentLangName()).Append(" ");
            sb.AppendFormat("/ReportType:{0}", (int)reportType).Append(" ");
            // Each path option is quoted as a whole, so spaces in the path don't split the
            // argument.
            sb.AppendFormat("\"/TemplateDir:{0}\"", ReportConfigHelper.GetTemplateDir(reportType)).Append(" ");
            sb.AppendFormat("\"/SettingFile:{0}\"", ReportConfigHelper.GetDesignSettingsFilePath(reportType)).Append(" ");
            sb.AppendFormat("\"/KnownControlFile:{0}\"", knownCtrlPath);
            var templatePath = ReportConfigHelper.GetDefaultTemplatePath(reportType);
            // An optional default template path goes last as a quoted positional argument.
            if (!string.IsNullOrEmpty(templatePath)) sb.AppendFormat(" \"{0}\"", templatePath);

            var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var path = Path.Combine(dir, "ReportDesigner.exe");
            var info = new System.Diagnostics.ProcessStartInfo(path);
            info.Arguments = sb.ToString();
            System.Diagnostics.Process.Start(info);
        }

        /// <summary>
        /// Sample columns are always listed; Absolute and Snp add their report-setting and report
        /// columns, and other types get sample columns only.
        /// </summary>
        private static string WriteDesignKnownControls(ReportType reportType, string knownCtrlPath)
        {
            List<ColumnDef> fields = new List<ColumnDef>();
            fields.AddRange(ColumnHelper.ColumnSetting.GetSampleColumns());
            if (reportType == ReportType.Absolute)
            {
                fields.AddRange(ColumnHelper.ColumnSetting.GetAbsoluteReportSettingColumns());
                fields.AddRange(ColumnHelper.ColumnSetting.GetAbsoluteReportColumns());
                //移除串
                var assayField = fields.FirstOrDefault(x => x.Name == KnownColumns.Assay);
                // Only the first Assay column found is removed.
                if (assayField != null) fields.Remove(assayField);
                //保留荧光类型在样品编辑页面的ColumnSetting 而不是设置页面
                if (!fields.Any(x => x.Name == KnownColumns.Dye))
                {
                    // Dye comes from the general column setting only when none of the gathered
                    // lists already supplied it.
                    var dyeCol = ColumnHelper.ColumnSetting.Columns.FirstOrDefault(x => x.Name == KnownColumns.Dye);
                    if (dyeCol != null) fields.Add(dyeCol);
                }
            }
            else if (reportType == ReportType.Snp)
            {
                fields.AddRange(ColumnHelper.ColumnSetting.GetSnpReportSettingColumns());
                fields.AddRange(ColumnHelper.ColumnSetting.GetSnpReportColumns());
            }
            // 去除重复字段和颜色字段
            fields = fields.Distinct().OrderBy(x => x.GetLocalizedName()).ToList(); 

            var sb = new StringBuilder();
            foreach (var field in fields)
            {
                // 编辑报告模板时候，不允许编辑样本显示的颜色
                if (field.Name == KnownColumns.Color) continue;
                // Each field yields two lines, Label and DataField, both with the localized name,
                // so the file's content follows the current UI language.
                sb.AppendLine(string.Format("Label,{0}", field.GetLocalizedName()));
                sb.AppendLine(string.Format("DataField,{0}", field.GetLocalizedName()));
            }
            var dir = Path.GetDirectoryName(knownCtrlPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Any existing file is deleted and rewritten, so it reflects the current column set.
            if (File.Exists(knownCtrlPath)) FileHelper.Delete(knownCtrlPath);
            File.WriteAllText(knownCtrlPath, sb.ToString(), Encoding.UTF8);

            return knownCtrlPath;
        }

        


        /// <summary>
        /// 打印检测单
        /// </summary>
        public static void Print(Experiment exper, string templateName, bool isPreview, ReportType reportType)
        {
            // A missing setting is loaded for the report type and stored on the experiment, so
            // later prints reuse it.
            if (exper.Report.Setting == null) exper.Report.Setting = ReportConfigHelper.LoadSetting(reportType, true);
            var template = ReportDocument.Load(ReportConfigHelper.GetTemplatePath(reportType, templateName));
            var printer = new InspectionSheetPrinter(exper, reportType, template);
  
            var dlg = new CoolPrintPreviewDialog()
            {
                Document = printer.GetPrintDocument(),
                Size = new System.Drawing.Size(860, 640),
                StartPosition = FormStartPosition.CenterParent,
                PageSetupVisible = false
            };
            dlg.ShowDialog();

            // Errors raised while printing are only available after the dialog closes; they are
            // rethrown here to the caller.
            if (dlg.PrintingException != null) throw dlg.PrintingException;
        }
       
    }
}
