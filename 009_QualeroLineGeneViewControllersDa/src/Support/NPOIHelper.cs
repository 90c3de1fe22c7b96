namespace Qualero.LineGene.View.Commons.Util
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using NPOI.SS.Util;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;

    /// <summary>
    /// Writes DataTables to Excel 97-2003 workbooks (.xls) with NPOI: one sheet per table, the column names
    /// in the first row, the rows below. Columns added without a name (DataTable calls them Column1, Column2 ...)
    /// get an empty header cell.
    /// </summary>
    public class NPOIHelper
    {
        public const string Extension = ".xls";

        private static readonly Regex UnnamedColumn = new Regex("^Column[0-9]+$");

        /// <summary>
        /// One workbook, one sheet per table (named by TableName, in list order), saved as
        /// &lt;pathWithoutExtension&gt;.xls. The experiment properties (name/value lines) are written above the
        /// table of the Detector sheet; the (empty) RunProgram sheet gets each stage table of
        /// <paramref name="stageHeaders"/> under its header line, one blank line between stages.
        /// </summary>
        public void RenderToExcel(List<DataTable> sheets, Dictionary<string, string> experimentProperties,
            Dictionary<DataTable, List<string>> stageHeaders, string pathWithoutExtension)
        {
            string detectorSheet = I18nHelper.GetEnumText(ExperExportItems.Detector);
            string runProgramSheet = I18nHelper.GetEnumText(ExperExportItems.RunProgram);
            var workbook = new HSSFWorkbook();
            foreach (DataTable table in sheets)
            {
                ISheet sheet = CreateSheet(workbook, table.TableName);
                int row = 0;
                if (table.TableName == detectorSheet && experimentProperties != null)
                {
                    foreach (var pair in experimentProperties)
                        WriteLine(sheet, row++, 0, new[] { pair.Key, pair.Value });
                }
                if (table.TableName == runProgramSheet && table.Columns.Count == 0 && stageHeaders != null && stageHeaders.Count > 0)
                {
                    foreach (var stage in stageHeaders)
                    {
                        WriteLine(sheet, row++, 0, stage.Value);
                        row = WriteTable(sheet, stage.Key, row, 0);
                        row++;
                    }
                    continue;
                }
                WriteTable(sheet, table, row, 0);
            }
            Save(workbook, pathWithoutExtension + Extension);
        }

        /// <summary>
        /// One table to the workbook &lt;directory&gt;\&lt;name&gt;.xls (sheet named by TableName, or by the file name).
        /// </summary>
        public void RenderToExcel(DataTable dt, string name, string directory)
        {
            var workbook = new HSSFWorkbook();
            ISheet sheet = CreateSheet(workbook, string.IsNullOrEmpty(dt.TableName) ? name : dt.TableName);
            WriteTable(sheet, dt, 0, 0);
            Save(workbook, GetFilePath(name, directory));
        }

        /// <summary>
        /// Several tables to the workbook &lt;directory&gt;\&lt;name&gt;.xls, table i on the sheet sheetNames[i].
        /// </summary>
        public void RenderToExcel(List<DataTable> tables, string name, List<string> sheetNames, string directory)
        {
            var workbook = new HSSFWorkbook();
            for (int i = 0; i < tables.Count; i++)
            {
                ISheet sheet = CreateSheet(workbook, i < sheetNames.Count ? sheetNames[i] : tables[i].TableName);
                WriteTable(sheet, tables[i], 0, 0);
            }
            Save(workbook, GetFilePath(name, directory));
        }

        /// <summary>
        /// Plate-shaped tables (a block of k lines per plate row, the first two columns unnamed and empty) to the
        /// workbook &lt;directory&gt;\&lt;name&gt;.xls: the renderer writes the plate row letter into the first column of the
        /// block's first line and the line number within the block (1..k) into the second column.
        /// </summary>
        public void RenderPlateToExcel(List<DataTable> tables, string name, List<string> sheetNames, string directory, Experiment exper)
        {
            int plateRows = exper.Plate.PlateType.RowCount;
            var workbook = new HSSFWorkbook();
            for (int i = 0; i < tables.Count; i++)
            {
                DataTable table = tables[i];
                int linesPerRow = plateRows > 0 ? table.Rows.Count / plateRows : 0;
                if (linesPerRow > 0 && table.Columns.Count >= 2)
                {
                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        int line = r % linesPerRow;
                        if (line == 0)
                            table.Rows[r][0] = ((char)('A' + r / linesPerRow)).ToString();
                        table.Rows[r][1] = (line + 1).ToString();
                    }
                }
                ISheet sheet = CreateSheet(workbook, i < sheetNames.Count ? sheetNames[i] : table.TableName);
                WriteTable(sheet, table, 0, 0);
            }
            Save(workbook, GetFilePath(name, directory));
        }

        private static string GetFilePath(string name, string directory)
        {
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            return Path.Combine(directory ?? string.Empty, FileHelper.AsFileName(name) + Extension);
        }

        /// <summary>
        /// A sheet with a name Excel accepts (31 characters, no []:*?/\), made unique by " (2)", " (3)" ...
        /// </summary>
        private static ISheet CreateSheet(IWorkbook workbook, string name)
        {
            string safe = WorkbookUtil.CreateSafeSheetName(string.IsNullOrEmpty(name) ? "Sheet" + (workbook.NumberOfSheets + 1) : name);
            string unique = safe;
            for (int n = 2; workbook.GetSheet(unique) != null; n++)
            {
                string suffix = " (" + n + ")";
                unique = (safe.Length + suffix.Length > 31 ? safe.Substring(0, 31 - suffix.Length) : safe) + suffix;
            }
            return workbook.CreateSheet(unique);
        }

        /// <summary>
        /// Writes the header line and the rows from (top, left); returns the first row under the table.
        /// </summary>
        internal static int WriteTable(ISheet sheet, DataTable table, int top, int left)
        {
            WriteLine(sheet, top++, left, table.Columns.Cast<DataColumn>().Select(c => IsUnnamed(c) ? string.Empty : c.ColumnName));
            foreach (DataRow dataRow in table.Rows)
            {
                IRow row = sheet.GetRow(top) ?? sheet.CreateRow(top);
                for (int c = 0; c < table.Columns.Count; c++)
                    SetCell(row.CreateCell(left + c), dataRow[c]);
                top++;
            }
            return top;
        }

        internal static void WriteLine(ISheet sheet, int rowIndex, int left, IEnumerable<string> values)
        {
            IRow row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
            int c = left;
            foreach (string value in values)
                row.CreateCell(c++).SetCellValue(value ?? string.Empty);
        }

        /// <summary>
        /// Numbers are written as numeric cells, everything else as text; empty values leave a blank cell.
        /// </summary>
        internal static void SetCell(ICell cell, object value)
        {
            if (value == null || value == DBNull.Value)
                return;
            if (value is double || value is float || value is int || value is long || value is short || value is byte || value is decimal)
                cell.SetCellValue(Convert.ToDouble(value));
            else
                cell.SetCellValue(Convert.ToString(value));
        }

        /// <summary>A column added without a name (the DataTable calls it Column1, Column2 ...).</summary>
        internal static bool IsUnnamed(DataColumn column)
        {
            return UnnamedColumn.IsMatch(column.ColumnName);
        }

        private static void Save(IWorkbook workbook, string path)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                workbook.Write(stream);
        }
    }
}
