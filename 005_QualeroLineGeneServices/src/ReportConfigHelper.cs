/*
 * Locates and manages report layout files and print settings on disk. Each report type has its own
 * folder under the configured report directory, created on demand by GetTemplateDir. That folder
 * holds ".rpt" layouts, a "report.def" file naming the default layout, and design files.
 * GetTemplateNames both lists the layouts and resolves which one is the default;
 * GetDefaultTemplatePath and LoadSetting build on it. Print settings live in "report_print.cfg",
 * either one per report type or, in the diagnosis version, one file shared by all types.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;
using System.IO;

namespace Qualero.LineGene.Services
{
    public static class ReportConfigHelper
    {
        public readonly static string ReportFileExt = ".rpt";
        /// <summary>
        /// Only Snp and Absolute map; every other type throws NotSupportedException carrying the
        /// type name.
        /// </summary>
        public static ReportType SnpOrAbsoluteReportType(ExperimentType experType)
        {
            if (experType == ExperimentType.Snp)
            {
                return ReportType.Snp;
            }
            else if (experType == ExperimentType.Absolute) 
            {
                return ReportType.Absolute;
            }
            else
            {
                throw new System.NotSupportedException(experType.ToString());
            }
        }
        /// <summary>
        /// Returns the same folder as GetTemplateDir, creating it if needed.
        /// </summary>
        public static String GetConfigDir(ReportType reportType)
        {
            String dir = AppHelper.Config.GetReportConfigDir();
            dir = Path.Combine(dir, reportType.GetFolderName());
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
        public static String GetTemplateDir(ReportType reportType)
        {
            String dir = AppHelper.Config.GetReportConfigDir();
            dir = Path.Combine(dir, reportType.GetFolderName());
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
        /// <param name="templateName">布局文件名字</param>
        /// <returns>如果不存在则返回null</returns>
        public static string GetTemplatePath(ReportType reportType, string templateName) 
        {
            // Only an empty name gives null; the returned path is not checked for existence.
            if (string.IsNullOrEmpty(templateName))
                return null;

            String dir = GetTemplateDir(reportType);
            return Path.Combine(dir, templateName + ReportFileExt);
        }
        /// <summary>
        /// 获取默认的布局文件
        /// </summary>
        public static String GetDefaultTemplatePath(ReportType reportType)
        {
            string defaultTemplateName = null;
            String dir = GetTemplateDir(reportType);

            string path = Path.Combine(dir, "report.def");
            if (File.Exists(path))
            {
                // The whole file content is taken as the name without trimming, so a trailing
                // newline would make it fail to match and fall back below.
                defaultTemplateName = File.ReadAllText(path);
            }
            // Replaces the stored name with a fallback when it names no existing layout. It can
            // leave null when the folder has no layouts, and GetTemplatePath then returns null.
            GetTemplateNames(reportType, ref defaultTemplateName);

            return GetTemplatePath(reportType, defaultTemplateName);
        }
        /// <summary>
        /// 设置默认的布局文件
        /// </summary>
        public static void SetDefaultTemplateName(ReportType reportType, string defaultTemplateName)
        {
            String dir = GetTemplateDir(reportType);

            var path = Path.Combine(dir, "report.def");
            // Stores the name as given; GetDefaultTemplatePath checks it against the existing
            // layouts when reading.
            File.WriteAllText(path, defaultTemplateName);
        }
        /// <summary>
        /// 获取所有的布局文件的名字(没有后辍的)
        /// 按字母顺序排序
        /// </summary>
        /// <param name="defaultTemplateName">给定默认布局文件的名字如果为空则返回默认布局文件的名字</param>
        public static string[] GetTemplateNames(ReportType reportType, ref string defaultTemplateName) 
        {
            // Names are sorted with the default string comparer. A given default is kept only when
            // it matches a listed name exactly. Otherwise the first name starting with "default"
            // in any letter case is chosen, then the first name overall, and null when there are
            // no layouts. Example: with a, b and Default2 and a given x, the result is Default2.
            String dir = GetTemplateDir(reportType);

            String[] templatePaths = Directory.GetFiles(dir, "*" + ReportFileExt);
            var templateNames = templatePaths.Select(x => Path.GetFileNameWithoutExtension(x))
                .OrderBy(x => x).ToArray();

            if (!string.IsNullOrEmpty(defaultTemplateName) && templateNames.Contains(defaultTemplateName))
            {
                return templateNames;
            }
            
            // 默认布局开头为"default"
            defaultTemplateName = templateNames.Where(x => x.ToLower().StartsWith("default")).FirstOrDefault();
            if (string.IsNullOrEmpty(defaultTemplateName) && templateNames.Length > 0)
            {
                defaultTemplateName = templateNames[0];
            }
            return templateNames;
        }
        public static string GetDesignKnownControlFilePath(ReportType reportType)
        {
            string dir = GetTemplateDir(reportType);
            return Path.Combine(dir, "report_known_controls.txt");
        }
        public static string GetDesignSettingsFilePath(ReportType reportType)
        {
            string dir = GetTemplateDir(reportType);
            return Path.Combine(dir, "design_setting.cfg");
        }
        /// <summary>
        /// Returns the saved settings when the file exists. Otherwise, with createIfNotExist, it
        /// builds defaults without saving them; else it returns null.
        /// </summary>
        public static ReportPrintSetting LoadSetting(ReportType reportType, bool createIfNotExist = false)
        {
            var file = GetSettingFile(reportType);

            if (file.Exists())
            {
                return file.Load().Model;
            }
            else if (createIfNotExist)
            {
                string fileName = null;
                GetTemplateNames(reportType, ref fileName);
                // Defaults are A5 paper, the default printer, and the default layout resolved by
                // GetTemplateNames; Absolute adds color curve discrimination and Custom1 switches
                // to A4.
                var setting = new ReportPrintSetting()
                {
                    PaperName = "A5",
                    IsDefaultPrinterUsed = true,
                    DefaultTemplateName = fileName,
                };
                if (reportType == ReportType.Absolute)
                {
                    setting.PcrCurveDiscrimination = "color";
                }
                else if (reportType == ReportType.Custom1)
                {
                    setting.PaperName = "A4";
                }
                return setting;
            }
            else return null;
        }

        public static void SaveSettting(ReportType reportType, ReportPrintSetting setting)
        {
            var file = GetSettingFile(reportType);
            file.Save(setting);
        }
        /// <summary>
        /// 批量生成报告的配置文件
        /// </summary>
        private static IModelFile2<ReportPrintSetting> GetSettingFile(ReportType reportType)
        {
            String path = AppHelper.Config.GetReportConfigDir();
            // In the diagnosis version every report type shares one settings file at the root of
            // the report directory. Unlike GetTemplateDir, this method does not create the folder.
            if (!AppHelper.IsDiagnosisVersion) path = System.IO.Path.Combine(path, reportType.GetFolderName());
            path = System.IO.Path.Combine(path, "report_print.cfg");

            return ModelFileHelper.CreateModelFile2<ReportPrintSetting>(path);
        }
    }
}
