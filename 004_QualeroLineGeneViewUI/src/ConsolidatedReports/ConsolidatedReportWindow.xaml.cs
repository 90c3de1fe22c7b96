/*
 * Hosts the consolidated report preview, with a document viewer next to the print-item selector.
 * On load it hides the viewer's find bar, copy and print buttons and context menu. It then hands
 * the experiment to the helper, fills the selector, shares the selector's curve settings with the
 * helper and shows the document from CreateDocumentForNeedActualHeight. After the window first
 * renders, and on each Create Report click, the document is rebuilt for the selected item types.
 * The Create button is enabled only while the selection or curve settings differ from those last
 * used.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /// <summary>
    /// ConsolidatedReportWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ConsolidatedReportWindow : Window
    {
        private readonly ConsolidatedReportHelper _helper;
        /// <summary>
        /// Item types used for the last rebuild, in report item order; while this is null,
        /// OnSettingsChanged treats any state as changed.
        /// </summary>
        private ConsolidatedReportItemType[] _selectedItemTypes;

        public ExperimentViewModel Experiment { get; set; }
        public string ExperFileName { get; set; }

        public ConsolidatedReportWindow()
        {
            _helper = new ConsolidatedReportHelper();
            InitializeComponent();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var panel = Helpers.FindVisualChildByName<FrameworkElement>(docViewer, "PART_FindToolBarHost");
            if (panel != null)
                panel.Visibility = Visibility.Collapsed;

            var btn = Helpers.FindVisualChildByName<FrameworkElement>(docViewer, "CopyButton");
            if (btn != null)
                btn.Visibility = Visibility.Collapsed;

            btn = Helpers.FindVisualChildByName<FrameworkElement>(docViewer, "PrintButton");
            if (btn != null)
                btn.Visibility = Visibility.Collapsed;

            docViewer.ContextMenu = null;

            _helper.ExperModel = Experiment;
            _helper.ExperFileName = ExperFileName;

            // Assigned before Initialize wires the check boxes and combo boxes that call it.
            ctrlPrintItems.SettingsChanged = OnSettingsChanged;
            ctrlPrintItems.Initialize(_helper.GetReportItems());

            // These are the same instances the selector's combo boxes edit, so the helper reads
            // the current curve settings directly.
            _helper.AmpCurveSetting = ctrlPrintItems.AmpCurveSetting;
            _helper.RqCurveSetting = ctrlPrintItems.RqCurveSetting;

            // The first full document is built only once the window has rendered its content.
            ContentRendered += ConsolidatedReportWindow_ContentRendered;

            var doc = _helper.CreateDocumentForNeedActualHeight();
            docViewer.Document = doc;
        }

        void ConsolidatedReportWindow_ContentRendered(object sender, EventArgs e)
        {
            UpdateReportDocument();
        }

        void OnSettingsChanged()
        {
            var isChanged = false;
            var items = _helper.GetReportItems().Where(x => x.IsSelected).Select(x => x.ItemType).ToArray();
            // The comparison is by position. If the last build used [AmpCurve, PlotRelativeResult]
            // and only [AmpCurve] is selected now, the lengths differ and the button is enabled;
            // the same types in the same order fall through to the curve checks.
            if (_selectedItemTypes != null && _selectedItemTypes.Length == items.Length)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != _selectedItemTypes[i])
                    {
                        isChanged = true;
                        break;
                    }
                }
            }
            else
                isChanged = true;

            // Curve settings are compared only for selected curve items, and only when the item
            // selection itself is unchanged.
            if (!isChanged && items.Contains(ConsolidatedReportItemType.AmpCurve))
            {
                isChanged = _helper.IsAmpCurveSettingChanged();
            }

            if (!isChanged && items.Contains(ConsolidatedReportItemType.PlotRelativeResult))
            {
                isChanged = _helper.IsRqCurveSettingChanged();
            }

            btnCreateReport.IsEnabled = isChanged;
        }

        void UpdateReportDocument()
        {
            var selectedItemTypes = _helper.GetReportItems().Where(x => x.IsSelected).Select(x => x.ItemType).ToArray();

            WaitBoxHelper.WaitBox.Process((x) =>
            {
                // The document and button are updated through the window's dispatcher, on the
                // thread that owns them.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    docViewer.Document = _helper.CreateDocument(selectedItemTypes, false);
                }));
                this.Dispatcher.Invoke(new Action(() =>
                {
                    btnCreateReport.IsEnabled = false;
                }));
            }, I18nHelper.GetMessage("WaitBox.CreateConsolideReport"));
            _selectedItemTypes = selectedItemTypes;
        }

        void ButtonCreateReport_Click(object sender, RoutedEventArgs e)
        {
            btnCreateReport.IsEnabled = false;
            UpdateReportDocument();
        }

        void ButtonPrintReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Print errors are logged and shown to the user instead of propagating.
                docViewer.Print();
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
    }
}
