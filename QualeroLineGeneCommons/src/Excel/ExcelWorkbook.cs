/*
 * Wraps an NPOI workbook together with the path it was opened from. It gives out sheet wrappers by
 * index and saves the workbook by writing it into memory first. Only its own assembly can create
 * or close it, as ExcelWrapper does.
 */
namespace Qualero.LineGene.Commons.Excel
{
    using System.IO;
    using NPOI.SS.UserModel;

    /// <summary>
    /// Excel 工作簿.
    /// </summary>
    public class ExcelWorkbook
    {
        private readonly IWorkbook _workbook;
        private readonly string _excelPath;

        internal ExcelWorkbook(IWorkbook workbook, string excelPath)
        {
            _workbook = workbook;
            _excelPath = excelPath;
        }

        /// <summary>
        /// 打开的文件
        /// </summary>
        public string ExcelPath
        {
            get { return _excelPath; }
        }

        /// <summary>
        /// 按序号 (从 0 开始) 取工作表
        /// </summary>
        public ExcelWorksheet GetSheet(int index)
        {
            // Each call creates a new wrapper around the same NPOI sheet, so changes made through
            // any wrapper go into the same workbook.
            return new ExcelWorksheet(_workbook.GetSheetAt(index));
        }

        /// <summary>
        /// 保存到文件 (已存在时覆盖). 工作簿先写入内存, 写成功后才创建文件.
        /// </summary>
        public void Save(string path)
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                _workbook.Write(ms);
                // If Write fails, the method stops here, before the file at the path is created or
                // overwritten.
                data = ms.ToArray();
            }
            File.WriteAllBytes(path, data);
        }

        internal void Close()
        {
            _workbook.Close();
        }
    }
}
