/*
 * Gives the type-name constants that element Type properties return and that AddElement uses as
 * name prefixes, plus a singleton whose CreateDocument builds a document with one empty section
 * for a chosen paper.
 */
namespace Qualero.LineGene.Reports
{
    /// <summary>
    /// 新建文档和元素类型名.
    /// </summary>
    public class ReportHelper
    {
        /// <summary>
        /// These strings also reach OffsetProvider as its first argument.
        /// </summary>
        public const string LabelTypeName = "Label";
        public const string DataFieldTypeName = "DataField";
        public const string LineTypeName = "Line";
        public const string TableTypeName = "Table";
        public const string CurveTypeName = "Curve";

        private static readonly ReportHelper _default = new ReportHelper();

        private ReportHelper()
        {
        }

        public static ReportHelper Default
        {
            get { return _default; }
        }

        /// <summary>
        /// 按纸张模板新建一个只有一个空节的文档.
        /// </summary>
        public ReportDocument CreateDocument(PaperNames template)
        {
            ReportDocument doc = new ReportDocument();
            doc.PaperName = template;
            doc.AddSection(new ReportSection());
            return doc;
        }
    }
}
