/*
 * Writes text into cells of one NPOI sheet and creates any missing rows and cells. Existing cells
 * keep their style.
 */
namespace Qualero.LineGene.Commons.Excel
{
    using NPOI.SS.UserModel;

    /// <summary>
    /// Excel 工作表. 行与列都从 0 开始; 写入已有的单元格时保留其格式.
    /// </summary>
    public class ExcelWorksheet
    {
        private readonly ISheet _sheet;

        internal ExcelWorksheet(ISheet sheet)
        {
            _sheet = sheet;
        }

        /// <summary>
        /// 设置一个单元格的文本; null 时清空单元格.
        /// </summary>
        public void SetCellText(int row, int col, string text)
        {
            // An existing row is reused, so its other cells stay as they are.
            IRow sheetRow = _sheet.GetRow(row) ?? _sheet.CreateRow(row);
            ICell cell = sheetRow.GetCell(col) ?? sheetRow.CreateCell(col);
            // The value is written as a string, so numbers given as text stay text cells.
            cell.SetCellValue(text);
        }

        /// <summary>
        /// 从第 0 列起依次设置一行的文本.
        /// </summary>
        public void SetRowText(int row, string[] texts)
        {
            // Only as many columns as texts has are written. Cells further right are left
            // untouched.
            for (int col = 0; col < texts.Length; col++)
                SetCellText(row, col, texts[col]);
        }
    }
}
