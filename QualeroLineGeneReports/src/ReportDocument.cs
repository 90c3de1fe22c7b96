/*
 * Holds a report template: a paper name and an ordered list of sections, each holding elements.
 * Load and Save go through SerializationHelper, and AreEqual compares the serialized text of both
 * documents. AddElement keeps element names unique across all sections, ignoring case, before
 * putting new elements in the first section. Size is derived from the paper and is not stored.
 */
namespace Qualero.LineGene.Reports
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Reports.Serialization;

    /// <summary>
    /// 报告模板 (.rpt): 纸张和各节里的元素.
    /// </summary>
    public class ReportDocument
    {
        private List<ReportSection> _sections = new List<ReportSection>();

        internal ReportDocument()
        {
        }

        /// <summary>
        /// 纸张; 决定 <see cref="Size"/>.
        /// </summary>
        public PaperNames PaperName { get; set; }

        /// <summary>
        /// 一张报告的大小 (1/100 英寸).
        /// </summary>
        [Browsable(false)]
        public Size Size
        {
            get { return PaperSizeHelper.GetSheetSize(PaperName); }
        }

        public IEnumerable<ReportSection> Sections
        {
            get { return _sections; }
            // Private setter used by the serializer on load; it copies the sequence into a fresh
            // list.
            private set { _sections = new List<ReportSection>(value); }
        }

        /// <summary>
        /// 读取模板文件; 文件不是报告模板时抛出异常.
        /// </summary>
        public static ReportDocument Load(string path)
        {
            object obj = SerializationHelper.Load(path);
            ReportDocument doc = obj as ReportDocument;
            if (doc == null)
            {
                throw new InvalidDataException(string.Format("'{0}' is not a report template.", path));
            }
            return doc;
        }

        public void Save(string path)
        {
            SerializationHelper.Save(this, path);
        }

        /// <summary>
        /// 内容 (纸张, 各节, 各元素的全部存储属性) 是否相同.
        /// </summary>
        public bool AreEqual(ReportDocument other)
        {
            if (other == null)
            {
                return false;
            }
            // Property order in the text is fixed by name, so equal content gives equal strings;
            // element names and every stored property take part.
            return SerializationHelper.SaveToString(this) == SerializationHelper.SaveToString(other);
        }

        /// <summary>
        /// 把元素加到第一节; 名字为空或已被占用时改为 "类型名+序号" 中第一个空闲的.
        /// </summary>
        public void AddElement(ReportElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            // The element itself is left out, so calling this again for an element already in the
            // document keeps its name unless another element holds it.
            HashSet<string> names = new HashSet<string>(
                _sections.SelectMany(x => x.Elements).Where(x => x != element).Select(x => x.Name),
                StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(element.Name) || names.Contains(element.Name))
            {
                int index = 1;
                // Example: with "Label1" and "label2" taken, an unnamed label tries Label1 and
                // Label2 (both taken, case ignored) and becomes Label3.
                while (names.Contains(element.Type + index))
                {
                    index++;
                }
                element.Name = element.Type + index;
            }
            // An element already present is only renamed here, never added twice.
            if (_sections.Any(x => x.Elements.Contains(element)))
            {
                return;
            }
            if (_sections.Count == 0)
            {
                _sections.Add(new ReportSection());
            }
            _sections[0].Add(element);
        }

        /// <summary>
        /// 按名字删除元素; 没有该元素时返回 false.
        /// </summary>
        public bool RemoveElement(string name)
        {
            foreach (ReportSection section in _sections)
            {
                // Name matching here is ordinal and case-sensitive; removal stops at the first
                // section holding a match.
                ReportElement element = section.Elements.FirstOrDefault(x => x.Name == name);
                if (element != null)
                {
                    return section.Remove(element);
                }
            }
            return false;
        }

        internal void AddSection(ReportSection section)
        {
            _sections.Add(section);
        }
    }
}
