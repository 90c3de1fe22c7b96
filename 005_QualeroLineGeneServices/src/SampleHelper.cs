/*
 * Moves an experiment's sample table in and out of files and generates runs of sample IDs. CSV
 * export writes the localized column titles and then one line per sample. CSV import maps the
 * titles back to columns and builds Sample objects merged by sample ID; ImportSampleFromCsv then
 * replaces matching samples in the experiment or appends new ones. XLS reading goes through
 * ExcelToTableForXLS, which turns the first sheet into a DataTable that GetSamplesFromXls maps the
 * same way. XLS export builds a DataTable whose first row holds the titles, and RenderToExcel
 * writes it to a new workbook with NPOI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using System.Data;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;

namespace Qualero.LineGene.Services
{
    public static class SampleHelper
    {
        /// <summary>
        /// Splits the start ID into a prefix and its trailing digits, counts up from those digits,
        /// and pads every number to the same width. For "A98" and 3, the last value 100 has three
        /// digits, so the results are "A098", "A099" and "A100". An ID without trailing digits
        /// counts from 1, so "ABC" and 2 give "ABC1" and "ABC2".
        /// </summary>
        public static string[] GenerateSampleId(string startSampleId, int sampleCount)
        {
            if (string.IsNullOrEmpty(startSampleId)) throw new ArgumentNullException("startSampleId");
            if (sampleCount < 1 && sampleCount > 1000) throw new ArgumentOutOfRangeException("sampleCount");
            var list = new List<string>();
            // The lazy prefix group leaves all trailing digits to the second group, which may be
            // empty.
            var regex = Regex.Match(startSampleId, "^(.*?)(\\d*)$");
            var prefix = regex.Groups[1].Value;
            var numberPart = regex.Groups[2].Value;
            // BigInteger lets a numeric part of any length count up without overflow.
            var begNumberValue = BigInteger.Parse(numberPart == string.Empty ? "1" : numberPart);
            // The width is the larger of the input's digit count and the last value's digit count,
            // so leading zeros in the input are kept.
            var minLengthOfNumber = Math.Max(numberPart.Length, (begNumberValue + sampleCount - 1).ToString().Length);

            for (var i = 0; i < sampleCount; i++)
            {
                list.Add(prefix + (begNumberValue + i).ToString().PadLeft(minLengthOfNumber, '0'));
            }

            return list.ToArray();
        }

        public static void ExportSampleToCsv(Experiment exper, string csvPath)
        {
            var columns = exper.ColumnSetting.GetSampleColumns();
            // Uses the same encoding choice as GetSamplesFromCsv, GBK for a Chinese UI and the
            // system default otherwise, so an exported file reads back with matching encoding.
            Encoding enc = Encoding.Default;
            if (I18nHelper.IsChinese()) enc = Encoding.GetEncoding("gbk");

            // File.Create replaces any existing file at csvPath.
            var fs = File.Create(csvPath);
            using (var sw = new StreamWriter(fs, enc))
            {
                var csv = new CsvWriter(sw);
                // The header holds GetLocalizedName values, which are the values GetSamplesFromCsv
                // matches titles against.
                csv.WriteLine(columns.Select(x => x.GetLocalizedName()).ToArray());

                var tempList = new List<string>();
                foreach (var sample in exper.Samples)
                {
                    tempList.Clear();
                    foreach (var column in columns)
                        tempList.Add(sample.Get(column.Name));
                    csv.WriteLine(tempList);
                }
            }
        }


        
        public static void ImportSampleFromCsv(Experiment exper, string csvPath)
        {
            var columns = exper.ColumnSetting.GetSampleColumns();

            var samples = GetSamplesFromCsv(columns, csvPath);

            foreach (var sample in samples)
            {
                // The first experiment sample with the same ID is replaced in place and keeps its
                // position. Imported IDs not found in the experiment are appended at the end.
                var x = exper.Samples.Where(_x => _x.SampleId == sample.SampleId).FirstOrDefault();
                if (x != null)
                {
                    var index = exper.Samples.IndexOf(x);
                    // A replacing sample that is still Transparent takes the back color of a
                    // sample made by ExperimentEditor.CreateSample. Appended samples keep whatever
                    // color the file gave them.
                    if (sample.RenderSetting.BackColor == System.Drawing.Color.Transparent)
                        sample.RenderSetting.BackColor = ExperimentEditor.CreateSample(exper, "test").RenderSetting.BackColor;
                    exper.Samples[index] = sample;
                }
                else
                {
                    exper.Samples.Add(sample);
                }
            }
        }

        public static IEnumerable<Sample> GetSamplesFromCsv(IEnumerable<ColumnDef> columns, string csvPath)
        {
            Encoding enc = Encoding.Default;
            if (I18nHelper.IsChinese()) enc = Encoding.GetEncoding("gbk");

            using (var sr = new StreamReader(File.OpenRead(csvPath), enc))
            {
                var csv = new CsvReader(sr);
                
                // The first line is the title row; it must exist and may contain no empty title.
                var title = csv.ReadLine();
                if (title == null || title.Length == 0) 
                    throw new ApplicationException(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.InvalidFile"));
                if (title.Any(x => string.IsNullOrEmpty(x))) 
                    throw new ApplicationException(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.TitleCannotBeEmpty"));
                // knownColumns runs parallel to title, holding for each title the column whose
                // localized name equals it, or null.
                var knownColumns = title.Select(x => columns.FirstOrDefault(y => y.GetLocalizedName() == x)).ToArray();
                var notFoundTitles = new List<string>();
                for (int i = 0; i < title.Length; i++)
                {
                    if (knownColumns[i] == null)
                        notFoundTitles.Add(title[i]);
                }

                // All unknown titles are reported together, joined by commas, before any data row
                // is read.
                if (notFoundTitles.Count > 0)
                    throw new ApplicationException(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.HasUnknowTitleA",
                        string.Join(",", notFoundTitles)));

                // Every entry is non-null by this point, so Name can be read directly.
                var sampleIdColumn = knownColumns.FirstOrDefault(x => x.Name == KnownColumns.SampleId);
                if (sampleIdColumn == null)
                    throw new ApplicationException(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.NoSampleId"));

                int sampleIdColumnIndex = Array.IndexOf(knownColumns, sampleIdColumn);

                var samples = new List<Sample>();
                string[] row = null;
                // A sample ID already seen earlier in the file reuses that Sample, so later
                // non-empty cells overwrite earlier ones.
                while ((row = csv.ReadLine()) != null)
                {
                    var sampleId = row[sampleIdColumnIndex];
                    var sample = samples.FirstOrDefault(x => x.SampleId == sampleId);
                    var isOld = sample != null;
                    if (sample == null) sample = new Sample(sampleId);
                    // The loop is bounded by both lengths, so cells past the last title are
                    // ignored and a short row sets only the columns it has.
                    for (int i = 0; i < row.Length && i < title.Length; i++)
                    {
                        // Empty cells are skipped, so they never clear a value. The ID cell was
                        // already used to create the sample.
                        if (row[i]==string.Empty)
                            continue;
                        else if (knownColumns[i].Name == KnownColumns.SampleId)
                            continue;
                        else if (knownColumns[i].Name == KnownColumns.Color)
                            sample.RenderSetting.BackColor = (System.Drawing.Color)knownColumns[i].Parse(row[i]);
                        else
                            sample.Set(knownColumns[i].Name, row[i]);
                    }

                    if (!isOld) samples.Add(sample);
                }

                return samples;
            }
        }

        public static string[] GetSexSelectItems()
        {
            // The localized list must split into exactly three comma-separated items; otherwise
            // the fallback of empty, "M" and "F" is used.
            var texts = I18nHelper.GetMessage("Sample.SexSelectItems");
            var arr = texts.Split(',');
            if (arr.Length != 3) arr = new[] { "", "M", "F" };
            return arr;
        }



        /// <summary>
        /// Follows the CSV rules, but rows with an empty sample ID are skipped, a column whose title
        /// is empty or unknown is refused only where it holds a value, and an unparseable color
        /// becomes black.
        /// </summary>
        public static IEnumerable<Sample> GetSamplesFromXls(IEnumerable<ColumnDef> columns, string csvPath)
        {
            var dt = ExcelToTableForXLS(csvPath);

            var samples = new List<Sample>();
            var title = new List<string>();
            // The titles are the DataTable column names, that is, the header texts. A blank header
            // appears as "Columns" plus its index and matches a column only if some localized name
            // equals that text.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                title.Add(dt.Columns[i].ColumnName);
            }
            var knownColumns = title.Select(x => columns.FirstOrDefault(y => y.GetLocalizedName() == x)).ToArray();

            // Unlike the CSV path, unknown titles stay as null entries here, so the null check is
            // needed.
            var sampleIdColumn = knownColumns.FirstOrDefault(x => x != null && x.Name == KnownColumns.SampleId);//样品号列名
            if (sampleIdColumn == null)
                throw new ApplicationException(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.NoSampleId"));

            int sampleIdColumnIndex = Array.IndexOf(knownColumns, sampleIdColumn);//样品号列序号

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // ToString on a blank cell's value gives an empty string, and rows with no ID are
                // skipped.
                var sampleid = dt.Rows[i][sampleIdColumnIndex].ToString();
                if (string.IsNullOrEmpty(sampleid)) continue;
                // Rows with a repeated ID merge into the first sample with that ID, as in the CSV
                // path.
                var sample = samples.FirstOrDefault(x => x.SampleId == sampleid);

                var isOld = sample != null;
                if (sample == null) sample = new Sample(sampleid);

                for (int j = 0; j < title.Count; j++)
                {
                    if(string.IsNullOrEmpty(dt.Rows[i][j].ToString()))
                        continue;
                    else if (knownColumns[j] == null)
                        throw new ApplicationException(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.HasUnknowTitleA", title[j]));
                    else if (knownColumns[j].Name == KnownColumns.SampleId)
                        continue;
                    else if (knownColumns[j].Name == KnownColumns.Color)
                    {
                        var tColor = dt.Rows[i][j].ToString();
                        // A color that fails to parse becomes black instead of ending the import.
                        try
                        {
                            sample.RenderSetting.BackColor = (System.Drawing.Color)knownColumns[j].Parse(tColor);
                        }
                        catch
                        {
                            sample.RenderSetting.BackColor = System.Drawing.Color.Black;
                        }
                    }
                    else
                        sample.Set(knownColumns[j].Name, dt.Rows[i][j].ToString());
                }

                if (!isOld) samples.Add(sample);
            }
            return samples;
        }

       
        /// <summary>
        /// Turns a cell into a plain value by its type. A formula cell yields its formula text
        /// prefixed with "=", not its computed result, and an error cell yields its error code.
        /// </summary>
        private static object GetValueTypeForXLS(HSSFCell cell)
        {
            if (cell == null)
                return null;
            switch (cell.CellType)
            {
                case CellType.Blank:
                    return null;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Error:
                    return cell.ErrorCellValue;
                case CellType.Formula:
                default:
                    return "=" + cell.CellFormula;
            }
        }

        /// <summary>
        /// 将excel中的数据导入到DataTable中
        /// </summary>
        /// <param name="file">excel文件路径</param>
        /// <returns>返回一个DataTable</returns>
        public static DataTable ExcelToTableForXLS(string file)
        {
            // Reads only the first sheet, and its first row supplies both the column titles and
            // the table width.
            DataTable dt = new DataTable();
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {

                HSSFWorkbook wk = new HSSFWorkbook(fs);
                ISheet sheet = wk.GetSheetAt(0); //获取第一个工作表
                IRow headrow = sheet.GetRow(sheet.FirstRowNum);
                List<int> columns = new List<int>();
                // LastCellNum is one past the last header cell index, so j covers every header
                // cell. A blank header becomes "Columns" plus its index, so an empty third cell
                // gives "Columns2". Two equal header texts make DataTable.Columns.Add throw.
                for (int j = 0; j < headrow.LastCellNum; j++)
                {
                    object obj = GetValueTypeForXLS(headrow.GetCell(j) as HSSFCell);
                    if (obj == null || obj.ToString() == string.Empty)
                    {
                        dt.Columns.Add(new DataColumn("Columns" + j.ToString()));
                    }
                    else
                        dt.Columns.Add(new DataColumn(obj.ToString()));
                    columns.Add(j);
                }
                // Data rows start just after the header row. Rows never written in the sheet come
                // back null and are skipped, and cells to the right of the header width are not
                // read.
                for (int i = sheet.FirstRowNum + 1; i <= sheet.LastRowNum; i++)
                {
                    IRow sheetRow = sheet.GetRow(i);
                    if (sheetRow == null)
                        continue;
                    DataRow dr = dt.NewRow();
                    bool hasValue = false;
                    foreach (int j in columns)
                    {
                        dr[j] = GetValueTypeForXLS(sheetRow.GetCell(j) as HSSFCell);
                        if (dr[j] != null && dr[j].ToString() != string.Empty)
                        {
                            hasValue = true;
                        }
                    }
                    //判断空行的方法
                    if (hasValue)
                    {
                        // A row is added only if at least one of its cells has non-empty text, so
                        // blank lines in the sheet are dropped.
                        dt.Rows.Add(dr);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Builds the export table keyed by internal column names. Row zero holds the localized
        /// names because RenderToExcel writes no separate header, so they become the sheet's first
        /// row. The sample columns must include SampleId, SampleName and Color, since those cells
        /// are set by name below.
        /// </summary>
        private static DataTable createSampleDataTable(Experiment exper)
        {
            var columns = exper.ColumnSetting.GetSampleColumns();
            DataTable table = new DataTable();
            foreach (var column in columns)
            {
                table.Columns.Add(column.Name);
            }
            var row = table.NewRow();
            foreach (var column in columns)
            {
                row[column.Name] = column.GetLocalizedName();
            }
            table.Rows.Add(row);

            foreach (var sample in exper.Samples)
            {
                row = table.NewRow();
                row[KnownColumns.SampleId] = sample.SampleId;
                // A sample name made of the single backspace character is left blank in the
                // export.
                if(sample.SampleName!="\b") row[KnownColumns.SampleName] = sample.SampleName;
                row[KnownColumns.Color] = sample.Get(KnownColumns.Color);
                foreach (var column in columns)
                {
                    if (column.Name == KnownColumns.Color || column.Name == KnownColumns.SampleId || column.Name == KnownColumns.SampleName)
                        continue;
                    // The remaining columns go through each column's Format on the raw property
                    // value.
                    row[column.Name] = column.Format(sample.Properties.Get(column.Name));
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// 将DataTable 中数据写入到excel中
        /// </summary>
        /// <param name="table">要导入的数据</param>
        /// <param name="worksheet">表格工作薄名称</param>
        /// <param name="filePath">文件路径名</param>
        public static void RenderToExcel(DataTable table, string worksheet, string filePath)
        {
            // The workbook is built in a MemoryStream and then copied to the file in one write.
            // File.Create replaces any existing file.
            MemoryStream ms = new MemoryStream();
            // The using block disposes the caller's DataTable once writing ends, so the caller
            // must not use the table afterwards.
            using (table)
            {
                HSSFWorkbook workbook = new HSSFWorkbook();
                ISheet sheet = workbook.CreateSheet(worksheet);
                IRow headerRow = sheet.CreateRow(0);

                ICellStyle cellStyle = workbook.CreateCellStyle();
                ICellStyle cellStyle1 = workbook.CreateCellStyle();
                cellStyle.BorderBottom = BorderStyle.Thin;
                cellStyle.FillForegroundColor = HSSFColor.LightCornflowerBlue.Index;
                cellStyle.FillPattern = FillPattern.SolidForeground;

                cellStyle1.BorderBottom = BorderStyle.Thin;
                cellStyle1.BorderRight = BorderStyle.Thin;
                cellStyle1.FillForegroundColor = HSSFColor.BlueGrey.Index;
                cellStyle1.FillPattern = FillPattern.SolidForeground;
                int i = 0;
                foreach (DataRow row in table.Rows)
                {
                    // Each DataTable row becomes the sheet row with the same index, starting at 0,
                    // so the first table row is the sheet's top row.
                    IRow dataRow = sheet.CreateRow(i);
                    foreach (DataColumn column in table.Columns)
                    {
                        ICell cell = dataRow.CreateCell(column.Ordinal);
                        string _IsDouble = @"^-?\d+\.?\d*$";
                        // Text matching an optional minus, digits and an optional fractional part
                        // is stored as a number: "-3.5" becomes -3.5 and "0012" becomes 12, while
                        // "1e3" and "12a" stay text.
                        if (Regex.IsMatch(row[column].ToString(), _IsDouble))
                        {
                            cell.SetCellValue(Convert.ToDouble(row[column].ToString())); ;
                        }
                        else
                        {
                            cell.SetCellValue(row[column].ToString());
                        }
                    }
                    // Each row also gets one empty text cell just to the right of the last data
                    // column.
                    ICell cell1 = dataRow.CreateCell(table.Columns.Count);
                    cell1.SetCellValue("");
                    i++;
                }
                for (int leg = 0; leg <= table.Rows.Count; leg++)
                {
                    sheet.AutoSizeColumn(leg);
                }
                workbook.Write(ms);
                ms.Flush();
                ms.Position = 0L;

                using (FileStream fileStream = File.Create(filePath))
                {
                    byte[] bf = ms.ToArray();
                    fileStream.Write(bf, 0, bf.Length);
                    fileStream.Flush();
                    bf = null;
                }
            }
        }

        public static void ExportSampleToXls(Experiment exper, string csvPath)
        {
            // The sheet is always named "Sample", and the file written at csvPath is an XLS
            // workbook, not a CSV file.
            DataTable dt = createSampleDataTable(exper);
            dt.TableName = I18nHelper.GetEnumText(ExperExportItems.Sample);
            RenderToExcel(dt as DataTable, "Sample", csvPath);
        }
    }
}
