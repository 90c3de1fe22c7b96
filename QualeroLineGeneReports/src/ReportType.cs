/*
 * Defines the report kinds, where each alias shares its value with a main name and that value is
 * what the designer receives. GetFolderName maps a kind to its template folder by value, so every
 * alias resolves to the same folder as its main name.
 */
namespace Qualero.LineGene
{
    using System;

    /// <summary>
    /// 报告类型. 各处用了不同名字的同一种报告, 这些名字是同一个值的别名.
    /// 数值经命令行 (/ReportType:&lt;int&gt;) 传给报告设计器.
    /// </summary>
    public enum ReportType
    {
        /// <summary>绝对定量报告</summary>
        Absolute = 0,
        User = Absolute,

        /// <summary>SNP 分型报告</summary>
        Snp = 1,
        Match = Snp,

        /// <summary>熔解曲线报告</summary>
        Melt = 2,
        MeltCurveReport = Melt,

        /// <summary>自定义报告 1</summary>
        Custom1 = 3,
    }

    /// <summary>
    /// 报告类型工具.
    /// </summary>
    public static class ReportTypeHelper
    {
        /// <summary>
        /// 报告类型的模板目录名. 别名取值的 ToString() 不确定, 目录名只从这里取.
        /// </summary>
        public static string GetFolderName(this ReportType reportType)
        {
            // The switch matches on numeric value, so ReportType.Match (1) reaches the Snp case
            // and returns "Snp".
            switch (reportType)
            {
                case ReportType.Absolute:
                    return "Absolute";
                case ReportType.Snp:
                    return "Snp";
                case ReportType.Melt:
                    return "Melt";
                case ReportType.Custom1:
                    return "Custom1";
                default:
                    // Any int outside 0–3 cast to ReportType, such as 7, throws here instead of
                    // naming a folder.
                    throw new ArgumentOutOfRangeException("reportType", (int)reportType, "Unknown report type.");
            }
        }
    }
}
