using System.Windows;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The print setting of the quantification and SNP reports: an experiment's own setting when
    /// ExpReportPrintSetting is given, else the saved setting of the report type.
    /// </summary>
    public partial class ReportPrintSettingWindow : Window
    {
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
            ctrlSetting.Load(ReportType, ExpReportPrintSetting, ReportType == ReportType.Snp, ReportType == ReportType.Absolute);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            ctrlSetting.Save();
            DialogResult = true;
        }
    }
}
