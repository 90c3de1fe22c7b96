/*
 * Builds the well result table of a consolidated report and serves it page by page. Initialize
 * should run once, after ExperimentViewModel and WellTableKind are set. It sets column visibility
 * and fills WellInfos from the plate wells. For analysis kinds it then refills WellInfos with one
 * row per well and target, carrying Ct, concentration, conclusion and melt values; for melt
 * results it also adds twenty hidden temperature/derivative column pairs and shows as many as the
 * largest peak count. Finally it snapshots all rows into _allRows, and UpdateView copies a slice
 * of that snapshot back into the grid-bound WellInfos for each page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Microsoft.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using DataGridColumn = Microsoft.Windows.Controls.DataGridColumn;
using DataGridTextColumn = Microsoft.Windows.Controls.DataGridTextColumn;
using DataGridLength = Microsoft.Windows.Controls.DataGridLength;
using DataGridLengthUnitType = Microsoft.Windows.Controls.DataGridLengthUnitType;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// ReportWellTable.xaml 的交互逻辑
    /// </summary>
    public partial class ReportWellTableControl : UserControl, IReportPagingControl
    {
        /// <summary>
        /// Number of temperature/derivative column pairs created for melt tables; peaks past this
        /// index have no column to appear in.
        /// </summary>
        private const int MaxColumnCount = 20;

        #region Properties

        /// <summary>
        /// Row-grouped wrapper over the plate's wells, rebuilt each time ExperimentViewModel is
        /// assigned; the two list properties below read their wells from it.
        /// </summary>
        private MyPlateViewModel plateViewModel;
        /// <summary>
        /// Lazily filled caches: once non-null they are returned as they are, so changing
        /// IsFilterEmptyWell after the first read has no effect on them.
        /// </summary>
        private List<WellViewModel> cachedWellViewModelList;
        private List<AnalysisResultWellViewModel> cachedAnalysisWellViewModelList;

        /// <summary>
        ///  根据WellViewModelList创建出来的WellInfo，每个靶标占一行
        /// </summary>
        private WellInfos WellInfos;
        /// <summary>
        /// Full set of rows captured at the end of Initialize; after UpdateView, WellInfos holds
        /// only the current page, so paging reads from this array.
        /// </summary>
        private WellInfoViewModel[] _allRows;

        #endregion

        #region 分页代码

        public ReportWellTableControl()
        {
            InitializeComponent();
            // Wells without tasks are left out by default; the flag is read when WellInfos and the
            // cached well lists are first built.
            IsFilterEmptyWell = true;
        }

        public void Initialize()
        {
            // Guard keeps the melt columns from being added twice and the row snapshot from being
            // replaced by a page-sized WellInfos.
            if (_initialized)
                return;

            // Order matters: showHiddenCols creates WellInfos, initDataSource binds the grid to
            // that same instance, and the later steps clear and refill it in place.
            showHiddenCols();
            initDataSource();
            if (IsForAnalysis)
            {
                setAnalysisData();
            }
            if (IsForMelt)
            {
                initMeltTableColumns();
                // Runs after the analysis rows are built, since it reads their peak counts to
                // decide how many generated columns to show.
                resetMeltTableColumns();
            }

            _initialized = true;
            // GetTotalCount and UpdateView depend on this snapshot and hit a null array if
            // Initialize was never called.
            _allRows = WellInfos.ToArray();
        }

        private void setAnalysisData()
        {
            createWellTables();
        }

        /// <summary>
        /// createWellTables
        /// </summary>
        private void createWellTables()
        {
            // WellViewModelList is null only when no ExperimentViewModel has been assigned, so
            // this skips the rebuild when there is no plate.
            if (WellInfos == null || WellViewModelList == null)
                return;

            //清空
            if (WellInfos != null)
                WellInfos.Clear();

            WellInfoViewModel wellViewModel = null;
            //构建新的WellInfoViewModel，如果是定量，则包含许多靶标
            foreach (AnalysisResultWellViewModel wellVm in AnalysisWellViewModelList)
            {
                // Each well's WellInfoViewModelList is emptied and refilled with the same row
                // objects added to WellInfos, so the well view model and the table share
                // instances.
                if (IsForAnalysis)
                {
                    //创建一个新的WellInfoViewModel集合，清空之前的数据
                    if (wellVm.WellInfoViewModelList == null)
                    {
                        wellVm.WellInfoViewModelList = new List<WellInfoViewModel>();
                    }
                    else
                    {
                        wellVm.WellInfoViewModelList.Clear();
                    }
                }

                // One row per target: a well with three targets yields three rows, while a well
                // with no targets still gets one row with a null target so it stays in the table.
                if (wellVm.WellViewModel.Targets.Any())
                {
                    foreach (TargetSelectViewModel tGroup in wellVm.WellViewModel.Targets)
                    {
                        wellViewModel = createWellInfoWithAnalyasisReslut(wellVm.WellViewModel, tGroup);
                        WellInfos.Add(wellViewModel);

                        //处理分析结果WellViewModel
                        if (IsForAnalysis)
                        {
                            wellVm.WellInfoViewModelList.Add(wellViewModel);
                        }
                    }
                }
                else
                {
                    WellInfoViewModel emptyWellInfo = new WellInfoViewModel(wellVm.WellViewModel, (TargetSelectViewModel)null);
                    WellInfos.Add(emptyWellInfo);

                    if (IsForAnalysis)
                    {
                        wellVm.WellInfoViewModelList.Add(emptyWellInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one row for a well and target, and for analysis tables fills its conclusion, Ct,
        /// concentration and melt values; without an analysis result the bare row is returned.
        /// </summary>
        private WellInfoViewModel createWellInfoWithAnalyasisReslut(WellViewModel item, TargetSelectViewModel target)
        {
            WellInfoViewModel wellInfo = new WellInfoViewModel(item, target);
            //设置Conclusion也要依赖于AnalysisResult
            if (AnalysisResult == null || !IsForAnalysis)
                return wellInfo;

            // Target channels are 1-based while result lookups use a 0-based channel index, so
            // channel 2 reads index 1.
            CtWcResult wcResult = AnalysisResult.GetWcResult(item.WellIndex, target.Channel - 1);

            CtScResult ctScResult = ExperimentViewModel.Experiment.GetCtScResult(wcResult);
            //获取Negative
            Detector dd = ExperimentViewModel.Experiment.Detectors.Where(x => x.Name == target.DetectorViewModel.Detector.Name).First();
            Assay detectorAssay = dd.Assays.Where(x => x.ChannelIndex == target.Channel - 1).First();


            // Stores a default negative judgement setting on the experiment when none exists, so
            // this call also changes the experiment's settings.
            if (ExperimentViewModel.Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting == null)
                ExperimentViewModel.Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
            NegativeJudgementSetting defaultSetting = ExperimentViewModel.Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting;
            // Conclusion stays empty when no judgement rule with a reference value applies.
            wellInfo.Conclusion = "";
            // The assay's own judgement takes precedence; the experiment-wide default is used only
            // when the assay's judgement is Undefined.
            if ((detectorAssay.Judgement != NegativeJudgementTargets.Undefined))
            {
                if (detectorAssay.Judgement == NegativeJudgementTargets.Ct && detectorAssay.ReferenceCt != null)
                {
                    // Ct rule: positive only for 1 < Ct < reference. With reference 35, Ct 28.4 is
                    // Positive, while Ct 35, 36 or 0 is Negative.
                    if ((wcResult.Ct < detectorAssay.ReferenceCt) && wcResult.Ct > 1)
                    {
                        wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Positive");
                    }
                    else
                    {
                        wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Negative");
                    }
                }
                else if (detectorAssay.Judgement == NegativeJudgementTargets.Concentration && detectorAssay.ReferenceConcentration != null)
                {
                    // Concentration rule is strict: with reference 100, a value of 100 is Negative
                    // and 100.5 is Positive.
                    if (wcResult.Concentration > detectorAssay.ReferenceConcentration)
                    {
                        wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Positive");
                    }
                    else
                    {
                        wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Negative");
                    }
                }
            }
            else
            {
                if (defaultSetting.Judgement == NegativeJudgementTargets.Ct)
                {
                    if (defaultSetting.ReferenceCt != null)
                    {
                        if ((wcResult.Ct < defaultSetting.ReferenceCt) && wcResult.Ct > 1)
                        {
                            wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Positive");
                        }
                        else
                        {
                            wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Negative");
                        }
                    }
                }
                else if (defaultSetting.ReferenceConcentration != null)
                {
                    // Reached for any default judgement other than Ct, provided a reference
                    // concentration is set.
                    if (wcResult.Concentration > defaultSetting.ReferenceConcentration)
                    {
                        wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Positive");
                    }
                    else
                    {
                        wellInfo.Conclusion = I18nHelper.GetMessage("AqResultConclusion.Negative");
                    }
                }

            }

            // Replicate statistics come from the Ct/SC result when one exists; concentration mean
            // and SD are copied only when this well's concentration is positive.
            if (ctScResult != null)
            {
                wellInfo.CtMean = ctScResult.CtMean;
                wellInfo.CtSD = ctScResult.CtSD;


                if (wcResult.Concentration > 0)
                {
                    wellInfo.ConcentrationMean = ctScResult.ConcentrationMean;
                    wellInfo.ConcentrationSD = ctScResult.ConcentrationSD;
                }

            }

            // A Ct of 0 or below is left blank; 27.456 shows as 27.46.
            if (wcResult.Ct > 0)
            {
                wellInfo.CtValue = Math.Round(wcResult.Ct, 2).ToString();
            }


            //定量值
            string quantityAnalysis = "";
            // A zero concentration shows as empty; any other value, negatives included, is
            // formatted by ConcentrationHelper.
            if (wcResult.Concentration != 0)
            {
                quantityAnalysis = ConcentrationHelper.Format(wcResult.Concentration);
            }
            wellInfo.QuantityAnalysis = quantityAnalysis;

            if (IsForMelt)
            {
                // Melt peaks are attached only on this path, which is reached only with a non-null
                // AnalysisResult.
                setMeltResultcreateWellInfoWithAnalyasisReslut(wellInfo, item, target);
            }
            return wellInfo;

        }



        #region Melt


        /// <summary>
        /// Finds the melt assay result by channel index and by a detector name equal to the target
        /// name, then this well's result on that channel, and copies its peaks into the row; if
        /// either lookup finds nothing, the row's lists are left as they were.
        /// </summary>
        private void setMeltResultcreateWellInfoWithAnalyasisReslut(WellInfoViewModel wtvm, WellViewModel item, TargetSelectViewModel target)
        {
            //设置WellViewModel的Temperatures和Derivatives
            MeltAssayResult meltResult = AnalysisResult.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == target.DetectorViewModel.Assay.ChannelIndex && r.DetectorName == target.TargetName);
            if (meltResult != null)
            {
                MeltWcResult wcResult = meltResult.WcResults.FirstOrDefault(w => w.ChannelIndex == target.DetectorViewModel.Assay.ChannelIndex && w.WellIndex == item.WellIndex);
                if (wcResult != null)
                {
                    wtvm.TemperatureList.Clear();
                    wtvm.DerivativeList.Clear();

                    // Only the first ValidPeakCount peaks are copied, so Peaks must hold at least
                    // that many. The "0.##" format turns 78.456 into 78.46 and 80.0 into 80.
                    for (int i = 0; i < wcResult.ValidPeakCount; i++)
                    {
                        MeltPeakInfo peak = wcResult.Peaks[i];

                        wtvm.TemperatureList.Add(peak.Temp.ToString("0.##"));
                        wtvm.DerivativeList.Add(peak.Derivative.ToString("0.##"));
                    }
                }
            }
        }

        //根据温度、印光峰个数添加列
        //出现过两行结果的孔之前，应该添加MaxColumnCount个温度列和MaxColumnCount个印光峰列
        //出现过两行结果的孔之后，要逐渐“删除”多余的列
        private bool meltColInited = false;

        /// <summary>
        /// 创建温度列
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        private DataGridTextColumn CreateTempColumn(int idx)
        {
            DataGridTextColumn textCol = new DataGridTextColumn();
            textCol.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
            // Binds by position, so column idx shows each row's peak at index idx; header numbers
            // start from 1.
            textCol.Binding = new Binding(String.Format("TemperatureList[{0}]", idx));
            textCol.Header = I18nHelper.GetMessage("SetupView.SetupPlate.Temperature") + (idx + 1);
            // Created collapsed; resetMeltTableColumns decides which of these become visible.
            textCol.Visibility = Visibility.Collapsed;
            return textCol;
        }

        /// <summary>
        /// 创建印光峰列
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        private DataGridTextColumn CreateDerivativeListColumn(int idx)
        {
            DataGridTextColumn textCol = new DataGridTextColumn();
            textCol.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
            // Same positional binding as the temperature column, reading the row's DerivativeList.
            textCol.Binding = new Binding(String.Format("DerivativeList[{0}]", idx));
            textCol.Header = I18nHelper.GetMessage("SetupView.SetupPlate.Derivative") + (idx + 1);
            textCol.Visibility = Visibility.Collapsed;
            return textCol;
        }

        /// <summary>
        /// 给熔解表添加动态列
        /// </summary>
        private void initMeltTableColumns()
        {
            // Guard keeps the column pairs from being appended to the grid a second time.
            if (meltColInited)
                return;

            createMeltTableColumns();
            meltColInited = true;
        }

        /// <summary>
        /// 给熔解表添加动态列
        /// </summary>
        private void createMeltTableColumns()
        {
            int maxValidPeakCount = MaxColumnCount;

            // Columns are appended in pairs (temperature 1, derivative 1, temperature 2, and so
            // on), each tagged with an attached flag so resetMeltTableColumns can tell them apart
            // from the fixed columns.
            for (int i = 0; i < maxValidPeakCount; i++)
            {
                DataGridTextColumn colTemp = CreateTempColumn(i);
                SetIsColumnTemp(colTemp, true);
                dgwellInfo.Columns.Add(colTemp);

                DataGridTextColumn colDerivative = CreateDerivativeListColumn(i);
                SetIsColumnDerivative(colDerivative, true);
                dgwellInfo.Columns.Add(colDerivative);
            }
        }
        /// <summary>
        /// When true, wells with no tasks are dropped from WellInfos and from both cached lists;
        /// set it before Initialize.
        /// </summary>
        public bool IsFilterEmptyWell { get; set; }
        /// <summary>
        /// WellViewModelList
        /// </summary>
        private List<WellViewModel> WellViewModelList
        {
            get
            {
                // Built once per control; later reads return the cached list even if
                // ExperimentViewModel is reassigned.
                if (plateViewModel != null && cachedWellViewModelList == null)
                {
                    cachedWellViewModelList = new List<WellViewModel>();
                    foreach (MyRowWellViewModel row in plateViewModel)
                    {
                        foreach (AnalysisResultWellViewModel wellVm in row.RowWells)
                        {
                            // Keeps every well when filtering is off, otherwise only wells with at
                            // least one task.
                            if (!IsFilterEmptyWell || wellVm.WellViewModel.Well.Tasks.Count > 0)
                                cachedWellViewModelList.Add(wellVm.WellViewModel);
                        }
                    }
                }

                return cachedWellViewModelList;
            }
        }

        /// <summary>
        /// AnalysisWellViewModelList
        /// </summary>
        private List<AnalysisResultWellViewModel> AnalysisWellViewModelList
        {
            get
            {
                // Same walk and filter as WellViewModelList, but keeps the analysis wrappers that
                // createWellTables iterates over and fills.
                if (plateViewModel != null && cachedAnalysisWellViewModelList == null)
                {
                    cachedAnalysisWellViewModelList = new List<AnalysisResultWellViewModel>();
                    foreach (MyRowWellViewModel row in plateViewModel)
                    {
                        foreach (AnalysisResultWellViewModel wellVm in row.RowWells)
                        {
                            if (!IsFilterEmptyWell || wellVm.WellViewModel.Well.Tasks.Count > 0)
                                cachedAnalysisWellViewModelList.Add(wellVm);
                        }
                    }
                }

                return cachedAnalysisWellViewModelList;
            }
        }

        /// <summary>
        /// AnalysisResult
        /// </summary>
        public AnalysisResult AnalysisResult
        {
            // Read through on each access, so ExperimentViewModel must already be set.
            get { return ExperimentViewModel.Experiment.Analysis.Result; }
        }


        /// <summary>
        /// WellTableKind
        /// </summary>
        public ReportWellTableKind WellTableKind { get; set; }

        /// <summary>
        /// IsForAnalysis
        /// </summary>
        private bool IsForAnalysis
        {
            // Every kind except PlateReadResult counts as analysis, so MeltResult tables are
            // analysis tables too.
            get { return WellTableKind != ReportWellTableKind.PlateReadResult; }
        }

        /// <summary>
        /// IsForMelt
        /// </summary>
        private bool IsForMelt
        {
            get { return WellTableKind == ReportWellTableKind.MeltResult; }
        }

        private bool IsouputConclusion
        {
            // Checks for the flag file in the current working directory on every read. If the file
            // exists, the conclusion column is shown and the SD columns are hidden.
            get { return File.Exists("Conclusion_output.enabled"); }
        }

        /// <summary>
        /// ViewModel
        /// </summary>
        private ExperimentViewModel _experimentViewModel;
        public ExperimentViewModel ExperimentViewModel
        {
            get
            {
                return _experimentViewModel;
            }
            set
            {
                _experimentViewModel = value;
                // Builds the row-grouped plate from the plate settings' wells; the value must be
                // non-null and must be assigned before Initialize.
                plateViewModel = new MyPlateViewModel(_experimentViewModel.PlateSettingViewModel.Wells);
            }
        }

        #endregion

        #region MetlOperation

        /// <summary>
        /// 重新计算各个温度和印光峰列的可见性，根据当前MaxCount，多出来的Column不可见
        /// </summary>
        private void resetMeltTableColumns()
        {
            // Both counts come from ValidPeakCount, so temperature and derivative columns are
            // shown in equal numbers; Max throws if WellInfos is empty.
            int maxTemperatureCount = WellInfos.Max(wi => wi.ValidPeakCount);
            int maxDerivativeCount = WellInfos.Max(wi => wi.ValidPeakCount);

            int idxTemp = maxTemperatureCount;
            int idxDer = maxDerivativeCount;

            // Shows the first N tagged columns of each kind and collapses the rest. With a largest
            // peak count of 2, temperatures 1–2 and derivatives 1–2 are visible and the other 36
            // tagged columns are collapsed.
            for (int i = 0; i < dgwellInfo.Columns.Count; i++)
            {
                DataGridColumn col = dgwellInfo.Columns[i];
                if (GetIsColumnTemp(col))
                {
                    if (idxTemp == 0)
                    {
                        col.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        col.Visibility = Visibility.Visible;
                        idxTemp--;
                    }
                }

                if (GetIsColumnDerivative(col))
                {
                    if (idxDer == 0)
                    {
                        col.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        col.Visibility = Visibility.Visible;
                        idxDer--;
                    }
                }
            }
        }

        #endregion

        #region 温度列和印光峰列的依附属性

        /// <summary>
        /// Attached flag marking a grid column as a generated melt temperature column; it defaults
        /// to false, so fixed columns are never matched.
        /// </summary>
        public static readonly DependencyProperty IsColumnTempProperty = DependencyProperty.RegisterAttached(
            "IsColumnTemp", typeof(bool), typeof(ReportWellTableControl), new FrameworkPropertyMetadata(false));

        public static void SetIsColumnTemp(DependencyObject element, bool value)
        {
            element.SetValue(IsColumnTempProperty, value);
        }

        public static bool GetIsColumnTemp(DependencyObject element)
        {
            return (bool)element.GetValue(IsColumnTempProperty);
        }

        /// <summary>
        /// Matching flag for the generated derivative columns, also defaulting to false.
        /// </summary>
        public static readonly DependencyProperty IsColumnDerivativeProperty = DependencyProperty.RegisterAttached(
            "IsColumnDerivative", typeof(bool), typeof(ReportWellTableControl), new FrameworkPropertyMetadata(false));

        public static void SetIsColumnDerivative(DependencyObject element, bool value)
        {
            element.SetValue(IsColumnDerivativeProperty, value);
        }

        public static bool GetIsColumnDerivative(DependencyObject element)
        {
            return (bool)element.GetValue(IsColumnDerivativeProperty);
        }

        #endregion

        private void showHiddenCols()
        {
            // Ct and concentration columns appear only in non-melt analysis tables.
            Visibility showVisibility = IsForAnalysis && !IsForMelt ? Visibility.Visible : Visibility.Collapsed;
            CtColumn.Visibility = showVisibility;
            ctMeanColumn.Visibility = showVisibility;
            ctSdColumn.Visibility = showVisibility;
            concentrationColumn.Visibility = showVisibility;
            concentrationMeanColumn.Visibility = showVisibility;
            concentrationSdColumn.Visibility = showVisibility;

            // For PlateReadResult tables this is the final row set; analysis tables clear and
            // refill this same instance in createWellTables.
            WellInfos = new WellInfos(ExperimentViewModel.PlateSettingViewModel.Wells, IsFilterEmptyWell);

            //是否有样本
            bool hasSampleId = false;
            bool hasSampleName = false;
            // Sample ID and sample name columns are hidden when no row has a non-empty value for
            // them.
            if (WellInfos != null)
                hasSampleId = WellInfos != null && WellInfos.Count > 0 && WellInfos.Any(x => x.Well.SampleId != null && x.Well.SampleId != "");
            if (WellInfos != null)
                hasSampleName = WellInfos != null && WellInfos.Count > 0 && WellInfos.Any(x => x.Well.SampleName != null && x.Well.SampleName != "");

            if (!hasSampleId) sampleIDColumn.Visibility = Visibility.Collapsed;
            if (!hasSampleName) sampleNameColumn.Visibility = Visibility.Collapsed;
            // Applied after the shared visibility above, so the flag file overrides it for the SD
            // columns.
            if (IsouputConclusion)
            {
                ctSdColumn.Visibility = Visibility.Collapsed;
                concentrationSdColumn.Visibility = Visibility.Collapsed;
            }

            Visibility conclusionVisibility = (IsForAnalysis && !IsForMelt && IsouputConclusion)
                                              ? Visibility.Visible
                                              : Visibility.Collapsed;
            conclusionColumn.Visibility = conclusionVisibility;


            Visibility meltVisibility = IsForMelt
                                           ? Visibility.Visible
                                           : Visibility.Collapsed;
            validPeakCountColumn.Visibility = meltVisibility;

            // Standard concentration is shown only for PlateReadResult tables.
            stdConcentrationColumn.Visibility = !IsForAnalysis ? Visibility.Visible : Visibility.Collapsed;

        }

        private void initDataSource()
        {
            // The grid keeps this instance, so later refills and UpdateView pages go into the
            // collection it is bound to.
            dgwellInfo.ItemsSource = WellInfos;
        }

        private bool _initialized = false;

        /// <summary>
        /// Replaces the bound rows with _allRows from index to index+count-1; index 40 with count
        /// 20 shows rows 40–59. index + count must not exceed GetTotalCount(), or the array read
        /// throws.
        /// </summary>
        public void UpdateView(int index, int count)
        {
            WellInfos.Clear();

            for (int i = 0; i < count; i++)
                WellInfos.Add(_allRows[index + i]);
        }

        public int GetTotalCount()
        {
            // Counts all rows in the snapshot, not just the current page.
            return _allRows.Length;
        }

        public double GetHeaderHeight()
        {
            // Fixed value, independent of the grid's actual header size.
            return 20;
        }

        public void SetDataGridMinWidth(int minWidth)
        {
            dgwellInfo.MinWidth = minWidth;
        }


        #endregion
    }
}
