/*
 * Static holder for the designer's start-up values (paths, report type and the paper for new
 * templates), plus loading and saving the setting file through the serialization helper. Values
 * live in static properties for the life of the process. LoadSetting and SaveSetting read
 * SettingFilePath each time they run, so it must be set before either is called.
 */
using System;
using System.IO;
using Qualero.LineGene;
using Qualero.LineGene.Reports.Serialization;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 设计器的启动参数和设置文件.
    /// </summary>
    public static class ReportSettingHelper
    {
        /// <summary>
        /// 没有设置时新建模板用的纸张.
        /// </summary>
        public const PaperNames DefaultTemplate = PaperNames.A4;

        private static PaperNames template = DefaultTemplate;

        /// <summary>
        /// 新建模板用的纸张.
        /// </summary>
        public static PaperNames Template
        {
            get { return template; }
            set { template = value; }
        }

        /// <summary>
        /// 打开/保存对话框的起始目录 (/TemplateDir).
        /// </summary>
        public static string ReportTemplateDir { get; set; }

        /// <summary>
        /// 报告类型 (/ReportType), 决定旧模板里曲线和表格的逻辑控件名.
        /// </summary>
        public static ReportType ReportType { get; set; }

        /// <summary>
        /// 设置文件 (/SettingFile).
        /// </summary>
        public static string SettingFilePath { get; set; }

        /// <summary>
        /// 已知控件文件 (/KnownControlFile): 每行 "Label,文字" 或 "DataField,字段".
        /// </summary>
        public static string KnownControlFilePath { get; set; }

        /// <summary>
        /// 读设置文件; 没有设置文件时返回 null, 文件不是设置时抛出异常.
        /// </summary>
        public static ReportSetting LoadSetting()
        {
            // An unset path or an absent file returns null, meaning no setting exists yet. A file
            // that exists but holds something else throws below instead.
            if (string.IsNullOrEmpty(SettingFilePath) || File.Exists(SettingFilePath) == false)
            {
                return null;
            }
            ReportSetting setting = SerializationHelper.Load(SettingFilePath) as ReportSetting;
            if (setting == null)
            {
                throw new InvalidDataException(string.Format("'{0}' is not a designer setting.", SettingFilePath));
            }
            return setting;
        }

        public static void SaveSetting(ReportSetting setting)
        {
            if (setting == null)
            {
                throw new ArgumentNullException("setting");
            }
            if (string.IsNullOrEmpty(SettingFilePath))
            {
                throw new InvalidOperationException("No setting file was given (/SettingFile:).");
            }
            // Creates the folder for the setting file first, which does nothing if it already
            // exists. GetFullPath makes a bare file name resolve against the current directory, so
            // GetDirectoryName does not come back empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SettingFilePath)));
            SerializationHelper.Save(setting, SettingFilePath);
        }
    }
}
