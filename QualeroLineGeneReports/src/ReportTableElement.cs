namespace Qualero.LineGene.Reports
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Xml.Serialization;

    /// <summary>
    /// 表格: 一行表头, 下面每行取自 <see cref="Data"/> (按列的 DataField 取单元格).
    /// </summary>
    public class ReportTableElement : ReportContentElement
    {
        public ReportTableElement()
        {
            Columns = new List<ReportTableColumn>();
        }

        public override string Type
        {
            get { return ReportHelper.TableTypeName; }
        }

        /// <summary>
        /// 交给值提供者的标记 (例如只取某些检测项).
        /// </summary>
        public string Tag { get; set; }

        public List<ReportTableColumn> Columns { get; private set; }

        /// <summary>
        /// 渲染前填入的数据, 不存入模板.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public DataTable Data { get; set; }
    }

    /// <summary>
    /// 表格的一列.
    /// </summary>
    public class ReportTableColumn
    {
        /// <summary>
        /// 数据列名 (Data 里的列名).
        /// </summary>
        public string DataField { get; set; }

        /// <summary>
        /// 表头文字; 为空时用 DataField.
        /// </summary>
        public string HeaderText { get; set; }

        /// <summary>
        /// 列宽 (1/100 英寸); 各列按比例铺满表格宽度, 全为 0 时等分.
        /// </summary>
        public int Width { get; set; }
    }
}
