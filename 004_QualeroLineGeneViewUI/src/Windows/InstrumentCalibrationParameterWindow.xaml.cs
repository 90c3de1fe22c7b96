using System.Linq;
using System.Windows;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Shows the calibration parameters kept for each instrument in the configuration folder (one
    /// sub-folder per serial number), as the calibration overview service reports them: measured
    /// or not against the stored serial number, or the dyes and channels measured.
    /// </summary>
    public partial class InstrumentCalibrationParameterWindow : Window
    {
        public InstrumentCalibrationParameterWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IInstrumentCalibrationConfigService service = ServiceHelper.GetInstrumentCalibrationConfigService();
            lvParameters.ItemsSource = service.GetSerialNos()
                .SelectMany(serialNo => service.GetConfigInfos(serialNo).Select(x => new ParameterRow { SerialNo = serialNo, Parameter = x.Key, Value = x.Value }))
                .ToList();
        }

        /// <summary>
        /// One calibration parameter of one instrument.
        /// </summary>
        private class ParameterRow
        {
            public string SerialNo { get; set; }

            public string Parameter { get; set; }

            public string Value { get; set; }
        }
    }
}
