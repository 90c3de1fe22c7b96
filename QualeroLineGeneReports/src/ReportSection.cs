/*
 * Holds an ordered list of elements for ReportDocument. Add and Remove are internal, so outside
 * code changes elements through ReportDocument; the private Elements setter lets the serializer
 * replace the list with a copy on load.
 */
namespace Qualero.LineGene.Reports
{
    using System.Collections.Generic;

    /// <summary>
    /// 文档里的一组元素.
    /// </summary>
    public class ReportSection
    {
        private List<ReportElement> _elements = new List<ReportElement>();

        public IEnumerable<ReportElement> Elements
        {
            get { return _elements; }
            private set { _elements = new List<ReportElement>(value); }
        }

        internal void Add(ReportElement element)
        {
            _elements.Add(element);
        }

        internal bool Remove(ReportElement element)
        {
            return _elements.Remove(element);
        }
    }
}
