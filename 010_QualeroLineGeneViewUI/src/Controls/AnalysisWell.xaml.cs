/*
 * Shows one analysis plate well. When WellDetail is set, the property callback does four things:
 * it pads the rows to one per used plate channel, writes each row's result text and dye colour,
 * and binds the rows plus one icon per distinct task type. It then subscribes to the view model,
 * so that changes to the displayed task types or dyes re-filter the row texts. Row text comes from
 * summary lists first, then from melt peaks when there is no analysis result, and otherwise from
 * Ct and concentration. A tooltip is rebuilt from the same rows each time the grid's tooltip is
 * about to open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Resources;
using Qualero.LineGene.View.Commons.Extension;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Views;

namespace Qualero.LineGene.View.UI.Controls
{
    public partial class AnalysisWell
    {
        /// <summary>
        /// Registered as "WellDetail" with a null default; each change of value, the first
        /// assignment included, runs ContentChangedCallback, which rebuilds the display from the
        /// new view model.
        /// </summary>
        public static readonly DependencyProperty WellDetailDependency = DependencyProperty.Register("WellDetail",
            typeof(AnalysisWellCellDspViewModel), typeof(AnalysisWell),
            new PropertyMetadata(null, ContentChangedCallback));

        /// <summary>
        /// Reads through WellDetail, so it throws NullReferenceException while WellDetail is unset;
        /// DisplayItems behaves the same way.
        /// </summary>
        public Experiment Experiment
        {
            get { return WellDetail.Experiment; }
        }

        public AnalysisWellCellDspViewModel WellDetail
        {
            get { return (AnalysisWellCellDspViewModel)GetValue(WellDetailDependency); }
            set
            {
                SetValue(WellDetailDependency, value);
            }
        }

        private static void ContentChangedCallback(DependencyObject property, DependencyPropertyChangedEventArgs args)
        {
            var content = (AnalysisWell)property;
            content.setDataContext();
        }

        /// <summary>
        /// PopulateEmptyResults clears and refills whatever list this returns rather than assigning
        /// a new one.
        /// </summary>
        private List<AnalysisWellCellRowDspViewModel> DisplayItems
        {
            get { return WellDetail.DisplayItems; }
        }

        /// <summary>
        /// The first row that carries data; the tooltip header takes its assay's detector name, and
        /// null here means the tooltip gets no content.
        /// </summary>
        private AnalysisWellCellRowDspViewModel FirstNotEmptyModel
        {
            get { return DisplayItems.FirstOrDefault(m => !m.IsEmpty); }
        }

        /// <summary>
        /// Wells with no tasks are left untouched: no items source, name or icons. Any exception in
        /// the steps below is caught and ignored, leaving whatever had been set before it.
        /// </summary>
        private void setDataContext()
        {
            try
            {
                if (WellDetail.Well.Tasks == null || WellDetail.Well.Tasks.Count <= 0)
                    return;

                PopulateEmptyResults();

                foreach (var item in DisplayItems)
                {
                    // Omitted wells and empty placeholder rows keep blank text and no dye colour.
                    if (!item.Well.Omit)
                    {
                        if (item.IsEmpty)
                        {
                            continue;
                        }
                        resetDisplayString(item, true);
                        item.TextColor = DyeColorHelper.GetDyeColor(Experiment, item.Assay.Dye);
                    }
                }

                // Bound after PopulateEmptyResults, so the list shows exactly one row per used
                // channel.
                icDetails.ItemsSource = DisplayItems;

                // Keyed by localized task-type name so that several assay tasks of one type yield
                // a single icon; only the assay tasks of the well's first task are scanned.
                var dic = new Dictionary<string, object>();
                //加载图标
                if (WellDetail.Well.Tasks.Count > 0 && !WellDetail.Well.Omit)
                {
                    foreach (var t in WellDetail.Well.Tasks[0].AssayTasks)
                    {
                        var name = t.TaskType.GetLocalizationString();
                        if (!dic.ContainsKey(name))
                        {
                            dic.Add(name, t.TaskType.GetImage());
                        }
                    }
                    icImgTaskType.ItemsSource = dic;
                }
                // Omitted wells keep whatever name text the control already showed.
                if(!WellDetail.Well.Omit) txbWellName.Text = WellDetail.Well.Name;
                //最后处理
                WellDetail.PropertyChanged += WellDetail_PropertyChanged;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 将孔中没有结果的项补充上
        /// </summary>
        private void PopulateEmptyResults()
        {
            // Rebuilds DisplayItems in channel order with one row per used channel. An existing
            // row whose assay ChannelIndex matches is kept; otherwise a new empty row for this
            // well takes its place. Rows for unused channels, or with an index at or past the
            // highest used channel, are dropped.
            try
            {
                // Used channels count from 1 while ChannelIndex counts from 0, so loop index i
                // stands for channel i + 1. With used channels {1, 3} the max is 3, i runs 0..2, i
                // = 1 is skipped, and two rows result. Max throws on an empty channel set; the
                // catch then leaves DisplayItems unchanged.
                var maxChannel = Experiment.GetPlateUsedChannels().Max();
                var temp = new List<AnalysisWellCellRowDspViewModel>();
                for (int i = 0; i < maxChannel; i++)
                {
                    // Only the first row with a given channel index survives; later duplicates are
                    // dropped when the list is rebuilt.
                    var tmp = DisplayItems.FirstOrDefault(d => d.Assay.ChannelIndex == i);
                    if(!Experiment.GetPlateUsedChannels().Contains((byte) (i + 1)))
                    {
                        continue;
                    }

                    if (tmp == null)
                    {
                        var m = new AnalysisWellCellRowDspViewModel(WellDetail);
                        temp.Add(m);
                    }
                    else
                    {
                        temp.Add(tmp);
                    }
                }

                // The old rows are cleared only after the whole new list is built, so an exception
                // in the loop above leaves them intact.
                DisplayItems.Clear();
                foreach (var t in temp)
                {
                    DisplayItems.Add(t);
                }

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Only changes to the task-type or dye filters re-render; the sender's filters are
        /// applied, not those read from WellDetail.
        /// </summary>
        void WellDetail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var model = sender as AnalysisWellCellDspViewModel;
            if (e.PropertyName == "DisplayedTaskType"
                    || e.PropertyName == "DisplayedDyes")
            {
                setDisplyStrings(model);
            }
        }

        /// <summary>
        /// A row is shown when three things hold: its well has a task type in DisplayedTaskType, it
        /// has an assay, and that assay's dye name is in DisplayedDyes. Otherwise its text is
        /// blanked. Rows whose well has no tasks keep their current text.
        /// </summary>
        private void setDisplyStrings(AnalysisWellCellDspViewModel model)
        {
            foreach (var item in DisplayItems)
            {
                if (item.Well.Tasks.Count > 0)
                {
                    // Task types are collected over all tasks of the row's well, not only the one
                    // matching this row's assay, so the type filter acts per well.
                    var taskList =
                        item.Well.Tasks.SelectMany(t => t.AssayTasks.Select(at => at.TaskType)).Distinct().ToList();
                    if (model.DisplayedTaskType.Any(m => taskList.Contains(m)) && item.Assay != null
                        && model.DisplayedDyes.Where(d => d == item.Assay.DyeName).Count() > 0)
                    {
                        resetDisplayString(item, true);
                    }
                    else
                    {
                        resetDisplayString(item, false);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the row's left and right text columns. With show false or an empty row, both are
        /// blanked.
        /// </summary>
        private void resetDisplayString(AnalysisWellCellRowDspViewModel item, Boolean show)
        {
            if (show && !item.IsEmpty)
            {
                // 加法熔解要在前面，因为存在二合一通道
                if (item.ResultSummrayLists!=null)
                {
                    // A non-null but empty summary list returns without touching the text, so
                    // neither the melt nor the Ct branch runs for that row.
                    if (item.ResultSummrayLists.Count>0)
                    {
                        item.DisplayStringLeft = "";
                        for(int i=0;i<item.ResultSummrayLists.Count;i++)
                        {
                            // Every summary line ends with CRLF, the last included; the right
                            // column is blanked because the summary fills only the left one.
                            item.DisplayStringLeft += item.ResultSummrayLists[i].ToString() + "\r\n";
                            item.DisplayStringRight = "";
                        }

                    }
                    return;
                }
                else
                if (item.AnalysisResult == null)
                {
                    if (item.MeltPeaks != null && item.MeltPeaks.Length != 0)
                    {
                        // Peaks go one per line with two decimals, temperature left and derivative
                        // right, so line n of both columns is the same peak; peaks (82.456, 0.1)
                        // and (88.0, 0.25) give "82.46\r\n88.00" and "0.10\r\n0.25".
                        item.DisplayStringLeft = String.Join("\r\n", item.MeltPeaks.Select(x => x.Temp.ToString("f2")));
                        item.DisplayStringRight = String.Join("\r\n", item.MeltPeaks.Select(x => x.Derivative.ToString("f2")));
                    }
                    else
                    {
                        item.DisplayStringLeft = "";
                        item.DisplayStringRight = "";
                    }
                }
                else
                {
                    // A Ct or concentration of zero or below leaves that column as it was instead
                    // of blanking it, so text from an earlier call can remain.
                    if (item.AnalysisResult.Concentration > 0)
                    {
                        item.DisplayStringRight = ConcentrationHelper.Format(item.AnalysisResult.Concentration);
                    }
                    if (item.AnalysisResult.Ct > 0)
                    {
                        item.DisplayStringLeft = item.AnalysisResult.Ct.ToString("f2");
                    }
                }
            }
            else
            {
                item.DisplayStringLeft = "";
                item.DisplayStringRight = "";
            }
        }

        public AnalysisWell()
        {
            InitializeComponent();

            // The tooltip is built only as it opens, so it reflects the rows at that moment rather
            // than at construction.
            mainGrid.ToolTipOpening += mainGrid_ToolTipOpening;
        }

        private void mainGrid_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            createTooltip();
        }

        /// <summary>
        /// Loads a fresh copy of the analysisWellTooltipDt template on each opening and binds it to
        /// a new model; when no row carries data the model is null and the grid's tooltip is
        /// removed.
        /// </summary>
        private void createTooltip()
        {
            var toolTipStr = getToolTipStr();
            var tmp = FindResource("analysisWellTooltipDt") as DataTemplate;
            var tipDockPanel = tmp.LoadContent() as DockPanel;

            AnalysisWellTooltipModel toolTipModel = getToolTipModel();
            tipDockPanel.DataContext = toolTipModel;
            if (toolTipModel != null)
            {
                mainGrid.ToolTip = tipDockPanel;
            }
            else
            {
                mainGrid.ToolTip = null; 
            }
        }

        /// <summary>
        /// A plain-text form of the tooltip: a header of well name and detector name, then one line
        /// per data row with assay name and Ct and concentration, or melt peaks when the row has no
        /// analysis result.
        /// </summary>
        private string getToolTipStr()
        {
            var sb = new StringBuilder();
            if (WellDetail.DisplayItems != null && WellDetail.DisplayItems.Count > 0)
            {
                if (FirstNotEmptyModel != null)
                {
                    //显示拷贝孔号
                    sb.AppendLine(WellDetail.Well.Name + "    " +  FirstNotEmptyModel.Assay.Detector.Name);

                    foreach (var item in WellDetail.DisplayItems)
                    {
                        if (item.IsEmpty)
                        {
                            continue;
                        }
                        sb.Append(item.Assay.GetAssayName());
                        if (item.AnalysisResult != null)
                        {
                            if (item.AnalysisResult.Ct > 0)
                            {
                                sb.Append(" CT:" + item.AnalysisResult.Ct.ToString("f2"));
                            }
                            // Concentration is listed only above 1, stricter than the cell text,
                            // which shows it above 0.
                            if (item.AnalysisResult.Concentration > 1)
                            {
                                sb.Append(I18nHelper.GetMessage("SetupView.SetupPlate.CalculatedConcentration") + ":" +
                                          ConcentrationHelper.Format(item.AnalysisResult.Concentration));
                            }
                        }
                        else if (item.MeltPeaks != null) //增加提示信息
                        {
                            AddMeltTooltip(item, sb);
                        }
                        sb.AppendLine();
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each data row becomes one detail entry with the same text rules as getToolTipStr, plus
        /// the icon of the first task whose assay matches the row's assay.
        /// </summary>
        private AnalysisWellTooltipModel getToolTipModel()
        {
            AnalysisWellTooltipModel model = null;
            if (WellDetail.DisplayItems != null && WellDetail.DisplayItems.Count > 0)
            {
                if (FirstNotEmptyModel != null)
                {
                    model = new AnalysisWellTooltipModel();
                    //初始化
                    var detailList = new List<AnalysisWellTooltipDetailModel>();
                    model.DetailList = detailList;
                    model.Text = WellDetail.Well.Name + "    " + FirstNotEmptyModel.Assay.Detector.Name;
                    foreach (var item in WellDetail.DisplayItems)
                    {
                        if (item.IsEmpty)
                        {
                            continue;
                        }
                        var detailModel = new AnalysisWellTooltipDetailModel();
                        var detailTextSb = new StringBuilder();
                        detailTextSb.Append(item.Assay.GetAssayName());
                        if (item.AnalysisResult != null)
                        {
                            if (item.AnalysisResult.Ct > 0)
                            {
                                detailTextSb.Append(" CT:" + item.AnalysisResult.Ct.ToString("f2"));
                            }
                            if (item.AnalysisResult.Concentration > 1)
                            {
                                detailTextSb.Append(" " + 
                                    I18nHelper.GetMessage("SetupView.SetupPlate.CalculatedConcentration") + ":" +
                                    ConcentrationHelper.Format(item.AnalysisResult.Concentration));  
                            }
                        }
                        else if (item.MeltPeaks != null)
                        {
                            AddMeltTooltip(item, detailTextSb);
                        }
                        detailModel.DetailText = detailTextSb.ToString();
                        //显示图片
                        var tasks = item.Well.Tasks.SelectMany(t => t.AssayTasks);
                        // Searches all tasks of the row's well; if none has a matching assay, the
                        // entry has no image.
                        var task = tasks.FirstOrDefault(at => at.Assay.AreEqual(item.Assay));
                        if (task != null)
                        {
                            detailModel.Image = task.TaskType.GetImage();
                        }

                        detailList.Add(detailModel);
                    }

                }
            }

            return model;
        }

        /// <summary>
        /// Expects the builder to already hold the assay name. Each peak after the first starts a
        /// new line that repeats the name, so two peaks give "Name &lt;label 1&gt;:82.46,0.10" then
        /// "Name &lt;label 2&gt;:88.00,0.25", the label being a localized message given the 1-based
        /// peak number.
        /// </summary>
        private static void AddMeltTooltip(AnalysisWellCellRowDspViewModel item, StringBuilder sb)
        {
            for (var i = 0; i < item.MeltPeaks.Length; i++)
            {
                if (i > 0)
                {
                    sb.AppendLine();
                    sb.Append(item.Assay.GetAssayName());
                }
                sb.Append(" ");
                sb.Append(I18nHelper.GetMessage("Analysis.ToolTip.PeakTempA", i + 1));
                sb.AppendFormat(":{0:f2}", item.MeltPeaks[i].Temp);
                sb.AppendFormat(",{0:f2}", item.MeltPeaks[i].Derivative);
            }
        }

        /// <summary>
        /// Data context of the tooltip template: a header line and one detail per data row.
        /// </summary>
        private class AnalysisWellTooltipModel
        {
            public List<AnalysisWellTooltipDetailModel> DetailList { get; set; }

            public string Text { get; set; }
        }

        /// <summary>
        /// One tooltip line: its text and an optional task-type icon.
        /// </summary>
        private class AnalysisWellTooltipDetailModel
        {
            public System.Windows.Media.Imaging.BitmapImage Image { get; set; }
            public string DetailText { get; set; }
        }
    }

}
