/*
 * Holds fixed text that ReportRender draws inside the element bounds using TextAlign; empty text
 * draws nothing except any enabled borders.
 */
namespace Qualero.LineGene.Reports
{
    using System.Drawing;

    /// <summary>
    /// 静态文字.
    /// </summary>
    public class ReportLabelElement : ReportContentElement
    {
        public ReportLabelElement()
        {
            Text = string.Empty;
            TextAlign = ContentAlignment.MiddleLeft;
        }

        public override string Type
        {
            get { return ReportHelper.LabelTypeName; }
        }

        public string Text { get; set; }

        public ContentAlignment TextAlign { get; set; }
    }
}
