using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The print setting of the melt curve report: an experiment's own setting when
    /// ExpReportPrintSetting is given, else the saved melt report setting.
    /// </summary>
    public partial class MeltReportPrintSettingWindow : Window
    {
        private ReportPrintSetting setting;

        public MeltReportPrintSettingWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The type of the experiment reported: an SNP experiment's report takes the SNP report
        /// setting columns.
        /// </summary>
        public ExperimentType ExperimentType { get; set; }

        /// <summary>
        /// The experiment's setting, edited in place; null edits the saved melt report setting.
        /// </summary>
        public ReportPrintSetting ExpReportPrintSetting { get; set; }

        public bool IsReferenceConcentrationChanged
        {
            get { return ctrlSetting.IsReferenceConcentrationChanged; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setting = ExpReportPrintSetting ?? ReportConfigHelper.LoadSetting(ReportType.Melt, true);
            ColumnDef[] columns = ExperimentType == ExperimentType.Snp
                ? ColumnHelper.ColumnSetting.GetSnpReportSettingColumns()
                : ColumnHelper.ColumnSetting.GetAbsoluteReportSettingColumns();
            ctrlSetting.Load(ReportType.Melt, setting, columns, false);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            ctrlSetting.Save();
            if (ExpReportPrintSetting == null)
            {
                ReportConfigHelper.SaveSettting(ReportType.Melt, setting);
            }
            DialogResult = true;
        }
    }
}
