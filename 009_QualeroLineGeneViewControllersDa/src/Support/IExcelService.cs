namespace Qualero.LineGene.View.Controllers.DataProvider
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// Exports an analysed experiment to Excel workbooks (.xls). Called by the main window's export command.
    /// </summary>
    public interface IExcelService
    {
        /// <summary>
        /// Writes the selected items of one stage as separate workbooks into &lt;exportPath&gt;\&lt;stage+1&gt;.
        /// </summary>
        void ExportCommonExperimentData(Experiment exp, ExperExportItems exportItems, ExperExportWellArrangeMethod wellArrangeMethod, bool isNotExportEmptyWell, int stage, string exportPath);

        /// <summary>
        /// Writes all selected items to one workbook &lt;exportPath&gt;\&lt;experiment name&gt;.xls.
        /// </summary>
        void ExportCommonExperimentData(Experiment exp, ExperExportItems exportItems, ExperExportWellArrangeMethod wellArrangeMethod, bool isNotExportEmptyWell, string exportPath);
    }
}
