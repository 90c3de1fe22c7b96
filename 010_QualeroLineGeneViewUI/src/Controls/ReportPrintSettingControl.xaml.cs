using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// Edits a report print setting for the report print setting windows: Load shows it, Save
    /// writes the fields back into it.
    /// </summary>
    public partial class ReportPrintSettingControl : UserControl
    {
        private ReportType reportType;
        private ReportPrintSetting setting;
        private bool isSavedSetting;
        private List<ColumnValue> columnValues = new List<ColumnValue>();

        public ReportPrintSettingControl()
        {
            InitializeComponent();
            cmbPaper.ItemsSource = new[] { "A4", "A5", "Template" };
            cmbCurve.ItemsSource = new[]
            {
                new KeyValuePair<string, string>("color", "Color"),
                new KeyValuePair<string, string>("Style", "Line style"),
            };
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbPrinter.Items.Add(printer);
            }
        }

        /// <summary>
        /// True after Save when the reference concentration (a report setting column) was changed.
        /// </summary>
        public bool IsReferenceConcentrationChanged { get; private set; }

        /// <summary>
        /// Shows the experiment's own setting, or with none the saved setting of the report type, the
        /// templates of the report type and the SNP or the quantification report setting columns; the
        /// curve choice only where the report draws amplification curves.
        /// </summary>
        public void Load(ReportType reportType, ReportPrintSetting experimentSetting, bool snpColumns, bool showCurveDiscrimination)
        {
            this.reportType = reportType;
            this.isSavedSetting = experimentSetting == null;
            this.setting = experimentSetting ?? ReportConfigHelper.LoadSetting(reportType, true);
            IEnumerable<ColumnDef> columns = snpColumns
                ? ColumnHelper.ColumnSetting.GetSnpReportSettingColumns()
                : ColumnHelper.ColumnSetting.GetAbsoluteReportSettingColumns();
            string defaultTemplate = setting.DefaultTemplateName;
            cmbTemplate.ItemsSource = ReportConfigHelper.GetTemplateNames(reportType, ref defaultTemplate);
            cmbTemplate.SelectedItem = defaultTemplate;
            cmbPaper.SelectedItem = setting.PaperName;
            if (cmbPaper.SelectedItem == null && !string.IsNullOrEmpty(setting.PaperName))
            {
                cmbPaper.ItemsSource = ((string[])cmbPaper.ItemsSource).Concat(new[] { setting.PaperName }).ToArray();
                cmbPaper.SelectedItem = setting.PaperName;
            }
            chkDefaultPrinter.IsChecked = setting.IsDefaultPrinterUsed;
            cmbPrinter.SelectedItem = setting.PrinterName;
            cmbPrinter.IsEnabled = !setting.IsDefaultPrinterUsed;
            cmbCurve.SelectedValue = string.IsNullOrEmpty(setting.PcrCurveDiscrimination) ? "color" : setting.PcrCurveDiscrimination;
            txbCurve.Visibility = cmbCurve.Visibility = showCurveDiscrimination ? Visibility.Visible : Visibility.Collapsed;
            chkOneAssayPerReport.IsChecked = setting.IsPrintOneAssayPerReport;
            columnValues = columns.Select(c => new ColumnValue(c, setting.Properties.Get(c.Name))).ToList();
            icColumns.ItemsSource = columnValues;
        }

        /// <summary>
        /// Writes the fields into the setting; the saved setting of the report type is saved again.
        /// </summary>
        public void Save()
        {
            string oldReference = setting.Properties.Get(KnownColumns.ReferenceConcentration);
            setting.PaperName = cmbPaper.SelectedItem as string ?? setting.PaperName;
            setting.IsDefaultPrinterUsed = chkDefaultPrinter.IsChecked == true;
            setting.PrinterName = cmbPrinter.SelectedItem as string;
            setting.DefaultTemplateName = cmbTemplate.SelectedItem as string;
            if (cmbCurve.Visibility == Visibility.Visible)
                setting.PcrCurveDiscrimination = cmbCurve.SelectedValue as string;
            setting.IsPrintOneAssayPerReport = chkOneAssayPerReport.IsChecked == true;
            foreach (ColumnValue item in columnValues)
            {
                setting.Properties.Set(item.Column.Name, string.IsNullOrEmpty(item.Value) ? null : item.Value);
            }
            IsReferenceConcentrationChanged = oldReference != setting.Properties.Get(KnownColumns.ReferenceConcentration);
            if (isSavedSetting)
            {
                ReportConfigHelper.SaveSettting(reportType, setting);
            }
        }

        private void chkDefaultPrinter_Changed(object sender, RoutedEventArgs e)
        {
            cmbPrinter.IsEnabled = chkDefaultPrinter.IsChecked != true;
        }

        /// <summary>
        /// A report setting column and the value typed for it.
        /// </summary>
        private class ColumnValue
        {
            public ColumnValue(ColumnDef column, string value)
            {
                Column = column;
                Value = value;
            }

            public ColumnDef Column { get; private set; }

            public string Name
            {
                get { return Column.GetLocalizedName(); }
            }

            public string Value { get; set; }
        }
    }
}
