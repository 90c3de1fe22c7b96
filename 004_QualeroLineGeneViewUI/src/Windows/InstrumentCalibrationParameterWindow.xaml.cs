using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Shows the calibration parameters kept for each instrument in the configuration folder (one
    /// sub-folder per serial number): baseline, crosstalk, well proportion and reference gain, with
    /// the date each was saved.
    /// </summary>
    public partial class InstrumentCalibrationParameterWindow : Window
    {
        public InstrumentCalibrationParameterWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var rows = new List<ParameterRow>();
            string configDir = AppHelper.Config.GetConfigDir();
            if (Directory.Exists(configDir))
            {
                foreach (string dir in Directory.GetDirectories(configDir).OrderBy(d => d))
                {
                    string serialNo = Path.GetFileName(dir);
                    ParameterRow row = new ParameterRow
                    {
                        SerialNo = serialNo,
                        Baseline = getSaveTime(AppHelper.ConfigFile.GetBaselineFile(serialNo)),
                        Crosstalk = getSaveTime(AppHelper.ConfigFile.GetCrosstalkFile(serialNo)),
                        FlrProportion = getSaveTime(AppHelper.ConfigFile.GetFlrProportionFile(serialNo)),
                        ReferenceGain = getSaveTime(AppHelper.ConfigFile.GetReferenceGainFile(serialNo)),
                    };
                    if (row.Baseline != null || row.Crosstalk != null || row.FlrProportion != null || row.ReferenceGain != null)
                        rows.Add(row);
                }
            }
            lvParameters.ItemsSource = rows;
        }

        private static string getSaveTime<T>(IModelFile2<T> file)
        {
            if (!file.Exists())
                return null;
            return File.GetLastWriteTime(file.FilePath).ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The parameter files of one instrument.
        /// </summary>
        private class ParameterRow
        {
            public string SerialNo { get; set; }

            public string Baseline { get; set; }

            public string Crosstalk { get; set; }

            public string FlrProportion { get; set; }

            public string ReferenceGain { get; set; }
        }
    }
}
