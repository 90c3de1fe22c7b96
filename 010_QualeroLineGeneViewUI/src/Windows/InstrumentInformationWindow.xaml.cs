/*
 * Shows a dialog, centred on the main window, with an instrument's running state, port name,
 * serial number and total run time in hours and minutes. Assigning InstrumentInfo fills every
 * control at once, so it must be given a non-null value after construction, once
 * InitializeComponent has created the controls. Long run times also reveal a maintenance warning
 * panel.
 */
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.UI.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for InstrumentInformationWindow.xaml
    /// </summary>
    public partial class InstrumentInformationWindow : Window
    {
        private InstrumentInfo _InstrumentInfo;
        public InstrumentInfo InstrumentInfo
        {
            get { return _InstrumentInfo; }
            set
            {
                _InstrumentInfo = value;
                // Each assignment refreshes the display, and a null value fails here because
                // initCtrlDisplay reads its members without a check.
                initCtrlDisplay();
            }
        }

        public InstrumentInformationWindow()
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }

        private void initCtrlDisplay()
        {
            if (_InstrumentInfo.IsRunning)
            {
                txbIsRunning.Text = I18nHelper.GetMessage("Yes");
            }
            else
            {
                txbIsRunning.Text = I18nHelper.GetMessage("No");
            }

            txbPortName.Text = _InstrumentInfo.PortName;

            var span = TimeSpan.FromMinutes((double)_InstrumentInfo.RunMinutes);
            // Hours are truncated, not rounded: 75 minutes gives 1 hour and 15 minutes.
            txbRunMinutes.Text = I18nHelper.GetMessage("InstrumentInformationWindow.HasRunTimeFormat", (int)span.TotalHours, span.Minutes);

            // Rounding lets 1199.5 hours count as 1200 and show the full warning. Below 1100 hours
            // the panel keeps its XAML visibility.
            if (Math.Round(span.TotalHours) >= 1200)
            {
                this.pnlMaintainWarning.Visibility = Visibility.Visible;
                this.tbMaintainWarning.Text = I18nHelper.GetMessage("InstrumentInformationWindow.NeedMaintain");
            }
            else if (span.TotalHours >= 1100)
            {
                this.pnlMaintainWarning.Visibility = Visibility.Visible;
                // Shows the hours left until 1200: 1150.4 hours rounds to 1150, which leaves 50.
                this.tbMaintainWarning.Text = I18nHelper.GetMessage("InstrumentInformationWindow.NeedMaintainA", 1200 - Math.Round(span.TotalHours));
            }

            txbSerialNo.Text = _InstrumentInfo.SerialNo;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
