using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The amplification curves of the report: every analysed well and target in its well colour,
    /// with the threshold of each target, on a linear or a log scale.
    /// </summary>
    public partial class ReportAmplificationCurveControl : UserControl
    {
        public ReportAmplificationCurveControl()
        {
            this.InitializeComponent();
            Helper.RemoveSysControlsFromGraph(this.plotter);
            this.plotter.Legend.ManageEventsOnPlotterChildrenChanged = false;
            this.plotter.LegendVisible = false;
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public void UpdateView(AmpCurveSettingViewModel setting)
        {
            bool log = setting != null && setting.GraphType == AmpGraphType.Log;
            Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            Experiment exp = this.ExperimentViewModel.Experiment;
            int cycles = 0;
            foreach (Assay assay in exp.GetPlateUsedAssays())
            {
                foreach (Well well in exp.Plate.Wells.Where(w => !w.Omit && w.Tasks.Any(t => t.AssayTasks.Any(a => a.Assay == assay))))
                {
                    double[] data = exp.Analysis.CtData.GetIntensities(assay.ChannelIndex, well.WellIndex);
                    if (data == null)
                        continue;
                    cycles = Math.Max(cycles, data.Length);
                    Point[] points = data.Select((y, i) => new Point(i + 1, Display(y, log))).ToArray();
                    Color color = Helper.GetWellsFromWellViewModel(this.ExperimentViewModel, well.WellIndex).WellColor;
                    this.plotter.AddLineGraph(new RawDataSource(points), color, 1);
                }
                CtAssayAnalysisSetting ct = exp.Analysis.Setting.CtSetting.AssaySettings.FirstOrDefault(x => x.Assay == assay
                    || (x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex && (x.AssayName == null || x.AssayName == assay.Name)));
                if (ct != null && ct.Threshold > 0 && cycles > 0)
                {
                    Color color = assay.RenderSetting != null ? assay.RenderSetting.BackColor.DrawingColor2MediaColor() : Colors.Red;
                    this.plotter.AddLineGraph(new RawDataSource(new Point(1, Display(ct.Threshold, log)), new Point(cycles, Display(ct.Threshold, log))), color, 1);
                }
            }
            this.plotter.FitToView();
        }

        private static double Display(double value, bool log)
        {
            return log ? Math.Log10(Math.Max(value, 1)) : value;
        }
    }
}
