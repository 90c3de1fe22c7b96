namespace Qualero.LineGene.View.Excel
{
    /// <summary>
    /// The Excel namespace that the export imports; the writers themselves are in
    /// <see cref="Qualero.LineGene.View.Commons.Util.NPOIHelper"/> and <see cref="Qualero.LineGene.View.Commons.Util.ExcelHelper"/>.
    /// </summary>
    internal static class ExcelFileFormat
    {
        /// <summary>Workbooks are written in the Excel 97-2003 format.</summary>
        public const string Extension = ".xls";
    }
}
