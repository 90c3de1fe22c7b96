using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;

// The tests check the report value providers (internal) directly.
[assembly: InternalsVisibleTo("Qualero.LineGene.Tests")]

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 报告编辑页面的一行: 一个样本一个检测器的报告条目, 及其绝对定量测试项.
    /// </summary>
    public interface ISampleReportItem
    {
        ExperReportItem Report { get; }

        /// <summary>
        /// 绝对定量结果测试项; 不是绝对定量 (或熔解) 报告时为 null.
        /// </summary>
        AqReportAssayModel[] AqTestItems { get; }

        /// <summary>
        /// 取指定列的值.
        /// </summary>
        string GetValue(string columnName);

        /// <summary>
        /// 设置指定列的值.
        /// </summary>
        void SetValue(string columnName, string value);
    }
}

namespace Qualero.LineGene.Services.Reports
{
    /// <summary>
    /// 检测单 (一张报告) 的取值: 先 SetCurrentInspectionSheet 选定当前一张, 再取字段, 表格和曲线.
    /// </summary>
    public interface IInspectionSheetValueProvider
    {
        /// <summary>
        /// 检测单张数.
        /// </summary>
        int InspectionSheetCount { get; }

        /// <summary>
        /// 绘制时加到每个元素位置上的水平偏移.
        /// </summary>
        int OffsetWidth { get; set; }

        /// <summary>
        /// 绘制时加到每个元素位置上的垂直偏移.
        /// </summary>
        int OffsetHeight { get; set; }

        ExperimentType ExperType { get; }

        void SetCurrentInspectionSheet(int index);

        /// <summary>
        /// 数据字段 (列名或其本地化名) 的值.
        /// </summary>
        string GetDataFieldValue(string name);

        /// <summary>
        /// 表格数据: 每列一个 columnNames 中的名字.
        /// </summary>
        DataTable GetAbsoluteTestResult(string tag, string[] columnNames);

        /// <summary>
        /// 曲线 Y 轴最大值的下限.
        /// </summary>
        double GetPlotYMin(string tag);

        IEnumerable<LineCurveData> GetAmplificationCurve(string tag);

        IEnumerable<LineCurveData> GetMeltAmplificationCurve(string tag);

        IEnumerable<LineCurveData> GetSnpTypingCurve(string tag);
    }
}
