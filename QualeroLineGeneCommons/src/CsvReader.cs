/*
 * Reads one CSV record per call, character by character, tracking whether it is inside quotes.
 * When a physical line ends inside quotes, it reads the next line and joins the two with '\n'.
 * Fields are split only on commas outside quotes.
 */
namespace Qualero.LineGene.Commons
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// CSV 读取: 每次读一行, 按逗号分成字段; 双引号括起的字段可含逗号、换行, "" 表示一个双引号.
    /// </summary>
    public class CsvReader
    {
        private readonly TextReader reader;

        public CsvReader(TextReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// 读下一行的字段; 文件结束时为 null.
        /// </summary>
        public string[] ReadLine()
        {
            string line = reader.ReadLine();
            if (line == null)
                return null;

            var fields = new List<string>();
            var field = new StringBuilder();
            // inQuotes lasts across physical lines, so a quoted field can span several lines.
            bool inQuotes = false;
            while (true)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (inQuotes)
                    {
                        // A doubled quote inside quotes adds one quote. For example, "a""b" is
                        // read as a"b.
                        if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else if (c == '"')
                            inQuotes = false;
                        else
                            field.Append(c);
                    }
                    else if (c == '"')
                        inQuotes = true;
                    else if (c == ',')
                    {
                        fields.Add(field.ToString());
                        field.Length = 0;
                    }
                    else
                        field.Append(c);
                }

                if (!inQuotes)
                    break;
                line = reader.ReadLine();
                if (line == null)
                    break;
                // Line breaks inside a field become '\n', whatever line ending the file used.
                field.Append('\n');
            }
            // The last field is always added, so an empty line gives one empty field.
            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
