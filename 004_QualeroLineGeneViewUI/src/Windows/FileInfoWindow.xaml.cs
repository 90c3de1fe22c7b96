/*
 * Window_Loaded builds label and value pairs from Experiment and shows them in the item list;
 * nothing is written back, and Experiment must be set before the window loads. File details are
 * read from disk when the window loads, while the rest comes from the experiment's properties,
 * plate, detectors, samples and run information.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Shows the file and the experiment of the current document: path, times, name, type, plate,
    /// user, comment and the run.
    /// </summary>
    public partial class FileInfoWindow : Window
    {
        public FileInfoWindow()
        {
            InitializeComponent();
            // As an owned window it stays above the main window.
            Owner = Application.Current.MainWindow;
        }

        public Experiment Experiment { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no Experiment set, the list stays empty.
            if (Experiment != null)
            {
                icInfo.ItemsSource = CreateInfo(Experiment);
            }
        }

        private static List<KeyValuePair<string, string>> CreateInfo(Experiment experiment)
        {
            var info = new List<KeyValuePair<string, string>>();
            string fileName = experiment.FileName;
            info.Add(item("File:", fileName));
            // Size and times are added only for a file that exists on disk; an experiment with an
            // empty FileName shows only an empty File row before the experiment rows.
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                FileInfo file = new FileInfo(fileName);
                // N0 groups the digits by the current culture, e.g. 12345 shows as "12,345 bytes"
                // with English settings.
                info.Add(item("Size:", string.Format(CultureInfo.CurrentCulture, "{0:N0} bytes", file.Length)));
                info.Add(item("Created:", formatTime(file.CreationTime)));
                info.Add(item("Modified:", formatTime(file.LastWriteTime)));
            }
            info.Add(item("Experiment:", experiment.Properties.Name));
            info.Add(item("Type:", experiment.Properties.ExperimentType.GetEnumText()));
            info.Add(item("Plate:", experiment.Plate.PlateType.WellCount.ToString(CultureInfo.CurrentCulture) + " wells"));
            info.Add(item("Channels:", experiment.GetValidChannelCount().ToString(CultureInfo.CurrentCulture)));
            info.Add(item("Targets:", string.Join(", ", experiment.Detectors.Select(d => d.Name))));
            info.Add(item("Samples:", experiment.Samples.Count.ToString(CultureInfo.CurrentCulture)));
            info.Add(item("User:", experiment.Properties.UserName));
            info.Add(item("Comment:", experiment.Properties.Comment));
            // The instrument and run times appear only when the run recorded a serial number; the
            // run state row is always added.
            if (experiment.RunInfo != null && !string.IsNullOrEmpty(experiment.RunInfo.SerialNo))
            {
                info.Add(item("Instrument:", experiment.RunInfo.SerialNo));
                info.Add(item("Run started:", formatTime(experiment.RunInfo.StartTime)));
                info.Add(item("Run ended:", formatTime(experiment.RunInfo.EndTime)));
            }
            info.Add(item("Run state:", experiment.RunState.GetEnumText()));
            return info;
        }

        private static KeyValuePair<string, string> item(string name, string value)
        {
            // A null value becomes an empty string, so the row shows blank text.
            return new KeyValuePair<string, string>(name, value ?? string.Empty);
        }

        private static string formatTime(DateTime time)
        {
            // DateTime.MinValue counts as no time and shows as empty; any other time uses a fixed
            // year-month-day and 24-hour pattern whatever the culture.
            return time == DateTime.MinValue ? string.Empty : time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
        }
    }
}
