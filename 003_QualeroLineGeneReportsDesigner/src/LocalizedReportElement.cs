/*
 * Property-grid wrappers for report elements. Each wrapper exposes a chosen set of its element's
 * properties under localized names and categories. Every setter goes through ChangeProperty, which
 * applies the change and then raises one static PropertyChanged event shared by all wrappers.
 * Handlers can check IsPropertyChanging on the sender to tell a grid edit from other updates. The
 * content wrapper adds position, size, font, color and borders, and the label, data field, table
 * and curve wrappers build on it. The line wrapper sits directly on the base. The table wrapper
 * also adds and removes known result columns, keeping them in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 属性表里的元素: 只显示用户可改的属性, 名字和分类本地化. 每次通过包装改属性后发出 (静态的)
    /// <see cref="PropertyChanged"/>, 发出期间 <see cref="IsPropertyChanging"/> 为 true.
    /// </summary>
    public abstract class LocalizedReportElement
    {
        /// <summary>
        /// The wrapped element. It is set once in the constructor and cannot be null afterwards.
        /// </summary>
        private readonly ReportElement element;

        /// <summary>
        /// 任何一个包装改了属性 (sender 是包装, PropertyName 是包装的属性名).
        /// </summary>
        public static event PropertyChangedEventHandler PropertyChanged;

        protected LocalizedReportElement(ReportElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            this.element = element;
        }

        [Browsable(false)]
        public ReportElement Element
        {
            get { return element; }
        }

        /// <summary>
        /// 正在通过包装改属性 (改元素和发出通知期间).
        /// </summary>
        [Browsable(false)]
        public bool IsPropertyChanging { get; private set; }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("Name")]
        public string Name
        {
            // With only a getter, Name shows as read-only in the grid. No wrapper can rename an
            // element.
            get { return element.Name; }
        }

        /// <summary>
        /// 改元素, 然后发出 PropertyChanged.
        /// </summary>
        protected void ChangeProperty(string propertyName, Action change)
        {
            // The flag stays true through both the change and the handlers. Finally clears it even
            // when one of them throws, so it never stays set after this method returns.
            IsPropertyChanging = true;
            try
            {
                change();
                // Copying the delegate to a local means a subscriber leaving between the null test
                // and the call cannot cause a null call.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    // The event is raised only after change() returns. If change() throws, no
                    // notification is sent. The sender is the wrapper, not the element.
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            finally
            {
                IsPropertyChanging = false;
            }
        }
    }

    /// <summary>
    /// 占矩形的元素: 位置, 大小, 字体, 颜色, 四条边框.
    /// </summary>
    public class LocalizedReportContentElement : LocalizedReportElement
    {
        /// <summary>
        /// The same object as the base element, kept under its derived type so the setters below
        /// need no casts.
        /// </summary>
        private readonly ReportContentElement content;

        public LocalizedReportContentElement(ReportContentElement content)
            : base(content)
        {
            this.content = content;
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("Location")]
        public Point Location
        {
            get { return content.Location; }
            // Each setter wraps its assignment in a lambda that captures value, so ChangeProperty
            // can run it while IsPropertyChanging is true. The grid name passed in matches the
            // property name.
            set { ChangeProperty("Location", () => content.Location = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("Size")]
        public Size Size
        {
            get { return content.Size; }
            set { ChangeProperty("Size", () => content.Size = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("Font")]
        public Font Font
        {
            get { return content.Font; }
            set { ChangeProperty("Font", () => content.Font = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("ForeColor")]
        public Color ForeColor
        {
            get { return content.ForeColor; }
            set { ChangeProperty("ForeColor", () => content.ForeColor = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("LeftBorderVisible")]
        public bool LeftBorderVisible
        {
            get { return content.LeftBorderVisible; }
            // Each side has its own flag, so borders can be shown on any combination of the four
            // sides.
            set { ChangeProperty("LeftBorderVisible", () => content.LeftBorderVisible = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("TopBorderVisible")]
        public bool TopBorderVisible
        {
            get { return content.TopBorderVisible; }
            set { ChangeProperty("TopBorderVisible", () => content.TopBorderVisible = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("RightBorderVisible")]
        public bool RightBorderVisible
        {
            get { return content.RightBorderVisible; }
            set { ChangeProperty("RightBorderVisible", () => content.RightBorderVisible = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("BottomBorderVisible")]
        public bool BottomBorderVisible
        {
            get { return content.BottomBorderVisible; }
            set { ChangeProperty("BottomBorderVisible", () => content.BottomBorderVisible = value); }
        }
    }

    /// <summary>
    /// 静态文字.
    /// </summary>
    public class LocalizedReportLabelElement : LocalizedReportContentElement
    {
        private readonly ReportLabelElement label;

        public LocalizedReportLabelElement(ReportLabelElement label)
            : base(label)
        {
            // The same object as the base element, kept as a label so Text and TextAlign can be
            // read and written directly.
            this.label = label;
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("Text")]
        public string Text
        {
            get { return label.Text; }
            set { ChangeProperty("Text", () => label.Text = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("TextAlign")]
        public ContentAlignment TextAlign
        {
            get { return label.TextAlign; }
            set { ChangeProperty("TextAlign", () => label.TextAlign = value); }
        }
    }

    /// <summary>
    /// 动态文字 (文字在打印时按数据字段填入, 所以不显示 Text).
    /// </summary>
    public class LocalizedReportDataFieldElement : LocalizedReportContentElement
    {
        private readonly ReportDataFieldElement dataField;

        public LocalizedReportDataFieldElement(ReportDataFieldElement dataField)
            : base(dataField)
        {
            // Kept as a data-field element. DataField holds the name of the field whose value is
            // filled in at print time.
            this.dataField = dataField;
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("DataField")]
        public string DataField
        {
            get { return dataField.DataField; }
            set { ChangeProperty("DataField", () => dataField.DataField = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("TextAlign")]
        public ContentAlignment TextAlign
        {
            get { return dataField.TextAlign; }
            set { ChangeProperty("TextAlign", () => dataField.TextAlign = value); }
        }
    }

    /// <summary>
    /// 表格: 标记和列; 表头 (各列的标题) 与字体, 结果表的参考值, 结论和单位列是否显示.
    /// </summary>
    public class LocalizedReportTableElement : LocalizedReportContentElement
    {
        private readonly ReportTableElement table;

        public LocalizedReportTableElement(ReportTableElement table)
            : base(table)
        {
            // Kept as a table element. The properties below read and change its Columns list
            // directly.
            this.table = table;
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("Tag")]
        public string Tag
        {
            get { return table.Tag; }
            // Tag is passed to the table as given, and the wrapper does no validation.
            set { ChangeProperty("Tag", () => table.Tag = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("Columns")]
        public List<ReportTableColumn> Columns
        {
            // The getter returns the table's own list, so the collection editor edits the table's
            // columns directly.
            get { return table.Columns; }
            set
            {
                // PropertyChanged is raised even when the same list comes back, so listeners still
                // hear about edits made in place.
                ChangeProperty("Columns", () =>
                {
                    // The collection editor hands back the same list after editing it in place.
                    if (value != table.Columns)
                    {
                        List<ReportTableColumn> columns = new List<ReportTableColumn>(value);
                        // A different list only supplies items. The table keeps its own list
                        // object, so code holding table.Columns sees the new columns.
                        table.Columns.Clear();
                        table.Columns.AddRange(columns);
                    }
                });
            }
        }

        /// <summary>
        /// 各列的表头文字, 以逗号分隔; 少给的列保留原表头.
        /// </summary>
        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("CaptionText")]
        public string CaptionText
        {
            // Example: three columns headed Well, Name and Ct show as "Well,Name,Ct".
            get { return string.Join(",", table.Columns.Select(x => x.HeaderText)); }
            set
            {
                ChangeProperty("CaptionText", () =>
                {
                    // Null counts as empty, and an empty string splits into one empty item, which
                    // clears the first header. Example: "A,B" on three columns sets the first two
                    // headers and leaves the third. Texts beyond the column count are ignored.
                    string[] texts = (value ?? string.Empty).Split(',');
                    for (int i = 0; i < table.Columns.Count && i < texts.Length; i++)
                    {
                        table.Columns[i].HeaderText = texts[i];
                    }
                });
            }
        }

        /// <summary>
        /// 表头与各行所用的字体 (表格只有一种字体).
        /// </summary>
        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("CaptionFont")]
        public Font CaptionFont
        {
            get { return table.Font; }
            // The table has one Font, which the grid shows as CaptionFont. Changing it affects the
            // header and all rows.
            set { ChangeProperty("CaptionFont", () => table.Font = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("ColumnReferenceVisible")]
        public bool ColumnReferenceVisible
        {
            // A column counts as visible when any column is bound to that data field. Where it
            // sits in the table does not matter.
            get { return IsColumnVisible(KnownColumns.AqReferenceValue); }
            set { SetColumnVisible("ColumnReferenceVisible", KnownColumns.AqReferenceValue, value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("ColumnConclusionVisible")]
        public bool ColumnConclusionVisible
        {
            get { return IsColumnVisible(KnownColumns.AqConclusion); }
            set { SetColumnVisible("ColumnConclusionVisible", KnownColumns.AqConclusion, value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("ColumnUnitVisible")]
        public bool ColumnUnitVisible
        {
            get { return IsColumnVisible(KnownColumns.ConcentrationUnit); }
            set { SetColumnVisible("ColumnUnitVisible", KnownColumns.ConcentrationUnit, value); }
        }

        private bool IsColumnVisible(string dataField)
        {
            // Data fields are compared as plain strings, so the match is exact and case-sensitive.
            return table.Columns.Any(x => x.DataField == dataField);
        }

        /// <summary>
        /// 显示时把列放回结果表的列序中它的位置, 隐藏时去掉它.
        /// </summary>
        private void SetColumnVisible(string propertyName, string dataField, bool visible)
        {
            ChangeProperty(propertyName, () =>
            {
                // Removing every existing copy first means that setting true twice leaves one
                // column and setting false removes all of them.
                table.Columns.RemoveAll(x => x.DataField == dataField);
                if (visible)
                {
                    // Example: with the known order A, B, C and a table holding A then C, showing
                    // B gives order 1. The first column with a higher order is C at index 1, so B
                    // goes between A and C. Columns not in the known order give -1 and never count
                    // as later. If no column is later, the new one goes at the end.
                    int order = Array.IndexOf(ReportCtrlHelper.AbsoluteResultColumns, dataField);
                    int index = table.Columns.FindIndex(x => Array.IndexOf(ReportCtrlHelper.AbsoluteResultColumns, x.DataField) > order);
                    table.Columns.Insert(index < 0 ? table.Columns.Count : index, ReportCtrlHelper.CreateTableColumn(dataField));
                }
            });
        }
    }

    /// <summary>
    /// 坐标曲线: 标记, 轴标题, 刻度, 图例字体.
    /// </summary>
    public class LocalizedReportCurveElement : LocalizedReportContentElement
    {
        private readonly ReportCurveElement curve;

        public LocalizedReportCurveElement(ReportCurveElement curve)
            : base(curve)
        {
            // Kept as a curve element so the axis and legend properties below can reach XAxis,
            // YAxis and LegendFont.
            this.curve = curve;
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Data)]
        [LocalizedDisplayName("Tag")]
        public string Tag
        {
            get { return curve.Tag; }
            set { ChangeProperty("Tag", () => curve.Tag = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("XAxisTitle")]
        public string XAxisTitle
        {
            get { return curve.XAxis.Title; }
            // Titles and scales are written into the curve's existing axis objects, so no axis is
            // replaced.
            set { ChangeProperty("XAxisTitle", () => curve.XAxis.Title = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("YAxisTitle")]
        public string YAxisTitle
        {
            get { return curve.YAxis.Title; }
            set { ChangeProperty("YAxisTitle", () => curve.YAxis.Title = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("XAxisMin")]
        public double XAxisMin
        {
            get { return curve.XAxis.Scale.Min; }
            // Min, max and step are passed on as given. Any rule about their order or sign is left
            // to the curve element.
            set { ChangeProperty("XAxisMin", () => curve.XAxis.Scale.Min = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("XAxisMax")]
        public double XAxisMax
        {
            get { return curve.XAxis.Scale.Max; }
            set { ChangeProperty("XAxisMax", () => curve.XAxis.Scale.Max = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("XAxisStep")]
        public double XAxisStep
        {
            get { return curve.XAxis.Scale.Step; }
            set { ChangeProperty("XAxisStep", () => curve.XAxis.Scale.Step = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("YAxisMin")]
        public double YAxisMin
        {
            get { return curve.YAxis.Scale.Min; }
            set { ChangeProperty("YAxisMin", () => curve.YAxis.Scale.Min = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("YAxisMax")]
        public double YAxisMax
        {
            get { return curve.YAxis.Scale.Max; }
            set { ChangeProperty("YAxisMax", () => curve.YAxis.Scale.Max = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("YAxisStep")]
        public double YAxisStep
        {
            get { return curve.YAxis.Scale.Step; }
            set { ChangeProperty("YAxisStep", () => curve.YAxis.Scale.Step = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("LegendFont")]
        public Font LegendFont
        {
            get { return curve.LegendFont; }
            set { ChangeProperty("LegendFont", () => curve.LegendFont = value); }
        }
    }

    /// <summary>
    /// 直线: 两端点, 颜色, 线宽.
    /// </summary>
    public class LocalizedReportLineElement : LocalizedReportElement
    {
        private readonly ReportLineElement line;

        /// <summary>
        /// Lines wrap the base class directly, so they have no size, font or border settings. Their
        /// position is given only by the two end points.
        /// </summary>
        public LocalizedReportLineElement(ReportLineElement line)
            : base(line)
        {
            this.line = line;
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("X1")]
        public int X1
        {
            get { return line.X1; }
            // The end points are stored as typed. The wrapper does not reorder X1 and X2 or Y1 and
            // Y2.
            set { ChangeProperty("X1", () => line.X1 = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("Y1")]
        public int Y1
        {
            get { return line.Y1; }
            set { ChangeProperty("Y1", () => line.Y1 = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("X2")]
        public int X2
        {
            get { return line.X2; }
            set { ChangeProperty("X2", () => line.X2 = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("Y2")]
        public int Y2
        {
            get { return line.Y2; }
            set { ChangeProperty("Y2", () => line.Y2 = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("LineColor")]
        public Color LineColor
        {
            get { return line.LineColor; }
            set { ChangeProperty("LineColor", () => line.LineColor = value); }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Appearance)]
        [LocalizedDisplayName("LineWidth")]
        public int LineWidth
        {
            get { return line.LineWidth; }
            // Line width is passed on as given. The wrapper does no range check.
            set { ChangeProperty("LineWidth", () => line.LineWidth = value); }
        }
    }
}
