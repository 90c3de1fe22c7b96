/*
 * Wraps a report document for the property grid. It exposes only the paper name, with a localized
 * name and category, and passes reads and writes straight to the document.
 */
using System;
using System.ComponentModel;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 属性表里的文档 (没有选中控件时显示): 纸张.
    /// </summary>
    public class LocalizedReportDocument
    {
        private readonly ReportDocument document;

        public LocalizedReportDocument(ReportDocument document)
        {
            if (document == null)
            {
                // A null document is rejected here, so the accessors below never have to check for
                // it.
                throw new ArgumentNullException("document");
            }
            this.document = document;
        }

        [Browsable(false)]
        public ReportDocument Document
        {
            get { return document; }
        }

        [LocalizedCategory(LocalizedCategoryAttribute.Layout)]
        [LocalizedDisplayName("PaperName")]
        public PaperNames PaperName
        {
            get { return document.PaperName; }
            set { document.PaperName = value; }
        }
    }
}
