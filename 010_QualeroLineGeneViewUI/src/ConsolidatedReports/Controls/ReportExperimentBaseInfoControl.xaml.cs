/*
 * Fills a report panel with an experiment's basic information. The name and type always go into
 * fixed text blocks. Once the experiment has results, further label/value rows are appended to
 * mainGrid. UpdateView reads everything from the view model's Experiment and calls AddRow once per
 * line, so the order of its calls is the order of the rows. UpdateView does not remove rows added
 * earlier, so calling it again on the same control adds a second set.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// ReportExperimentBaseInfoControl.xaml 的交互逻辑
    /// </summary>
    public partial class ReportExperimentBaseInfoControl : UserControl
    {
        public ReportExperimentBaseInfoControl()
        {
            InitializeComponent();
        }

        public void UpdateView(ExperimentViewModel experModel,string experFileName)
        {
            var info = experModel.Experiment;
            tbExperimentName.Text = info.Properties.Name;
            // The message key is "ExperimentType.<name>", the name being the first one declared for the
            // value (the enum has aliases).
            tbExperimentType.Text = info.Properties.ExperimentType.GetEnumText();
            // Without results, only the name and type are shown. The user-name and
            // passive-reference rows are also skipped when their text is null or empty.
            if (info.HasResult())
            {
                if (!string.IsNullOrEmpty(info.Properties.UserName))
                    AddRow(I18nHelper.GetMessage("ConsolidatedReport.UserNameLabel"), info.Properties.UserName);
                AddRow(I18nHelper.GetMessage("ConsolidatedReport.FileNameLabel"), experFileName);                

                // A time that is not later than DateTime.MinValue counts as unset and prints as
                // "?". For example, a run with a start time but no end time shows "<start> - ?".
                string time = (info.RunInfo.StartTime > System.DateTime.MinValue ? info.RunInfo.StartTime.ToString("yyyy/MM/dd HH:mm:ss") : "?") + " - "
                    + (info.RunInfo.EndTime > System.DateTime.MinValue ? info.RunInfo.EndTime.ToString("yyyy/MM/dd HH:mm:ss") : "?");
                AddRow(I18nHelper.GetMessage("ConsolidatedReport.RunTimeLabel"), time);
                var usedChannels = info.GetPlateUsedChannels();                
                // Channel numbers are 1-based while the gain array is 0-based, so channel x reads
                // Gains[x - 1]. For example, channels 1 and 3 give "F1:<Gains[0]>,F3:<Gains[2]>".
                string gain = string.Join(",", usedChannels.Select(x => string.Format("F{0}:{1}", x, info.Calibration.Gain.Gains[x - 1])));
                AddRow(I18nHelper.GetMessage("ConsolidatedReport.GainLabel"), gain);


                if (!string.IsNullOrEmpty(info.Properties.PassiveReferenceDyeName))
                    AddRow(I18nHelper.GetMessage("ConsolidatedReport.PassiveReferenceDyeLabel"), info.Properties.PassiveReferenceDyeName);

                // The reference-sample row appears only for relative-quantification (Rq)
                // experiments.
                if (info.Properties.ExperimentType == ExperimentType.Rq)
                {
                    AddRow(I18nHelper.GetMessage("ConsolidatedReport.ReferenceSampleLabel"), info.GetReferenceSampleId());
                }                   
            }
        }

        private void AddRow(string title, string value)
        {
            mainGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto,                
            });
            var titleElement = new TextBlock
            {
                Text = title,
            };
            Grid.SetColumn(titleElement, 0);
            // Count - 1 is the index of the row just added, so the title and value cells land on
            // the same new row.
            Grid.SetRow(titleElement, mainGrid.RowDefinitions.Count - 1);
            mainGrid.Children.Add(titleElement);

            var valueElement = new TextBlock
            {
                Text = value,
                TextWrapping = TextWrapping.Wrap,
            };
            // The value goes in column 2 and wraps, so long text such as a file name grows the
            // auto-height row instead of being cut off.
            Grid.SetColumn(valueElement, 2);
            Grid.SetRow(valueElement, mainGrid.RowDefinitions.Count - 1);
            mainGrid.Children.Add(valueElement);
        }

    }
}
