/*
 * Lets the user choose a serial port and a firmware file, then runs FirmwareUpgradeService.Upgrade
 * on a background task. A 300 ms DispatcherTimer on the UI thread polls the service's properties
 * to move the progress bar and report the result. Input controls stay disabled for the whole run
 * and are re-enabled when the service reports it has finished. Closing the window during a run
 * asks for confirmation and then aborts the upgrade.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using Qualero.LineGene.Common.Control;
using Qualero.LineGene.MsgBoxHelper;
using System.Windows.Threading;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.FirmwareUpgrade
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        ILogger logger = LogManager.GetCurrentClassLogger();

        private FirmwareUpgradeService _upgradeService;
        private DispatcherTimer _timer;
        public MainWindow()
        {
            InitializeComponent();

            cmbPorts.ItemsSource = SerialPort.GetPortNames().OrderBy(x => x).ToArray();

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(300);
            _timer.Tick += _timer_Tick;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_upgradeService != null && !_upgradeService.IsFinished)
            {
                // Localized strings are read from MergedDictionaries[0], the dictionary App places
                // there at startup.
                string strConfirmAbort = Application.Current.Resources.MergedDictionaries[0]["ConfirmAbortUpgrade"].ToString();
                if (MsgBox.ShowOkCancel(strConfirmAbort) == MsgBoxResult.OK)
                {
                    // The upgrade may have finished while the dialog was open; AbortUpgrade blocks
                    // the UI thread until the worker stops.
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
            string strUpgradeFileFilter = Application.Current.Resources.MergedDictionaries[0]["UpgradeFileFilter"].ToString();
            string path = FileDlgHelper.Open(strUpgradeFileFilter).GetFilename();
            if (!string.IsNullOrEmpty(path))
                txtBinFilePath.Text = path;
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (cmbPorts.SelectedValue == null)
            {
                cmbPorts.Focus();
                return;
            }
            // Only an empty path is rejected here; a missing file surfaces later as the service's
            // Error.
            if (txtBinFilePath.Text == string.Empty)
            {
                txtBinFilePath.Focus();
                return;
            }

            string portName = cmbPorts.SelectedValue.ToString();
            string binFilePath = txtBinFilePath.Text;

            // Each click creates a new service, so the timer only ever polls the current run.
            _upgradeService = new FirmwareUpgradeService(portName, binFilePath);
            EnableInput(false);

            new Task(_upgradeService.Upgrade).Start();
            _timer.Start();
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            if (_upgradeService.IsFinished)
            {
                EnableInput(true);
                _timer.Stop();

                // An aborted run has neither an Error nor success, so no message is shown.
                if (_upgradeService.Error != null)
                {
                    logger.Error(_upgradeService.Error);
                    MsgBox.ShowError(_upgradeService.Error.Message);
                }
                else if (_upgradeService.IsUpgradeSuccess)
                {
                    string strUpgradeSuccess = Application.Current.Resources.MergedDictionaries[0]["UpgradeSuccess"].ToString();
                    MsgBox.ShowInformation(strUpgradeSuccess);
                }
            }
            else
            {
                // Progress runs from 0 to 1 and the bar from 0 to 10000, so 0.25 shows as 2500.
                prbProgress.Value = _upgradeService.Progress * 10000;
            }
        }

        private void EnableInput(bool enabled)
        {
            cmbPorts.IsEnabled = enabled;
            btnSelectBinFilePath.IsEnabled = enabled;
            btnUpgrade.IsEnabled = enabled;
            if (!enabled)
            {
                // Resetting the range and value on each start clears the previous run's bar.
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
