/*
 * Shows a read-only snapshot of the upper service's state: whether it is running, its port, its
 * name and its IP. When the window is built with connectInformation set to true, it also shows the
 * connected PCR instrument's address, serial number and busy state. Otherwise those rows are
 * collapsed and txbConnectedInstrument is shown in their place. All values are read once in the
 * constructor, so they do not refresh while the window stays open.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// UpperInstrumentInformationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpperInstrumentInformationWindow : Window
    {
        /// <summary>
        /// Chains to the main constructor with false, so this form shows only the upper-service
        /// rows.
        /// </summary>
        public UpperInstrumentInformationWindow() : this(false)
        {//主程序页面不需要传参
        }

        public UpperInstrumentInformationWindow(bool connectInformation)
        {
            InitializeComponent();

            // Owner must be set before the window is shown for CenterOwner to place it over the
            // main window.
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            initCtrlDisplay(connectInformation);
        }

        /// <summary>
        /// Labels (textBlock*) and values (txb*) are toggled as pairs, and txbConnectedInstrument
        /// always takes the opposite visibility of those pairs.
        /// </summary>
        private void initCtrlDisplay(bool connectInformation)
        {
            UpperServiceInfo usi = UpperService.Current.GetUpperServiceInfo();
            // usi is a single snapshot, so the running text shows the state at the moment the
            // window opened.
            if (usi.IsRunning)
            {
                txbIsRunning.Text = I18nHelper.GetMessage("UpperInstrumentInformationWindow.IsRuning");
            }
            else
            {
                txbIsRunning.Text = I18nHelper.GetMessage("UpperInstrumentInformationWindow.IsNotRuning");
            }
            txbPortName.Text = usi.PortName.ToString();

            txbUpperName.Text = usi.UpperServiceName;
            txbUpperIP.Text = usi.UpperServiceIP;

            if (connectInformation)
            {
                textBlockConnectedAddress.Visibility = Visibility.Visible;
                textBlockSerialNo.Visibility = Visibility.Visible;
                textBlockIsBusy.Visibility = Visibility.Visible;
                txbConnectedInstrument.Visibility = Visibility.Collapsed;
                txbConnectedAddress.Visibility = Visibility.Visible;
                txbSerialNo.Visibility = Visibility.Visible;
                txbIsBusy.Visibility = Visibility.Visible;
                // Assumes ConnectedAddress is set whenever connectInformation is true.
                txbConnectedAddress.Text = PcrInstrument.Current.ConnectedAddress.Address;
                txbSerialNo.Text = PcrInstrument.Current.SerialNo;
                //txbIsBusy.Text 未连接PcrInstrument不能实时更新
                if (PcrInstrument.Current.IsBusy)
                    this.txbIsBusy.Text = I18nHelper.GetMessage("UpperInstrumentInformationWindow.Busy");
                else
                    this.txbIsBusy.Text = I18nHelper.GetMessage("UpperInstrumentInformationWindow.Free");
            }
            else
            {
                textBlockConnectedAddress.Visibility = Visibility.Collapsed;
                textBlockSerialNo.Visibility = Visibility.Collapsed;
                textBlockIsBusy.Visibility = Visibility.Collapsed;
                txbConnectedInstrument.Visibility = Visibility.Visible; 
                txbConnectedAddress.Visibility = Visibility.Collapsed;
                txbSerialNo.Visibility = Visibility.Collapsed;
                txbIsBusy.Visibility = Visibility.Collapsed;
            }
        }             

        /// <summary>
        /// Closes the window with no other effect on service or instrument state.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
