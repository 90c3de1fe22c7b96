/*
 * Shows a window that turns the current experiment's melt results into a table, with one row per
 * well assay or per positive temperature range, and can export that table to Excel. Reload walks
 * the wells either in the plate's own order or in the slot order computed from each well's
 * location, as chosen by rdbHor. For each assay task it fills the well, sample, target, name and
 * conclusion cells. Each conclusion depends on GetMeltPeakTemp, which returns the formatted
 * temperature of a valid melt peak inside a "low,high" range, or an empty string when there is
 * none. tbSummary keeps its columns for the window's life, and Reload clears and refills only its
 * rows.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Logic;
using Qualero.LineGene.View.Logic.Commands;
using Qualero.LineGene.View.Logic.Helpers;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.DataHelper;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Reader;
using Microsoft.Win32;
using Microsoft.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Qualero.LineGene.View.UI.Views.Other
{
    public partial class MeltSummary : Window
    {
        /// <summary>
        /// Reload addresses the columns by position: 1 Well, 2 SampleId, 3 Target, 4 Name, 5
        /// Conclusion. Column 0 has an empty name and is never written.
        /// </summary>
        private DataTable tbSummary;
        private IPcrMainPage _MainPage;


        /// <summary>
        /// Read only by RequireNavigateIn, which goes through MainPage.BaseDocument, so it must be
        /// assigned before that call.
        /// </summary>
        public IPcrMainPage MainPage
        {
            get { return _MainPage; }
            set { _MainPage = value; }
        }

        public object Data_Context
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public void PageNavigated()
        {
        }

        public bool RequireNavigateOut()
        {
            return true;
        }

        public bool RequireNavigateIn()
        {
            // Navigation into the summary is refused while the experiment in MainPage's document
            // has no result.
            if (!MainPage.BaseDocument.Experiment.HasResult())
            {
                return false;
            }
            return true;
        }

        public Experiment Experiment
        {
            // Read from AppCommon.PcrDocuments.Current on every access, so the table follows the
            // current document rather than MainPage's.
            get { return AppCommon.PcrDocuments.Current.Experiment; }
        }

        public MeltSummary()
        {
            InitializeComponent();


            if (tbSummary == null)
                tbSummary = new DataTable();
            // The columns must exist before Reload runs, because Reload writes cells by index 1 to
            // 5.
            tbSummary.Columns.Add(string.Empty);
            tbSummary.Columns.Add("Well");
            tbSummary.Columns.Add("SampleId");
            tbSummary.Columns.Add("Target");
            tbSummary.Columns.Add("Name");
            tbSummary.Columns.Add("Conclusion");
            // Starts in the plate's own well order; Reload reads this button to choose the order.
            rdbHor.IsChecked = true;
            Reload();
        }

        private MeltAssayResult getMeltAssayResult(String targetName, int channelIdx)
        {
            // Matches both channel index and detector name and returns the first match, or null
            // when there is none; GetMeltPeakTemp treats null as no peak.
            return Experiment.Analysis.Result.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == channelIdx && r.DetectorName == targetName);
        }

        public void Reload()
        {
            // Clear removes only the rows, so the columns added in the constructor stay.
            tbSummary.Clear();

            Well[] orderedWells = null;
            if (rdbHor.IsChecked.GetValueOrDefault())
                orderedWells = Experiment.Plate.Wells.ToArray();
            else
            {
                // Each well goes to slot X * RowCount + Y of its plate location, so X = 2 and Y =
                // 3 with RowCount 8 lands in slot 19. Slots that no well fills stay null and are
                // skipped below.
                orderedWells = new Well[Experiment.GetWellCount()];
                foreach (Well well in Experiment.Plate.Wells)
                {
                    System.Drawing.Point location = Experiment.Plate.PlateType.GetWellLocation(well.WellIndex);
                    orderedWells[location.X * Experiment.Plate.PlateType.RowCount + location.Y] = well;
                }
            }
            foreach (Well well in orderedWells)
            {
                if (well == null)
                {
                    continue;
                }
                // The assay tasks of all the well's tasks are flattened into one array; a well
                // with none adds no rows.
                AssayTask[] assayTasks = well.Tasks.SelectMany(x => x.AssayTasks).ToArray();
                if (assayTasks.Length == 0)
                {
                    continue;
                }
                AssayTask[] assayTaskArray = assayTasks;
                for (int k = 0; k < assayTaskArray.Length; k++)
                {
                    AssayTask task = assayTaskArray[k];
                    // Sample is null when the well has no SampleId or no sample matches it, and
                    // the SampleId and Name cells then get empty strings.
                    Sample sample = (string.IsNullOrEmpty(well.SampleId) ? null : Experiment.Samples.FirstOrDefault(x => x.SampleId == well.SampleId));
                    if (string.IsNullOrEmpty(task.Assay.PositiveTemp))
                    {
                        MeltAssayResult meltAssayResult = this.getMeltAssayResult(task.Assay.Detector.Name, task.Assay.ChannelIndex);
                        string qualityTemp = task.Assay.QualityTemp;
                        DataRow dataRow = this.tbSummary.NewRow();
                        dataRow[2] = (sample == null ? string.Empty : sample.SampleId);
                        dataRow[1] = this.Experiment.Plate.GetWellName(well.WellIndex);
                        dataRow[3] = task.Assay.GetTargetName();
                        dataRow[4] = (sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Name));
                        // Without a QualityTemp the row is Negative at once. With one, a peak
                        // inside the quality range gives Negative and no such peak gives
                        // UnableJudge, so this branch never yields Positive.
                        if (string.IsNullOrEmpty(qualityTemp))
                        {
                            dataRow[5] = I18nHelper.GetMessage("Report.Melt.Negative");
                        }
                        else
                        {
                            string qualityPeakTemp = this.GetMeltPeakTemp(meltAssayResult, task, qualityTemp, well);
                            if (string.IsNullOrEmpty(qualityPeakTemp))
                            {
                                dataRow[5] = I18nHelper.GetMessage("Report.Melt.UnableJudge");
                            }
                            else
                            {
                                dataRow[5] = I18nHelper.GetMessage("Report.Melt.Negative");
                            }
                        }
                        this.tbSummary.Rows.Add(dataRow);
                    }
                    else
                    {
                        MeltAssayResult meltAssayResult = this.getMeltAssayResult(task.Assay.Detector.Name, task.Assay.ChannelIndex);
                        // PositiveTemp holds ';'-separated ranges, and each range produces its own
                        // row, so "A-70,75;B-80,85" gives two rows.
                        string[] positiveRanges = task.Assay.PositiveTemp.Split(new char[] { ';' });
                        string qualityTemp = task.Assay.QualityTemp;
                        if (positiveRanges.Length > 0)
                        {
                            int num = 0;
                            for (int i = 0; i < positiveRanges.Length; i++)
                            {
                                DataRow row = this.tbSummary.NewRow();
                                // num starts at 0 for each task, so only the first row of each
                                // task carries the well name and sample id, and later range rows
                                // leave those cells blank.
                                if (num == 0)
                                {
                                    row[2] = (sample == null ? string.Empty : sample.SampleId);
                                    row[1] = this.Experiment.Plate.GetWellName(well.WellIndex);
                                    num++;
                                }
                                else
                                {
                                    row[2] = string.Empty;
                                    row[1] = string.Empty;
                                }
                                // The label is the text before the first '-', so "A-70,75" gives
                                // "A" and the target becomes the detector name, "-" and "A". A
                                // range that starts with '-' gives an empty label, and the target
                                // is then the detector and dye names joined with no separator.
                                string targetLabel = positiveRanges[i].Split(new char[] { '-' }).First();
                                if (string.IsNullOrEmpty(targetLabel))
                                {
                                    row[3] = string.Concat(task.Assay.Detector.Name, task.Assay.Dye.Name);
                                }
                                else
                                {
                                    row[3] = string.Concat(task.Assay.Detector.Name, "-", targetLabel);
                                }
                                row[4] = (sample == null ? string.Empty : sample.Properties.Get(KnownColumns.Name));
                                string meltPeakTemp = this.GetMeltPeakTemp(meltAssayResult, task, positiveRanges[i], well);
                                // A peak in the positive range makes the row Positive either way.
                                // With no such peak, a missing QualityTemp gives Negative;
                                // otherwise a peak in the quality range gives Negative and none
                                // gives UnableJudge.
                                if (string.IsNullOrEmpty(qualityTemp))
                                {
                                    if (string.IsNullOrEmpty(meltPeakTemp))
                                    {
                                        row[5] = I18nHelper.GetMessage("Report.Melt.Negative");
                                    }
                                    else
                                    {
                                        row[5] = I18nHelper.GetMessage("Report.Melt.Positive");
                                    }
                                }
                                else
                                {
                                    string qualityPeakTemp = this.GetMeltPeakTemp(meltAssayResult, task, qualityTemp, well);
                                    if (string.IsNullOrEmpty(meltPeakTemp))
                                    {
                                        if (string.IsNullOrEmpty(qualityPeakTemp))
                                        {
                                            row[5] = I18nHelper.GetMessage("Report.Melt.UnableJudge");
                                        }
                                        else
                                        {
                                            row[5] = I18nHelper.GetMessage("Report.Melt.Negative");
                                        }
                                    }
                                    else
                                    {
                                        row[5] = I18nHelper.GetMessage("Report.Melt.Positive");
                                    }
                                }
                                this.tbSummary.Rows.Add(row);
                            }
                        }
                    }
                }
            }
            dgSummaryReport.ItemsSource = tbSummary.DefaultView;
        }

        private string GetMeltPeakTemp(MeltAssayResult mRes, AssayTask task, string strTemp, Well well)
        {
            // The bounds come from the text after the last '-', split on ','. "A-70,75" gives low
            // 70 and high 75, and a range with no ',' makes low equal high. Parsing uses the
            // invariant culture, so '.' is the decimal sign. It runs before the null checks, so a
            // range that is not a number throws even when there is no result.
            double low = Convert.ToDouble(strTemp.Split(new char[] { '-' }).Last().Split(new char[] { ',' }).First(), CultureInfo.InvariantCulture);
            double high = Convert.ToDouble(strTemp.Split(new char[] { '-' }).Last().Split(new char[] { ',' }).Last(), CultureInfo.InvariantCulture);
            if (mRes == null)
            {
                return string.Empty;
            }
            bool flag = false;
            // Picks the result for this well on the assay's channel; without one there is no peak
            // to report.
            MeltWcResult meltWcResult = mRes.WcResults.FirstOrDefault(w => w.ChannelIndex == task.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
            if (meltWcResult == null)
            {
                return string.Empty;
            }
            // Only the first ValidPeakCount peaks are checked, and the first one inside the
            // inclusive range wins. Its temperature gets one optional decimal, so 72.46 becomes
            // "72.5" and 72.0 becomes "72".
            foreach (MeltPeakInfo meltPeakInfo in meltWcResult.Peaks.Take((int)meltWcResult.ValidPeakCount))
            {
                if (meltPeakInfo.Temp <= high && meltPeakInfo.Temp >= low)
                {
                    flag = true;
                    return meltPeakInfo.Temp.ToString("0.#");
                }
            }
            // An empty string is the no-peak signal that Reload tests with IsNullOrEmpty.
            if (!flag)
            {
                return string.Empty;
            }
            return string.Empty;
        }

        private void Arrange_Change(object sender, RoutedEventArgs e)
        {
            // Rebuilds the whole table whenever the arrangement changes.
            Reload();
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // The file goes to the user's Personal (Documents) folder, and its name is the
            // experiment name, "-" and the localized melt report label.
            String myDocPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string name = Experiment.Properties.Name + "-" + I18nHelper.GetEnumText(ExperExportItems.meltrpt);
            new NPOIHelper().RenderToExcel(tbSummary, name, myDocPath);
            // After writing, opens that folder in the shell and then closes the window.
            Process.Start(myDocPath);
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
