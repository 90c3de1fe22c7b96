/*
 * Sends a firmware file to a device over a chosen serial port. Upgrade creates a
 * FirmwareUpgradeService, disables the inputs, runs Upgrade on a Task and starts a 300 ms
 * DispatcherTimer. Each tick either moves the progress bar or, once IsFinished is true, re-enables
 * the inputs, stops the timer and reports the error or the success. Closing while an upgrade is
 * unfinished asks for confirmation and then either aborts the upgrade or cancels the close.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Qualero.LineGene.Services;
using System.IO.Ports;
using System.Threading.Tasks;

namespace Qualero.LineGene.View.UI.Windows
{
    public partial class FirmwareUpgradeWindow : Window
    {
        /// <summary>
        /// Shared by the background task and the UI timer; null until the first Upgrade click,
        /// which Window_Closing checks for.
        /// </summary>
        private FirmwareUpgradeService _upgradeService;
        private DispatcherTimer _timer;

        public FirmwareUpgradeWindow()
        {
            InitializeComponent();

            // Port names are read once, sorted by name, so ports that appear later are not listed.
            this.cmbPorts.ItemsSource = SerialPort.GetPortNames().OrderBy(x => x).ToArray();

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(300);
            _timer.Tick += _timer_Tick;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_upgradeService != null && !_upgradeService.IsFinished)
            {
                if (MsgBoxHelper.MsgBox.ShowOkCancel(I18nHelper.GetMessage("FirmwareUpgradeWindow.ConfirmAbortUpgrade")) == MsgBoxResult.OK)
                {
                    // Checked again because the upgrade may finish while the confirmation box is
                    // open.
                    if (!_upgradeService.IsFinished)
                        _upgradeService.AbortUpgrade();
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void SelectBinFilePathButton_Click(object sender, RoutedEventArgs e)
        {
            string filename = FileDlgHelper.Open(I18nHelper.GetMessage("FirmwareUpgradeWindow.UpgradeFileFilter")).GetFilename();
            if (!string.IsNullOrEmpty(filename))
                this.txtBinFilePath.Text = filename;
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.cmbPorts.SelectedValue == null)
            {
                this.cmbPorts.Focus();
                return;
            }
            // Only an exactly empty path is rejected here.
            if (this.txtBinFilePath.Text == string.Empty)
            {
                this.txtBinFilePath.Focus();
                return;
            }

            string portName = this.cmbPorts.SelectedValue.ToString();
            string filePath = this.txtBinFilePath.Text;

            // A new service is made for each click and replaces the previous one.
            _upgradeService = new FirmwareUpgradeService(portName, filePath);

            this.EnableInput(false);

            // The timer starts after the task, so the first tick already sees the running service.
            new Task(_upgradeService.Upgrade).Start();
            _timer.Start();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            if (_upgradeService.IsFinished)
            {
                this.EnableInput(true);
                _timer.Stop();

                // An error takes precedence; if there is no error and IsUpgradeSuccess is false,
                // no message is shown.
                if (_upgradeService.Error != null)
                {
                    AppCommon.Logger.Error(_upgradeService.Error);
                    MsgBoxHelper.MsgBox.ShowError(_upgradeService.Error.Message);
                }
                else
                {
                    if (_upgradeService.IsUpgradeSuccess)
                        MsgBoxHelper.MsgBox.ShowInformation(I18nHelper.GetMessage("FirmwareUpgradeWindow.UpgradeSuccess"));
                }
            }
            else
            {
                // Scaled to the 0..10000 range set in EnableInput; for example, a Progress of 0.25
                // shows 2500.
                prbProgress.Value = _upgradeService.Progress * 10000;
            }
        }

        private void EnableInput(bool enabled)
        {
            cmbPorts.IsEnabled = enabled;
            btnSelectBinFilePath.IsEnabled = enabled;
            btnUpgrade.IsEnabled = enabled;
            // Disabling resets the bar to 0 of 10000 and shows it; enabling hides it again.
            if (!enabled)
            {
                prbProgress.Minimum = 0;
                prbProgress.Maximum = 10000;
                prbProgress.Value = 0;
                prbProgress.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                prbProgress.Visibility = System.Windows.Visibility.Hidden;
            }
        }
    }
}
