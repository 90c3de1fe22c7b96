using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The print setting of the quantification and SNP reports: an experiment's own setting when
    /// ExpReportPrintSetting is given, else the saved setting of the report type.
    /// </summary>
    public partial class ReportPrintSettingWindow : Window
    {
        private ReportPrintSetting setting;

        public ReportPrintSettingWindow()
        {
            InitializeComponent();
        }

        public ReportType ReportType { get; set; }

        /// <summary>
        /// The experiment's setting, edited in place; null edits the saved setting of ReportType.
        /// </summary>
        public ReportPrintSetting ExpReportPrintSetting { get; set; }

        public bool IsReferenceConcentrationChanged
        {
            get { return ctrlSetting.IsReferenceConcentrationChanged; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setting = ExpReportPrintSetting ?? ReportConfigHelper.LoadSetting(ReportType, true);
            ColumnDef[] columns = ReportType == ReportType.Snp
                ? ColumnHelper.ColumnSetting.GetSnpReportSettingColumns()
                : ColumnHelper.ColumnSetting.GetAbsoluteReportSettingColumns();
            ctrlSetting.Load(ReportType, setting, columns, ReportType == ReportType.Absolute);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            ctrlSetting.Save();
            if (ExpReportPrintSetting == null)
            {
                ReportConfigHelper.SaveSettting(ReportType, setting);
            }
            DialogResult = true;
        }
    }
}
