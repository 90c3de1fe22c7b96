/*
 * Builds a list of check boxes, one for each consolidated report item, and calls SettingsChanged
 * whenever a box is toggled or a curve-setting combo box changes its selection. Initialize takes
 * the items, and each box binds two-way to its item's IsSelected, so the items themselves carry
 * the selection the caller reads later. AmpCurve and PlotRelativeResult items also get a settings
 * panel taken from the myTemplate resource. That panel is enabled only while its box is checked,
 * and its combo boxes edit the shared view models exposed through AmpCurveSetting and
 * RqCurveSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /// <summary>
    /// ConsolidatedReportPrintItemsControl.xaml 的交互逻辑
    /// </summary>
    public partial class ConsolidatedReportPrintItemsControl : UserControl
    {
        private IEnumerable<ConsolidatedReportItem> _reportItems;
        /// <summary>
        /// Created with the control, so callers can read them before or after Initialize; the combo
        /// boxes edit these same instances.
        /// </summary>
        private RqCurveSettingViewModel _rqCurveSetting = new RqCurveSettingViewModel();
        private AmpCurveSettingViewModel _ampCurveSetting = new AmpCurveSettingViewModel();

        public ConsolidatedReportPrintItemsControl()
        {
            InitializeComponent();
        }

        internal RqCurveSettingViewModel RqCurveSetting { get { return _rqCurveSetting; } }
        internal AmpCurveSettingViewModel AmpCurveSetting { get { return _ampCurveSetting; } }

        public Action SettingsChanged { get; set; }

        internal void Initialize(IEnumerable<ConsolidatedReportItem> reportItems)
        {
            _reportItems = reportItems;

            // The template is loaded once per call, and its named parts are then moved out of this
            // loaded tree into the item panels.
            var tmpTemplate = Resources["myTemplate"] as ControlTemplate;
            var tmpGrid = tmpTemplate.LoadContent() as UIElement as FrameworkElement;

            foreach (var item in reportItems)
            {
                var ckb = new CheckBox();
                ckb.Content = new TextBlock() { Text = item.Text };
                ckb.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay });
                ckb.DataContext = item;
                ckb.Checked += OnCheckChanged;
                ckb.Unchecked += OnCheckChanged;
                var stackPanel = new StackPanel() { Margin = new Thickness(0, 5, 0, 0) };

                stackPanel.Children.Add(ckb);

                if (item.ItemType == ConsolidatedReportItemType.AmpCurve)
                {
                    // WPF allows an element only one parent, so the part is detached from the
                    // template grid before it is added to the item panel.
                    var part = tmpGrid.FindName("AmpCurveSetting_Part") as StackPanel;
                    (part.Parent as StackPanel).Children.Remove(part);
                    // Binding IsEnabled to the box's IsChecked greys out the settings whenever the
                    // item is not selected for the report.
                    part.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsChecked") { Source = ckb });
                    stackPanel.Children.Add(part);

                    var comboBox = part.Children.OfType<ComboBox>().First();
                    comboBox.DataContext = _ampCurveSetting;
                    comboBox.SelectionChanged += Combobox_SelectionChanged;
                }
                else if (item.ItemType == ConsolidatedReportItemType.PlotRelativeResult)
                {
                    var part = tmpGrid.FindName("PlotRelativeResultSetting_Part") as StackPanel;
                    (part.Parent as StackPanel).Children.Remove(part);
                    part.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsChecked") { Source = ckb });
                    stackPanel.Children.Add(part);

                    // Each inner StackPanel of this part holds one combo box, and all of them edit
                    // the same RqCurveSetting object.
                    foreach (var comboBoxPanel in part.Children.OfType<StackPanel>())
                    {
                        var comboBox = comboBoxPanel.Children.OfType<ComboBox>().First();
                        comboBox.DataContext = _rqCurveSetting;
                        comboBox.SelectionChanged += Combobox_SelectionChanged;
                    }
                }

                mainPanel.Children.Add(stackPanel);
            }
        }

        private void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            if (SettingsChanged != null)
                SettingsChanged();
        }

        private void Combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SettingsChanged != null)
                SettingsChanged();
        }
    }
}
