using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 设计器的逻辑控件 (工具树里的固定控件) 和它们的设计时控件.
    /// </summary>
    public static class ReportCtrlHelper
    {
        /// <summary>静态文字 (标签元素).</summary>
        public const string StaticText = "StaticText";

        /// <summary>动态文字 (数据字段元素).</summary>
        public const string DynamicText = "DynamicText";

        /// <summary>直线.</summary>
        public const string Line = "Line";

        /// <summary>绝对定量结果表.</summary>
        public const string AbsoluteResult = "AbsoluteResult";

        /// <summary>扩增曲线.</summary>
        public const string AmplificationCurve = "AmplificationCurve";

        /// <summary>SNP 曲线.</summary>
        public const string SnpCurve = "SnpCurve";

        private static readonly string[] commonCtrlNames = new string[]
        {
            StaticText, DynamicText, Line, AbsoluteResult, AmplificationCurve, SnpCurve,
        };

        /// <summary>
        /// 结果表的列 (数据字段, 按此顺序): 检测项, 结果, 单位, 参考值, 结论.
        /// </summary>
        public static readonly string[] AbsoluteResultColumns = new string[]
        {
            KnownColumns.Assay, KnownColumns.AqTestResult, KnownColumns.ConcentrationUnit, KnownColumns.AqReferenceValue, KnownColumns.AqConclusion,
        };

        /// <summary>
        /// 表格的一列, 表头为列名的本地化文字 (消息 "Column.&lt;数据字段&gt;").
        /// </summary>
        public static ReportTableColumn CreateTableColumn(string dataField)
        {
            return new ReportTableColumn { DataField = dataField, HeaderText = I18nHelper.GetMessage("Column." + dataField) };
        }

        /// <summary>
        /// 工具树里的固定控件 (消息 "Control.&lt;名字&gt;" 是显示的文字).
        /// </summary>
        public static IEnumerable<string> GetAllCommonCtrlNames()
        {
            return commonCtrlNames;
        }

        /// <summary>
        /// 按逻辑控件名新建元素 (左上角在 location) 和它的设计时控件. 未知的名字抛出 ArgumentException.
        /// </summary>
        public static ReportCtrl CreateCtrl(string logicalCtrlName, Point location)
        {
            ReportElement element;
            switch (logicalCtrlName)
            {
                case StaticText:
                    element = new ReportLabelElement();
                    break;
                case DynamicText:
                    element = new ReportDataFieldElement();
                    break;
                case Line:
                    element = new ReportLineElement { X2 = 200 };
                    break;
                case AbsoluteResult:
                    ReportTableElement table = new ReportTableElement { Size = new Size(600, 100) };
                    table.Columns.AddRange(AbsoluteResultColumns.Select(x => CreateTableColumn(x)));
                    element = table;
                    break;
                case AmplificationCurve:
                case SnpCurve:
                    element = new ReportCurveElement();
                    break;
                default:
                    throw new ArgumentException(string.Format("Unknown control '{0}'.", logicalCtrlName), "logicalCtrlName");
            }
            element.CtrlName = logicalCtrlName;
            element.Location = location;
            return CreateCtrl(element);
        }

        /// <summary>
        /// 已有元素的设计时控件: 直线一种, 其他 (占矩形的) 元素一种.
        /// </summary>
        public static ReportCtrl CreateCtrl(ReportElement element)
        {
            ReportLineElement line = element as ReportLineElement;
            if (line != null)
            {
                return new ReportLineCtrl(line);
            }
            ReportContentElement content = element as ReportContentElement;
            if (content != null)
            {
                return new ReportContentCtrl(content);
            }
            throw new NotSupportedException(element.GetType().FullName);
        }
    }
}
