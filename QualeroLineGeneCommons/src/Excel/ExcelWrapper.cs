/*
 * Opens an Excel file read-only and lets WorkbookFactory detect its format. The file stream is
 * closed as soon as the workbook is read. Dispose closes the workbook once and then sets Book to
 * null.
 */
namespace Qualero.LineGene.Commons.Excel
{
    using System;
    using System.IO;
    using NPOI.SS.UserModel;

    /// <summary>
    /// 打开一个 Excel 文件 (.xls 或 .xlsx) 以填写并保存. 文件在构造时整个读入内存后即关闭,
    /// 所以可以保存回同一个文件.
    /// </summary>
    public class ExcelWrapper : IDisposable
    {
        private ExcelWorkbook _book;

        /// <param name="xlsPath">要打开的 Excel 文件</param>
        public ExcelWrapper(string xlsPath)
        {
            IWorkbook workbook;
            using (FileStream fs = new FileStream(xlsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // WorkbookFactory detects from the stream whether the file is .xls or .xlsx.
                workbook = WorkbookFactory.Create(fs);
            }
            _book = new ExcelWorkbook(workbook, xlsPath);
        }

        /// <summary>
        /// 打开的工作簿
        /// </summary>
        public ExcelWorkbook Book
        {
            get { return _book; }
        }

        public void Dispose()
        {
            // A second Dispose does nothing. After disposal, Book returns null.
            if (_book != null)
            {
                _book.Close();
                _book = null;
            }
        }
    }
}
