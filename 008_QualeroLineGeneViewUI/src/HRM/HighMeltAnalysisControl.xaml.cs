/*
 * Links the high-resolution melt curves drawn on the plotters to their wells and assays, and
 * handles hovering, visibility, colouring and the draggable peak-threshold lines. Each curve is
 * wrapped in an FlrGraphModel whose Tag (0 to 3) says which of four curve lists holds it; hover
 * handling and filtering walk those lists, plus a fifth list of melt-point markers. One
 * PeakTempVerLine per assay result sits on plotterDer, and only the line for the currently
 * selected assay (SelecteAssay) can be shown. Dropping that line writes a new PeakThreshold into
 * the melt result, reruns the melt analysis and raises OnMeltThresholdChanged.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.Models.Models;
using Microsoft.Research.DynamicDataDisplay;
using Qualero.LineGene.View.Models.Enums;

#endregion

namespace Qualero.LineGene.View.UI.HRM
{
    /// <summary>AnalysisHighMeltControl.xaml 的交互逻辑</summary>
    public partial class AnalysisHighMeltControl : UserControl
    {
        /// <summary>
        /// Returns null, leaving the chart unchanged and without hover handlers, when the well has
        /// no target for this channel. The result's channel index is raised by one before the
        /// lookup. The type code goes on both the chart's Tag and the model's Tag, so
        /// chart_MouseEnter can tell which of the four curve lists to search.
        /// </summary>
        private FlrGraphModel createFlrGraphModel_HRM(LineGraph chart, HRMWcResult hr, int type)
        {
            WellViewModel wellViewModel = getWellsFromWellViewModel(this.WellList, hr.WellIndex);

            //创建生成的Flr结果到Grapy对象关系
            TargetSelectViewModel targetVm = wellViewModel.GetTargetWithChannel(hr.ChannelIndex + 1);
            if (targetVm == null) return null;

            chart.MouseEnter += chart_MouseEnter;
            chart.MouseLeave += chart_MouseLeave;
            chart.Tag = type;

            FlrGraphModel flrGraphModel = new FlrGraphModel
                                              {
                                                  LineGraph = chart ,
                                                  WellInfo = wellViewModel,
                                                  WdMeltResult = null,
                                                  Assay = targetVm.DetectorViewModel.Assay,
                                                  Tag = type
                                              };
            return flrGraphModel;
        }

        void chart_MouseLeave(object sender, MouseEventArgs e)
        {
        }
        private void chart_MouseEnter(object sender, MouseEventArgs e)
        {
            LineGraph lg = sender as LineGraph;
            // Thickens the hovered curve. Each of the four curve kinds keeps its own last-hovered
            // line, and that line is set back to thickness 1 only when another curve of the same
            // kind is entered.
            lg.StrokeThickness = 3;

            if(lg.Tag != null)
            {
                FlrGraphModel flr = null;
                // The tag codes are 0 = melt fluorescence, 1 = dF/dT, 2 = aligned, 3 = difference.
                // Any other tag leaves flr null when the tooltip is built.
                if(int.Parse(lg.Tag.ToString()) == 0)
                {
                    flr = meltGraphFlrViewModelList.FirstOrDefault(f => (f.LineGraph) == lg);
                    if(lastEnterFlrLg != null && lastEnterFlrLg != lg)
                    {
                        lastEnterFlrLg.StrokeThickness = 1d;
                    }
                    lastEnterFlrLg = lg;
                }
                else if(int.Parse(lg.Tag.ToString()) == 1)
                {
                    flr = meltGraphDfDtViewModelList.FirstOrDefault(f => (f.LineGraph) == lg);
                    if (lastEnterDfdtLg != null && lastEnterDfdtLg != lg)
                    {
                        lastEnterDfdtLg.StrokeThickness = 1d;
                    }
                    lastEnterDfdtLg = lg;
                }
                else if(int.Parse(lg.Tag.ToString()) == 2)
                {
                    flr = alignedGraphFlrViewModelList.FirstOrDefault(f => (f.LineGraph) == lg);
                    if (lastEnterAliLg != null && lastEnterAliLg != lg)
                    {
                        lastEnterAliLg.StrokeThickness = 1d;
                    }
                    lastEnterAliLg = lg;
                }
                else if(int.Parse(lg.Tag.ToString()) == 3)
                {
                    flr = diffGraphFlrViewModelList.FirstOrDefault(f => (f.LineGraph) == lg);
                    if (lastEnterDifLg != null && lastEnterDifLg != lg)
                    {
                        lastEnterDifLg.StrokeThickness = 1d;
                    }
                    lastEnterDifLg = lg;
                }

                // A new tooltip is built on every entry, so it reflects the curve's current model
                // data.
                ToolTip tt = new ToolTip();
                tt.Content = GetToopTipContent(flr);

                lg.ToolTip = tt;
            }

        }

        /// <summary>
        /// The colour comes only from the well found by index; every channel of a well gets the
        /// same colour.
        /// </summary>
        private Color getLineColor(Int16 wellIndex, byte channelIndex)
        {
            WellViewModel wellViewModel = getWellsFromWellViewModel(this.WellList, wellIndex);
            return wellViewModel.WellColor;
        }

        private Color getGenotypeLineColor(SnpGenotype type)
        {
            // Any genotype not listed here, including NTC, gets the NTC colour.
            switch (type)
            {
                case SnpGenotype.Undetermined:
                    return UIColorTables.Genotype.Undetermined;
                case SnpGenotype.Homozygote1:
                    return UIColorTables.Genotype.Homozygote1;
                case SnpGenotype.Homozygote2:
                    return UIColorTables.Genotype.Homozygote2;
                case SnpGenotype.Heterozygote:
                    return UIColorTables.Genotype.Heterozygote;
                default:
                    return UIColorTables.Genotype.NTC;
            }
        }

        /// <summary>
        /// Wells are laid out 12 per row. For example, index 27 gives row 27 / 12 = 2 and column 27
        /// % 12 = 3. An index past the last row makes the collection indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private WellViewModel getWellsFromWellViewModel(ObservableCollection<RowWellViewModel> wells, int idx)
        {
            const int wellWidth = 12;
            int rowPos = idx / wellWidth;
            int colPos = idx % wellWidth;
            RowWellViewModel rowWell = wells[rowPos];
            WellViewModel wellViewModel = rowWell.RowWells[colPos];
            return wellViewModel;
        }

        /// <summary>显示被隐藏的数据</summary>
        public void ShowHiddenGraphs()
        {
            // The filter combines the target selected in ctrlTarget with SelectedWell. Each curve
            // is shown or collapsed according to it.
            var filter = FlrGraphFilterHelper.getGraphFilter(this.ctrlTarget.SelectedItem, SelectedWell);
            foreach (FlrGraphModel flrgm in meltGraphFlrViewModelList)
            {
                bool visibility = filter(flrgm);
                flrgm.LineGraph.Visibility = visibility ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (FlrGraphModel flrgm in meltGraphDfDtViewModelList)
            {
                bool visibility = filter(flrgm);
                flrgm.LineGraph.Visibility = visibility ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (FlrGraphModel flrgm in alignedGraphFlrViewModelList)
            {
                bool visibility = filter(flrgm);
                flrgm.LineGraph.Visibility = visibility ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (FlrGraphModel flrgm in diffGraphFlrViewModelList)
            {
                bool visibility = filter(flrgm);
                flrgm.LineGraph.Visibility = visibility ? Visibility.Visible : Visibility.Collapsed;
            }
            // Melt-point markers need both the filter and the "show peaks" option of the
            // derivative plotter's context menu.
            bool bShow = plotterDer.CoustomContextMenu.IsShowPeaks;
            foreach (FlrGraphModel flrgm in meltPointGraphFlrViewModelList)
            {
                bool visibility = filter(flrgm);
                flrgm.LineAndMarker.MarkerGraph.Visibility = visibility && bShow ? Visibility.Visible : Visibility.Collapsed;
            }

            CoverFitToView();
        }

        public void CoverFitToView()
        {
            // The covers and the sixteen PreMelt overlays are taken off before FitToView. The four
            // covers are created again only after the fit, so they are rebuilt against the fitted
            // view.
            plotterFlr.Children.Remove(preMeltFlrCover);
            plotterFlr.Children.Remove(postMeltFlrCover);
            plotterDer.Children.Remove(preMeltDerCover);
            plotterDer.Children.Remove(postMeltDerCover);

            plotterFlr.Children.Remove(PreMeltFlrOne);
            plotterFlr.Children.Remove(PreMeltFlrTwo);
            plotterFlr.Children.Remove(PreMeltFlrThree);
            plotterFlr.Children.Remove(PreMeltFlrFour);
            plotterFlr.Children.Remove(PreMeltFlrFive);
            plotterFlr.Children.Remove(PreMeltFlrSix);
            plotterFlr.Children.Remove(PreMeltFlrSeven);
            plotterFlr.Children.Remove(PreMeltFlrEight);
            plotterFlr.Children.Remove(PreMeltDerOne);
            plotterFlr.Children.Remove(PreMeltDerTwo);
            plotterFlr.Children.Remove(PreMeltDerThree);
            plotterFlr.Children.Remove(PreMeltDerFour);
            plotterFlr.Children.Remove(PreMeltDerFive);
            plotterFlr.Children.Remove(PreMeltDerSix);
            plotterFlr.Children.Remove(PreMeltDerSeven);
            plotterFlr.Children.Remove(PreMeltDerEight);

            FitToView();

            CreatePreMeltFlrCover();
            CreatePostMeltFlrCover();
            CreatePreMeltDerCover();
            CreatePostMeltDerCover();
        }

        private void setGraphColor(GraphColorDisplayType type)
        {
            // Pushes one colour mode to every model in all five lists, curves and melt-point
            // markers alike.
            foreach (FlrGraphModel flrgm in meltGraphFlrViewModelList)
            {
                flrgm.GraphColorDisplayType = type;
            }
            foreach (FlrGraphModel flrgm in meltGraphDfDtViewModelList)
            {
                flrgm.GraphColorDisplayType = type;
            }
            foreach (FlrGraphModel flrgm in alignedGraphFlrViewModelList)
            {
                flrgm.GraphColorDisplayType = type;
            }
            foreach (FlrGraphModel flrgm in diffGraphFlrViewModelList)
            {
                flrgm.GraphColorDisplayType = type;
            }
            foreach (FlrGraphModel flrgm in meltPointGraphFlrViewModelList)
            {
                flrgm.GraphColorDisplayType = type;
            }
        }

        private PeakTempVerLine CurrentPeakTempVerLine
        {
            get
            {
                // Returns the threshold line whose owning assay result matches the selected assay
                // by both detector name and channel index. It returns null when nothing is
                // selected or nothing matches.
                if (SelecteAssay == null)
                {
                    return null;
                }
                var meltAssayResult =
                    PeakTempVerLineList.FirstOrDefault(p => p.OwerMeltAssayResult.DetectorName == SelecteAssay.Detector.Name && p.OwerMeltAssayResult.ChannelIndex == SelecteAssay.ChannelIndex);
                return meltAssayResult;
            }
        }
        private MeltAssayResult SelectedAssayResults
        {
            get
            {
                // Same match on detector name and channel index, but against the live MeltResult,
                // so writes to the returned object change the analysis result itself.
                if (SelecteAssay == null)
                {
                    return null;
                }
                var meltAssayResult = MeltResult.AssayResults.FirstOrDefault(
                        r => r.DetectorName == SelecteAssay.Detector.Name && r.ChannelIndex == SelecteAssay.ChannelIndex);
                return meltAssayResult;
            }
        }
        private void clearPeakTempVerLines()
        {
            // Each line is removed from the plotter before the list is cleared; clearing the list
            // alone would leave the lines drawn.
            foreach (var verline in PeakTempVerLineList)
            {
                verline.RemoveFromPlotter();
            }
            PeakTempVerLineList.Clear();
        }
        private void createHorLines()
        {
            // Rebuilds the lines from scratch, one per assay result. Each line takes the colour of
            // the detector matched by name and channel, and its drag events are wired to clamp the
            // line and then commit the threshold.
            clearPeakTempVerLines();
            var result = MeltResult;
            foreach(var meltAssayResult in result.AssayResults)
            {
                var detector =
                    ExperimentViewModel.BaseInfoViewModel.Detectors.FirstOrDefault(
                        d => d.Detector.Name == meltAssayResult.DetectorName && d.Assay.ChannelIndex == meltAssayResult.ChannelIndex);
                var style = (Style)this.FindResource("ThumbStyleHor");
                var verline = new PeakTempVerLine(plotterDer, meltAssayResult, style, detector.Color);
                verline.DragDelta += thumb_DragDelta;
                verline.DragCompleted += line_DragCompleted;
                PeakTempVerLineList.Add(verline);
            }
            // Newly created lines start out shown or hidden according to the current assay
            // selection.
            showHiddenThumbs();
        }

        private void thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (SelecteAssay == null)
            {
                return;
            }
            // The pointer value is clamped to 0 at the bottom and to the largest derivative value
            // of the selected assay at the top. For example, with a maximum of 2.4, a drag to 3.1
            // sets the line to 2.4 and a drag to -0.5 sets it to 0.
            double y = getCurrentY(1);
            const int min = 0;
            double max = getCurrentMaxTemp();
            if (min == -1 || max == -1)
            {
                return;
            }
            if (y < min)
            {//设置水平线高度不能低于最低阈值
                y = min;
            }
            if (y > max)
            {//设置水平线高度不能大于最大温度
                y = max;
            }
            var curVerline = CurrentPeakTempVerLine;
            if (curVerline == null)
            {
                return;
            }
            curVerline.setPosition(y);
        }
        private void line_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The wait indicator is disposed by the using block on every path, including the early
            // returns.
            using (ProcessWaiting.Start(Application.Current.MainWindow, true))  //启动等待进程
            {
                var curVerline = CurrentPeakTempVerLine;
                if (curVerline == null)
                {
                    return;
                }
                // The line's current Y becomes the new peak threshold of the selected assay. The
                // analysis service then reruns the melt calculation for the whole experiment
                // before listeners are told.
                var currentY = curVerline.CurrentPosition.Y;
                var result = experimentViewModel.Experiment.Analysis.Result.MeltResult;
                var meltAssayResult = SelectedAssayResults;
                if (meltAssayResult == null)
                {
                    return;
                }
                meltAssayResult.PeakThreshold  = currentY;
                ServiceHelper.GetAnalysisService().ExcuteForMeltThresholdChanged(ExperimentViewModel.Experiment);
                if (OnMeltThresholdChanged != null)
                {
                    OnMeltThresholdChanged(this, EventArgs.Empty);
                }
            }
       }
        private double getCurrentMinTemp()
        {
            if (SelecteAssay != null)
            {
                // Despite its name, this yields the smallest derivative value over every well
                // result of the selected assay, or -1 when none is selected. Min throws
                // InvalidOperationException if the selected assay has no derivative values.
                var list =
                    MeltResult.AssayResults.Where(
                        ar => ar.DetectorName == SelecteAssay.Detector.Name && ar.ChannelIndex == SelecteAssay.ChannelIndex).ToList();

                return
                    list.SelectMany(r => r.WcResults).SelectMany(r => r.Derivatives).Min();
            }
            return -1;
        }
        private double getCurrentMaxTemp()
        {
            if (SelecteAssay != null)
            {
                // Returns the largest derivative value for the selected assay; it gives the drag
                // its upper limit. It returns -1 when nothing is selected. Max throws
                // InvalidOperationException on an empty sequence.
                var list =
                    MeltResult.AssayResults.Where(
                        ar => ar.DetectorName == SelecteAssay.Detector.Name && ar.ChannelIndex == SelecteAssay.ChannelIndex).ToList();

                return
                    list.SelectMany(r => r.WcResults).SelectMany(r => r.Derivatives).Max();
            }
            return -1;
        }
        private void hiddenThumbs()
        {
            foreach (var verline in PeakTempVerLineList)
            {
                verline.SetVisibility(false);
            }
        }
        private void showHiddenThumbs()
        {
            if (SelecteAssay == null)
            {
                hiddenThumbs();
                return;
            }
            foreach (var verline in PeakTempVerLineList)
            {
                // A line is visible only when it belongs to the selected assay and
                // CalculateConfig.IsZhishan is set. Every other line is hidden.
                if (SelecteAssay.ChannelIndex == verline.OwerMeltAssayResult.ChannelIndex
                    && SelecteAssay.Detector.Name == verline.OwerMeltAssayResult.DetectorName)
                {
                    if (CalculateConfig.IsZhishan)
                        verline.SetVisibility(true);
                    else
                        verline.SetVisibility(false);
                }
                else
                {
                    verline.SetVisibility(false);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Dictionary<string, Well> dictWell = new Dictionary<string, Well>();

            // Only wells that carry a SampleId are offered. The combo box shows the well name and
            // yields the Well as its value. Two such wells with the same name would make
            // Dictionary.Add throw ArgumentException.
            IEnumerable<Well> lstWell = from well in this.experimentViewModel.Experiment.Plate.Wells where well.SampleId != null select well;
            foreach (Well well in lstWell)
            {
                dictWell.Add(well.Name, well);
            }

            this.cmbDif.DisplayMemberPath = "Key";
            this.cmbDif.SelectedValuePath = "Value";
            this.cmbDif.ItemsSource = dictWell;
        }

        private double getMinTemp()
        {
            var results = MeltResult.AssayResults;
            // Takes StartTemp from the first well result of the first assay result that has any.
            // ElementAt(0) throws ArgumentOutOfRangeException when no assay result has well
            // results.
            return results.SelectMany(r => r.WcResults).ElementAt(0).StartTemp;
        }


        private double getMaxTemp()
        {
            var results = MeltResult.AssayResults;
            // Reads EndTemp from that same first well result, so both bounds come from one curve.
            return results.SelectMany(r => r.WcResults).ElementAt(0).EndTemp;
        }
    }
}
