/*
 * Writes one CSV record per call with comma separators. Fields that contain a comma, a quote or a
 * line break are quoted, and their quotes are doubled, so CsvReader reads them back.
 */
namespace Qualero.LineGene.Commons
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// CSV 写入: 每次写一行, 字段以逗号分隔; 含逗号、双引号或换行的字段用双引号括起, 其中的双引号写成 "".
    /// 与 <see cref="CsvReader"/> 互为读写.
    /// </summary>
    public class CsvWriter
    {
        private readonly TextWriter writer;

        public CsvWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        /// <summary>
        /// 写一行; null 字段写为空.
        /// </summary>
        public void WriteLine(IEnumerable<string> fields)
        {
            writer.WriteLine(string.Join(",", fields.Select(Quote).ToArray()));
        }

        private static string Quote(string field)
        {
            // Null and empty fields are both written as nothing, and CsvReader reads them back as
            // empty strings.
            if (string.IsNullOrEmpty(field))
                return string.Empty;
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return field;
            // For example, a"b,c is written as "a""b,c".
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
