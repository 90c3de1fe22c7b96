/*
 * Shows a plate-shaped grid in which each cell lists one positive/negative verdict line per assay
 * of that well. Setting ExperimentViewModel runs DisplayResult. That builds one template column
 * per plate column, then rebuilds sourceList as one row model per plate row holding its well cell
 * models, and rebinds the grid to it. Each verdict comes from either Ct/concentration thresholds
 * or melt peak temperatures, chosen by IsShowMeltSummary, which can only be set before the control
 * loads. DisplayedTaskType and DisplayedDyes push display filters into the cell models currently
 * in sourceList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;
using Commons.Lang;
using Qualero.View;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using DataGridTemplateColumn = Microsoft.Windows.Controls.DataGridTemplateColumn;
using DataGridColumn = Microsoft.Windows.Controls.DataGridColumn;
using DataGridLength = Microsoft.Windows.Controls.DataGridLength;
using DataGridSortingEventArgs = Microsoft.Windows.Controls.DataGridSortingEventArgs;


namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// PlateAnaysisRummaryControl.xaml 的交互逻辑
    /// </summary>
    public partial class PlateAnaysisRummaryControl : UserControl, IDisposable
    {

        public PlateAnaysisRummaryControl()
        {
            InitializeComponent();
        }

        private IList<AssayTaskType> _displayedTaskType = null;
        /// <summary>
        /// The setter pushes the list only to cells already in sourceList; cells created by a later
        /// setAnalysisReslut are built without it, so set this after the display has been built.
        /// </summary>
        public IList<AssayTaskType> DisplayedTaskType
        {
            get
            {
                return _displayedTaskType;
            }
            set
            {
                _displayedTaskType = value;
                foreach (var row in sourceList)
                {
                    foreach (var cell in row.Wells)
                    {
                        cell.DisplayedTaskType = value;
                    }
                }
            }
        }

        private IList<string> _displayedDye = null;

        /// <summary>
        /// Works like DisplayedTaskType: only cell models present in sourceList at the time of
        /// setting receive the list.
        /// </summary>
        public IList<string> DisplayedDyes
        {
            get
            {
                return _displayedDye;
            }
            set
            {
                _displayedDye = value;
                foreach (var row in sourceList)
                {
                    foreach (var cell in row.Wells)
                    {
                        cell.DisplayedDyes = value;
                    }
                }

            }
        }


        private ExperimentViewModel _ExperimentViewModel;
        /// <summary>
        /// Assigning rebuilds the whole grid at once, and DisplayResult reads Experiment.Plate
        /// through this value, so the view model must already carry its experiment.
        /// </summary>
        public ExperimentViewModel ExperimentViewModel
        {
            get
            {
                return _ExperimentViewModel;
            }
            set
            {
                _ExperimentViewModel = value;
                DisplayResult();
            }
        }


        private Experiment Experiment
        {
            get
            {
                return ExperimentViewModel.Experiment;
            }
        }

        private AnalysisResult AnalysisResult
        {
            get
            {
                return Experiment.Analysis.Result;
            }
        }

        private PlateViewModel wellsViewModel
        {
            get
            {
                return ExperimentViewModel.PlateSettingViewModel.Wells;
            }
        }

        /// <summary>
        /// Filled on first access by walking the plate rows in order, then kept; later plate view
        /// models are not re-read because the cache is never cleared.
        /// </summary>
        private List<WellViewModel> cachedWellViewModelList;

        private List<WellViewModel> wellViewModelList
        {
            get
            {
                if (wellsViewModel != null && cachedWellViewModelList == null)
                {
                    cachedWellViewModelList = new List<WellViewModel>();
                    foreach (RowWellViewModel row in wellsViewModel)
                    {
                        foreach (WellViewModel wellViewModel in row.RowWells)
                        {
                            cachedWellViewModelList.Add(wellViewModel);
                        }
                    }
                }
                return cachedWellViewModelList;
            }
        }

        /// <summary>
        /// One entry per plate row, with each row's Wells ordered by column; the column bindings
        /// "Wells[colIdx]" rely on this row/column order.
        /// </summary>
        private List<AnalysisResultItemModel> sourceList = new List<AnalysisResultItemModel>();

        /// <summary>
        /// 绘制界面
        /// </summary>
        public void DisplayResult()
        {
            // The order matters: columns first, then the row models, then the grid is bound to
            // them. createTable skips work when columns already exist, so the column count is
            // fixed by the first plate shown.
            int width = Experiment.Plate.PlateType.ColumnCount;
            int height = Experiment.Plate.PlateType.RowCount;
            createTable(width, height);
            setAnalysisReslut();
            initDataSource();
            setAsRenderSize();


        }

        public void setAnalysisReslut()
        {
            // The same list instance is cleared and refilled, which is why initDataSource has to
            // reset ItemsSource afterwards.
            sourceList.Clear();

            int width = Experiment.Plate.PlateType.ColumnCount;
            int height = Experiment.Plate.PlateType.RowCount;
            for (int rowIdx = 0; rowIdx < height; rowIdx++)
            {

                AnalysisResultItemModel plateRow = new AnalysisResultItemModel();

                plateRow.RowNumber = rowIdx;

                for (int colIdx = 0; colIdx < width; colIdx++)
                {

                    // Plate.Wells is read as row-major: on a 12-column plate, row 1 column 3 gives
                    // 1 * 12 + 3 = 15.
                    int wIdx = rowIdx * width + colIdx;
                    Well well = Experiment.Plate.Wells[wIdx];
                    AnalysisWellCellDspViewModel wellModel = new AnalysisWellCellDspViewModel(well);
                    wellModel.Experiment = Experiment;
                    foreach (DetectorTask dTask in well.Tasks)
                    {
                        // Restarts at 10 for every detector task, so assay lines get display
                        // indices 10, 20, 30… within each detector task.
                        int yIndex = 10;
                        foreach (AssayTask aTask in dTask.AssayTasks)
                        {
                            AnalysisWellCellRowDspViewModel wellRow = new AnalysisWellCellRowDspViewModel(wellModel);
                            wellRow.Assay = aTask.Assay;
                            // Melt mode yields one line per positive-temperature range, while Ct
                            // mode yields exactly one line per assay.
                            if (this.IsShowMeltSummary)
                            {
                                wellRow.ResultSummrayLists = GetMeltSummary(wIdx, aTask);
                            }
                            else
                            {
                                wellRow.ResultSummrayLists = GetSummary(wIdx, aTask);
                            }

                            wellRow.DisplayIndex = yIndex;
                            yIndex = yIndex + 10;
                            wellModel.Add(wellRow);

                        }
                    }


                    plateRow.Wells.Add(wellModel);

                }
                sourceList.Add(plateRow);
            }
        }

        private MeltAssayResult getMeltAssayResult(string targetName, int channelIdx)
        {
            // Matches on both channel and detector name and returns null when no melt result fits;
            // GetMeltPeakTemp treats null as "no peak".
            return this.Experiment.Analysis.Result.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == channelIdx && r.DetectorName == targetName);
        }


        private string GetMeltPeakTemp(MeltAssayResult mRes, AssayTask task, string strTemp, Well well)
        {
            // The range is read from the text after the last '-' as "low,high" in invariant
            // culture, e.g. "T1-70.5,74" gives 70.5 to 74. Text without '-' is parsed whole.
            double LTempRange = Convert.ToDouble(strTemp.Split('-').Last().Split(',').First(), System.Globalization.CultureInfo.InvariantCulture);
            double HTempRange = Convert.ToDouble(strTemp.Split('-').Last().Split(',').Last(), System.Globalization.CultureInfo.InvariantCulture);

            if (mRes != null)
            {
                bool jugeResult = false;
                var wellResult = mRes.WcResults.FirstOrDefault(w => w.ChannelIndex == task.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
                if (wellResult == null)
                {
                    return string.Empty;
                }

                // Only the first ValidPeakCount peaks are checked. The first one inside the
                // inclusive range is returned rounded to one decimal, e.g. 72.46 becomes "72.5";
                // an empty string means no qualifying peak.
                foreach (var res in wellResult.Peaks.Take((int)wellResult.ValidPeakCount))
                {
                    if (res.Temp <= HTempRange && res.Temp >= LTempRange)
                    {
                        jugeResult = true;
                        var result = res.Temp;
                        return result.ToString("0.#");
                    }
                }
                if (!jugeResult)
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }
        private List<string> GetSummary(int wellIndex, AssayTask a)
        {
            List<string> resultStringList = new List<string>();
            // Label prefix for the single summary line; the verdict is appended after a colon.
            string str = a.Assay.Detector.Name + a.Assay.Dye.Name;

            CtWcResult analysisResult = this.Experiment.Analysis.Result.GetWcResult(wellIndex, a.Assay.ChannelIndex);
            // Fills in the default judgement setting on the experiment itself when it is missing,
            // so later reads in this method never see null.
            if (Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting == null)
                Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
            // An assay without its own judgement falls back to the experiment's default rule; a
            // default that is neither CT nor concentration reports Negative.
            if (a.Assay.Judgement == NegativeJudgementTargets.None)
            {
                if (Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting.Judgement == NegativeJudgementTargets.CT)
                {
                    // Ct must be above 1 and below the reference: with ReferenceCt 35, Ct 28 is
                    // Positive, while Ct 0 (no amplification) or 36 is Negative.
                    if (analysisResult.Ct > 1 && analysisResult.Ct < Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting.ReferenceCt)
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Positive");
                    else
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                }
                else if (Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting.Judgement == NegativeJudgementTargets.Concentration)
                {
                    // Concentration below the reference is Negative; equal or above is Positive.
                    if (analysisResult.Concentration < Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting.ReferenceConcentration)
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                    else
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Positive");
                }
                else
                {
                    str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                }
            }
            else if (a.Assay.Judgement == NegativeJudgementTargets.CT)
            {
                // The assay's own ReferenceCt wins over the default; when both are null no
                // comparison is possible and the result is Negative.
                var temp = a.Assay.ReferenceCt ?? Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting.ReferenceCt;
                if (temp == null)
                    str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                else
                {
                    if (analysisResult.Ct > 1 && analysisResult.Ct < temp)
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Positive");
                    else
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                }

            }
            else
            {
                // Any judgement other than None and CT is handled here as a concentration
                // threshold, using the assay value before the default.
                var temp = a.Assay.ReferenceConcentration ?? Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting.ReferenceConcentration;
                if (temp == null)
                    str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                else
                {
                    if (analysisResult.Concentration < temp)
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Negative");
                    else
                        str += ":" + I18nHelper.GetMessage("Report.Ct.Positive");
                }
            }
            resultStringList.Add(str);
            return resultStringList;
        }

        /// <summary>
        /// Melt verdicts are built from peak searches within temperature ranges: PositiveTemp holds
        /// ';'-separated ranges, and QualityTemp is a single range used as a control peak.
        /// </summary>
        private List<string> GetMeltSummary(int wellIndex, AssayTask a)
        {
            List<string> resultStringList = new List<string>();
            MeltAssayResult mRes = getMeltAssayResult(a.Assay.Detector.Name, a.Assay.ChannelIndex);

            // Without positive ranges there is one line. If there is no quality range it is
            // Negative; if there is one, a control peak in it means Negative and no peak means
            // UnableJudge.
            if (string.IsNullOrEmpty(a.Assay.PositiveTemp))
            {
                string str = a.Assay.Detector.Name + a.Assay.Dye.Name;
                if (string.IsNullOrEmpty(a.Assay.QualityTemp))
                {
                    str += ":" + I18nHelper.GetMessage("Report.Melt.Negative");
                }
                else
                {

                    string qualityResult = GetMeltPeakTemp(mRes, a, a.Assay.QualityTemp, Experiment.Plate.Wells[wellIndex]);
                    if (string.IsNullOrEmpty(qualityResult))
                    {
                        str += ":" + I18nHelper.GetMessage("Report.Melt.UnableJudge");
                    }
                    else
                    {
                        str += ":" + I18nHelper.GetMessage("Report.Melt.Negative");
                    }
                }
                resultStringList.Add(str);
                return resultStringList;
            }
            // Each ';'-separated range becomes its own line, e.g. "T1-70,74;T2-78,82" gives lines
            // labelled T1 and T2.
            var positiveTempArry = a.Assay.PositiveTemp.Split(';');
            if (positiveTempArry.Length > 0)
            {
                for (int i = 0; i < positiveTempArry.Length; i++)
                {
                    string rowStr = string.Empty;
                    string positiveResult = GetMeltPeakTemp(mRes, a, positiveTempArry[i], Experiment.Plate.Wells[wellIndex]);
                    // The text before the first '-' names the line; an empty name falls back to
                    // detector plus dye.
                    string name = positiveTempArry[i].Split('-').First();
                    if (string.IsNullOrEmpty(name))
                        rowStr = a.Assay.Detector.Name + a.Assay.Dye.Name;
                    else
                        rowStr = name;
                    if (string.IsNullOrEmpty(a.Assay.QualityTemp))
                    {
                        if (string.IsNullOrEmpty(positiveResult))
                        {
                            rowStr += ":" + I18nHelper.GetMessage("Report.Melt.Negative");
                        }
                        else
                        {
                            rowStr += ":" + I18nHelper.GetMessage("Report.Melt.Positive");
                        }
                    }
                    else
                    {
                        // Decision order: a peak in the positive range means Positive. Otherwise a
                        // peak in the quality range means Negative, and no peak in either means
                        // UnableJudge.
                        string qualityResult = GetMeltPeakTemp(mRes, a, a.Assay.QualityTemp, Experiment.Plate.Wells[wellIndex]);
                        if (string.IsNullOrEmpty(positiveResult))
                        {
                            if (string.IsNullOrEmpty(qualityResult))
                            {
                                rowStr += ":" + I18nHelper.GetMessage("Report.Melt.UnableJudge");
                            }
                            else
                            {
                                rowStr += ":" + I18nHelper.GetMessage("Report.Melt.Negative");
                            }
                        }
                        else
                        {
                            rowStr += ":" + I18nHelper.GetMessage("Report.Melt.Positive");
                        }
                    }

                    resultStringList.Add(rowStr);


                }
            }
            return resultStringList;
        }

        /// <summary>
        /// 指定孔和通道获取cycling实验结果
        /// </summary>
        /// <param name="wellIndex"></param>
        /// <param name="channelIdx"></param>
        /// <returns></returns>
        private CtWcResult getReslut(int wellIndex, int channelIdx)
        {
            // Fetches the Ct result for one well and channel from the experiment's analysis
            // result.
            CtWcResult result = AnalysisResult.GetWcResult(wellIndex, channelIdx);
            return result;
        }




        private void initDataSource()
        {
            // sourceList is the same List instance on every rebuild and raises no change notices,
            // so clearing ItemsSource first forces the grid to regenerate its rows.
            dgPlate.ItemsSource = null;
            dgPlate.ItemsSource = sourceList;
        }


        private void createTable(int width, int height)
        {
            // Columns are created only once; a later plate with a different column count keeps the
            // first set.
            if (dgPlate.Columns.Count > 0)
            {
                return;
            }

            for (int colIdx = 0; colIdx < width; colIdx++)
            {

                DataGridTemplateColumn column = new DataGridTemplateColumn();

                column.Header = (colIdx + 1).ToString();

                Style headerStyle = (Style)FindResource("CenterAlignedColumnHeaderStyle");

                column.HeaderStyle = headerStyle;

                // Sorting is cancelled in dgPlate_Sorting, so this path is never used to reorder
                // rows.
                column.SortMemberPath = "tt";

                DataTemplate dt = new DataTemplate();
                FrameworkElementFactory el = new FrameworkElementFactory(typeof(AnalysisWell));

                Binding b = new Binding();
                // Resolved against the row's AnalysisResultItemModel, so column colIdx shows that
                // row's well at the same column index.
                b.Path = new PropertyPath("Wells[" + colIdx.ToString() + "]");
                el.SetBinding(AnalysisWell.WellDetailDependency, b);
                dt.VisualTree = el;
                column.CellTemplate = dt;

                dgPlate.Columns.Add(column);

            }
        }




        private void dgPlate_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void setAsRenderSize()
        {
        }


        private void resetSize(Size size)
        {

            int width = Experiment.Plate.PlateType.ColumnCount;
            int height = Experiment.Plate.PlateType.RowCount;
            // Cell size is the available space split evenly, minus a margin. For example, width
            // 800 with a 40 header offset on 12 columns gives 63.33 - 1.5 = 61.83.
            double right = (size.Width - dgPlate.CellsPanelHorizontalOffset) / width;
            right -= 1.5;

            double bottom = (size.Height - dgPlate.ColumnHeaderHeight) / height;
            bottom -= 1;
            // A negative size (space smaller than headers plus margins) leaves the current layout
            // unchanged.
            if (right < 0 || bottom < 0)
                return;
            dgPlate.RowHeight = bottom;
            foreach (DataGridColumn column in dgPlate.Columns)
            {
                column.Width = new DataGridLength(right);
            }
        }

        private void dgPlate_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the grid from sorting, so rows stay in plate order.
            e.Handled = true;
        }


        public void Dispose()
        {
            // Releases the cell models and drops sourceList; after this, DisplayResult and the
            // filter setters can no longer run on this control.
            foreach (var rowModel in sourceList)
            {
                rowModel.Wells = null;
            }
            this.sourceList = null;

            gridMain.Children.Clear();
        }


        private bool _isShowMeltSummary = false;
        public bool IsShowMeltSummary
        {
            get { return _isShowMeltSummary; }
            set
            {
                // The mode is only read while building rows, so changing it after load could not
                // update the grid.
                if (this.IsLoaded) throw new Exception("Set IsShowMeltSummary before load.");
                _isShowMeltSummary = value;
            }
        }


        private void MenuItemSaveControlAsImage_Click(object sender, RoutedEventArgs e)
        {
            // gridMain is moved into a Viewbox for the capture. DoEvents gives the dispatcher time
            // to lay out the new tree before the PNG is taken.
            Viewbox vb = new Viewbox();
            this.Content = vb;
            vb.Child = gridMain;
            DispatcherHelper.DoEvents();
            //等待动态分派加载内容
            try
            {
                Qualero.LineGene.View.Commons.Util.FrameworkElementHelper.SaveAsPng(dgPlate);
            }
            finally
            {
                // gridMain must be detached from the Viewbox before it becomes Content again,
                // because an element can have only one parent; the finally block restores it even
                // when saving fails.
                vb.Child = null;
                this.Content = gridMain;
            }
        }
    }

}
