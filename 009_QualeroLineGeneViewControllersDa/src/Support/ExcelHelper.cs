namespace Qualero.LineGene.View.Commons.Util
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using NPOI.SS.Util;

    /// <summary>
    /// Cell-by-cell writer of one .xls workbook: add a sheet, then put tables, name/value lists and arrays at
    /// one-based (top, left) positions on it.
    /// </summary>
    public class ExcelHelper
    {
        private readonly HSSFWorkbook _workbook = new HSSFWorkbook();
        private ISheet _sheet;

        public IWorkbook Workbook
        {
            get { return _workbook; }
        }

        /// <summary>
        /// Adds a sheet and makes it the current one (after the others when <paramref name="last"/> is true, at the front
        /// otherwise).
        /// </summary>
        public void AddWorksheet(string name, bool last)
        {
            _sheet = _workbook.CreateSheet(WorkbookUtil.CreateSafeSheetName(name));
            if (!last)
                _workbook.SetSheetOrder(_sheet.SheetName, 0);
        }

        /// <summary>
        /// The table with its header line at (top, left), one-based. <paramref name="delCol"/> leaves out unnamed
        /// columns; decimalFormatDict gives an Excel number format per one-based sheet column.
        /// </summary>
        public void DataTableToExcel(DataTable dt, int top, int left, bool delCol = false, Dictionary<int, string> decimalFormatDict = null)
        {
            var columns = new List<DataColumn>();
            foreach (DataColumn column in dt.Columns)
            {
                if (delCol && NPOIHelper.IsUnnamed(column))
                    continue;
                columns.Add(column);
            }
            IRow header = GetRow(top - 1);
            for (int c = 0; c < columns.Count; c++)
                header.CreateCell(left - 1 + c).SetCellValue(columns[c].ColumnName);
            var styles = new Dictionary<int, ICellStyle>();
            if (decimalFormatDict != null)
            {
                foreach (var pair in decimalFormatDict)
                {
                    ICellStyle style = _workbook.CreateCellStyle();
                    style.DataFormat = _workbook.CreateDataFormat().GetFormat(pair.Value);
                    styles[pair.Key] = style;
                }
            }
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                IRow row = GetRow(top + r);
                for (int c = 0; c < columns.Count; c++)
                {
                    object value = dt.Rows[r][columns[c]];
                    ICell cell = row.CreateCell(left - 1 + c);
                    double number;
                    ICellStyle style;
                    if (styles.TryGetValue(left + c, out style) && value != null && double.TryParse(Convert.ToString(value), out number))
                    {
                        cell.SetCellValue(number);
                        cell.CellStyle = style;
                    }
                    else
                    {
                        NPOIHelper.SetCell(cell, value);
                    }
                }
            }
        }

        public void DictionaryToExcel(Dictionary<string, string> dict, int top, int left)
        {
            int r = top - 1;
            foreach (var pair in dict)
                NPOIHelper.WriteLine(_sheet, r++, left - 1, new[] { pair.Key, pair.Value });
        }

        public void ArrayToExcel(string[,] arr, int top, int left)
        {
            for (int r = 0; r < arr.GetLength(0); r++)
            {
                IRow row = GetRow(top - 1 + r);
                for (int c = 0; c < arr.GetLength(1); c++)
                    row.CreateCell(left - 1 + c).SetCellValue(arr[r, c] ?? string.Empty);
            }
        }

        /// <summary>Freezes the rows above and the columns left of a cell such as "A2".</summary>
        public void FreezePanes(string cell)
        {
            var reference = new CellReference(cell);
            _sheet.CreateFreezePane(reference.Col, reference.Row);
        }

        public void AutoFit()
        {
            int last = 0;
            for (int r = _sheet.FirstRowNum; r <= _sheet.LastRowNum; r++)
            {
                IRow row = _sheet.GetRow(r);
                if (row != null && row.LastCellNum > last)
                    last = row.LastCellNum;
            }
            for (int c = 0; c < last; c++)
                _sheet.AutoSizeColumn(c);
        }

        public void Save(string path)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                _workbook.Write(stream);
        }

        /// <summary>Column letters of a one-based column number: 1 → A, 26 → Z, 27 → AA.</summary>
        public static string IntToLetter(int column)
        {
            string letters = string.Empty;
            while (column > 0)
            {
                int rest = (column - 1) % 26;
                letters = (char)('A' + rest) + letters;
                column = (column - 1) / 26;
            }
            return letters;
        }

        private IRow GetRow(int index)
        {
            return _sheet.GetRow(index) ?? _sheet.CreateRow(index);
        }
    }
}
