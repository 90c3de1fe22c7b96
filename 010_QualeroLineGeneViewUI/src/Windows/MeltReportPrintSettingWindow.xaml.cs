using System.Windows;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The print setting of the melt curve report: an experiment's own setting when
    /// ExpReportPrintSetting is given, else the saved melt report setting.
    /// </summary>
    public partial class MeltReportPrintSettingWindow : Window
    {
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
            ctrlSetting.Load(ReportType.Melt, ExpReportPrintSetting, ExperimentType == ExperimentType.Snp, false);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            ctrlSetting.Save();
            DialogResult = true;
        }
    }
}
