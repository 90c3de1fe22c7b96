/*
 * Picks the localized property-grid wrapper for a report element by testing its runtime type in a
 * fixed order. Any other element type throws NotSupportedException.
 */
using System;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 为属性表包装元素.
    /// </summary>
    public static class SelectedObjectWrapper
    {
        /// <summary>
        /// 元素种类对应的 <see cref="LocalizedReportElement"/>.
        /// </summary>
        public static LocalizedReportElement Wrap(ReportElement element)
        {
            // The tests run top-down and the first match wins. If one of these element types
            // derives from another, the derived type must be tested before its base, or it gets
            // the base wrapper.
            if (element is ReportDataFieldElement)
            {
                return new LocalizedReportDataFieldElement((ReportDataFieldElement)element);
            }
            if (element is ReportLabelElement)
            {
                return new LocalizedReportLabelElement((ReportLabelElement)element);
            }
            if (element is ReportTableElement)
            {
                return new LocalizedReportTableElement((ReportTableElement)element);
            }
            if (element is ReportCurveElement)
            {
                return new LocalizedReportCurveElement((ReportCurveElement)element);
            }
            if (element is ReportContentElement)
            {
                return new LocalizedReportContentElement((ReportContentElement)element);
            }
            if (element is ReportLineElement)
            {
                return new LocalizedReportLineElement((ReportLineElement)element);
            }
            throw new NotSupportedException(element.GetType().FullName);
        }
    }
}
