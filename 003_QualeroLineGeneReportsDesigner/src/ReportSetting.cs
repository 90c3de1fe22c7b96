namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 设计器设置 (存入 /SettingFile, 类型别名 "u01").
    /// </summary>
    public class ReportSetting
    {
        public ReportSetting()
        {
            Template = ReportSettingHelper.DefaultTemplate;
        }

        /// <summary>
        /// 新建模板用的纸张.
        /// </summary>
        public PaperNames Template { get; set; }
    }
}
