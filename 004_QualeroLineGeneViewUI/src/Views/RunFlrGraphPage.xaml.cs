/*
 * Shows live fluorescence curves for a running experiment, next to a plate well selector and the
 * run settings panel. Setting MainPage subscribes to document events. When the document's
 * IsRunning property turns true, a one-second DispatcherTimer starts, and each tick passes runtime
 * info to ctrlRunSetting and, unless auto-gain is in progress, reloads ctrlFlr's data whenever the
 * experiment's RunFlrIntensityVersion changes. The RawFlrData property chooses the displayed data:
 * the stored raw data, copies of the stored calibrated intensities, or a fresh calibration. The
 * selected detector and wells are cached, reset by selection events, and combined into a filter
 * that shows or hides curves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Commands;
using Qualero.LineGene.View.UI.Commands.Experiment;
using Qualero.LineGene.View.UI.Commands.Run;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Helper;
using Qualero.LineGene.View.UI.ViewModels;
using static Qualero.LineGene.WaitBoxHelper;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// RunFlrGraphPage.xaml 的交互逻辑
    /// </summary>
    public partial class RunFlrGraphPage : UserControl, IPcrSubPage, IDisposable
    {
        /// <summary>
        /// Created in BaseDocument_PropertyChanged when IsRunning turns true, in the same handler
        /// that enables dt, so it exists before dt_Tick calls ShowIfExists on it.
        /// </summary>
        RunWarningMessageManager _runWarningMsgMgr;

        IPcrMainPage _MainPage;

        public RunFlrGraphPage()
        {
            this.InitializeComponent();
            // A new DispatcherTimer is disabled, so it only ticks once
            // BaseDocument_PropertyChanged sets IsEnabled from the document's IsRunning flag.
            dt = new System.Windows.Threading.DispatcherTimer();
            dt.Tick += new EventHandler(dt_Tick);
            dt.Interval = TimeSpan.FromSeconds(1.0);

            ctrlTargetAndColorSelect.OnTargetSelectChanged += new TargetAndCurveColorSelectControl.TargetSelectChanged(ctrlTargetDisplay_OnTargetCheckChanged);
            ctrlTargetAndColorSelect.OnGraphColorDisplayChanged += new TargetAndCurveColorSelectControl.GraphColorDisplayChanged(ctrlGraphColorDsp_OnGraphColorDisplayChanged);
            // Curves start coloured per curve, and the control is told it serves the run view
            // rather than analysis.
            ctrlTargetAndColorSelect.SelectedType = Models.Enums.GraphColorDisplayType.Curve;
            ctrlTargetAndColorSelect.IsForRun = true;
            ctrlPlate.OnWellSelectChanged += new PlateControl.WellSelectChanged(ctrlPlate_OnWellSelectChanged);
            ctrlPlate.IsForAnalysis = true;
            ctrlPlate.IsForAnalysis = false;
            ctrlPlate.IsRunFlrGraph = true;

            // The zoom events resize the bottom grid columns, and ShowRawData toggles between raw
            // and calibrated display.
            ctrlFlr.ShowTooltip = true;
            ctrlFlr.OnZoomIn += new EventHandler<EventArgs>(ctrlFlr_OnZoomIn);
            ctrlFlr.OnZoomOut += new EventHandler<EventArgs>(ctrlFlr_OnZoomOut);
            ctrlFlr.ShowRawData += new EventHandler<EventArgs>(ctrlFlr_ShowRawData);
        }

        private void ctrlGraphColorDsp_OnGraphColorDisplayChanged(GraphColorDisplayType type)
        {
            ctrlFlr.GraphColorDisplayType = type;
        }

        /// <summary>
        /// Stays null until Page_Loaded runs with a MainPage set, and dt_Tick does nothing while it
        /// is null.
        /// </summary>
        RunMonitorViewModel source = null;
        /// <summary>
        /// 计时器
        /// </summary>
        System.Windows.Threading.DispatcherTimer dt = null;

        /// <summary>
        /// Version of the fluorescence data last loaded into ctrlFlr. It starts at 0, and
        /// DisplayRawFlrData also returns on version 0, so an experiment with no intensity data is
        /// never drawn.
        /// </summary>
        private int _lastRunFlrIntensityVersion = 0;

        private TargetSelectItem cacheSelectedDetector = null;
        /// <summary>
        /// 当前选中的荧光通道
        /// </summary>
        private TargetSelectItem selectedDetector
        {
            get
            {
                if (cacheSelectedDetector == null)
                {
                    // Read from the control once and reused until
                    // ctrlTargetDisplay_OnTargetCheckChanged clears the cache.
                    cacheSelectedDetector = ctrlTargetAndColorSelect.SelectedItem;
                }

                return cacheSelectedDetector;
            }
        }

        private IList<WellViewModel> cacheSelectedWell = null;
        /// <summary>
        /// 当前选中的孔
        /// </summary>
        private IList<WellViewModel> selectedWell
        {
            get
            {
                if (cacheSelectedWell == null)
                {
                    // An empty selection is turned into all wells, so this getter can change the
                    // plate control's selection as a side effect, and the cached list is never
                    // empty unless the plate has no wells.
                    if (ctrlPlate.SelectCell == null || ctrlPlate.SelectCell.Count == 0)
                    {
                        ctrlPlate.SelectAll();
                    }     
                    cacheSelectedWell = ctrlPlate.SelectCell;
                }
                return cacheSelectedWell;
            }
        }

        /// <summary>
        /// 当前实验使用的板子
        /// </summary>
        Plate plateBackup = null;
        /// <summary>
        /// 计时器事件
        /// 绘制Run页面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void dt_Tick(object sender, EventArgs e)
        {
            // Ticks can arrive before Page_Loaded has set source, and these are ignored.
            if (source == null) return;

            RunMonitorViewModel runMonitorViewModel = source;

            RuntimeInfoViewModel rtivm = runMonitorViewModel.RuntimeInfoViewModel;
            RunInfoViewModel rivm = runMonitorViewModel.RunInfoViewModel;


            if (rtivm != null)
            {
                // Runtime info is always refreshed, but the curves are skipped during auto-gain.
                SetRunTimeData(rtivm);    
                
                //在正在自动增益时不显示荧光数据
                if (!rtivm.RuntimeInfo.IsAutoGaining)
                    DisplayRawFlrData();
            }

            _runWarningMsgMgr.ShowIfExists();
        }

        

        /// <summary>
        /// 获取有效的原始荧光数据
        /// </summary>
        private RawFlrDataCollection RawFlrData
        {
            get
            {
                // 若不是正常实验（IOQ/PQ/TPQ/KPQ/MPQ/LIGHT_CALI），则不需要进行转换
                Experiment experiment = MainPage.BaseDocument.ExperimentViewModel.Experiment;
                // Non-normal experiments (the purposes listed above) always show their stored raw
                // data, whatever IsUseRawData says.
                if (!ExperimentPurpose.IsNormalExperiment(experiment))
                {
                    return experiment.RawData;
                }

                // When calibrated data is wanted, a new collection of copies is returned each time,
                // so the clamp below leaves the experiment's stored entries as they are.
                if (!experiment.IsUseRawData)
                {
                    RawFlrDataCollection resultData = new RawFlrDataCollection();

                    // If the stored calibrated intensities are missing or shorter than the raw
                    // data, every cycle is recalibrated. For example, 5 raw entries and 4
                    // calibrated ones lead to a full Calibrate call instead of using the 4 stored
                    // entries.
                    if (experiment.CaliIntensities == null ||
                        experiment.CaliIntensities.Count() < experiment.RawData.Count())
                    {
                        // 采集下来的CaliIntensities可能不全(少标定光一次)，所以需要进行标定
                        CalibrationAlg alg = new CalibrationAlg();
                        var rawFlrData =
                            alg.Calibrate(experiment,
                                          CalibrationDataType.AllDataToHighWithoutSubeachWeakLight);

                        foreach (var flrData in rawFlrData)
                        {
                            resultData.Add(flrData);
                        }
                    }
                    else
                    {
                        foreach (var flrData in experiment.CaliIntensities)
                        {
                            // Deep clones keep the clamp below from writing into the experiment's
                            // stored CaliIntensities.
                            resultData.Add(flrData.DeepClone());
                        }
                    }

                    // Only channels flagged as calibrated in each cycle are clamped. Any intensity
                    // below 1 becomes 1 (for example 0.3 becomes 1), while uncalibrated channels
                    // keep their values.
                    for (int i = 0; i < resultData.Count; i++)
                    {
                        for (int j = 0; j < experiment.GetValidChannelCount(); j++)
                        {
                            if (resultData[i].IsCalibrated[j])
                            {
                                for (int k = 0; k < experiment.GetWellCount(); k++)
                                {
                                    if (resultData[i].Intensities[j][k] < 1)
                                        resultData[i].Intensities[j][k] = 1;
                                }
                            }
                        }
                    }
                    return resultData;
                }

                // Normal experiments with IsUseRawData set show the stored raw data unchanged.
                return experiment.RawData;
            }
        }

        /// <summary>
        /// Set by ctrlFlr_ShowRawData so the next DisplayRawFlrData passes 0 to UpdateGraph instead
        /// of an offset from the previous count.
        /// </summary>
        bool IsCaliIntensitiesChanged = false;
        /// <summary>
        /// 将实时显示的原始荧光数据显示到控件
        /// </summary>
        private void DisplayRawFlrData()
        {
            int newRunFlrIntensityVersion = MainPage.BaseDocument.ExperimentViewModel.Experiment.RunFlrIntensityVersion;
            // An unchanged version means no new cycle has arrived, so the graph is not rebuilt on
            // that tick.
            if (newRunFlrIntensityVersion == _lastRunFlrIntensityVersion) return;

            _lastRunFlrIntensityVersion = newRunFlrIntensityVersion;

            if (newRunFlrIntensityVersion == 0) return;

            // RawFlrData can run a full calibration, so it is read once per update rather than
            // once per index.
            RawFlrDataCollection displayData = RawFlrData;

            int rawDataCount = displayData.Count;
            // The count before the rebuild, used below to work out the UpdateGraph argument.
            int curCount = ctrlFlr.RawFlrDataList.Count;

            // Every branch of this gain-type and count check rebuilds the list the same way, from
            // all entries of displayData.
            if (MainPage.BaseDocument.ExperimentViewModel.Experiment.Calibration.Gain.GainType == GainType.SeperatedGain)
            {
                // 只有自动增益电机不位于任何一个荧光通道时，才会求得标准化荧光数据，此时共5个RawFlrData
                if (rawDataCount >= 4 && rawDataCount <= 6)
                {
                    ctrlFlr.RawFlrDataList.Clear();
                    for (int i = 0; i < rawDataCount; i++)
                        ctrlFlr.RawFlrDataList.Add(displayData[i]);
                }
                else
                {
                    ctrlFlr.RawFlrDataList.Clear();
                    for (int i = 0; i < rawDataCount; i++)
                        ctrlFlr.RawFlrDataList.Add(displayData[i]);
                }
            }
            else
            {
                ctrlFlr.RawFlrDataList.Clear();
                for (int i = 0; i < rawDataCount; i++)
                    ctrlFlr.RawFlrDataList.Add(displayData[i]);
            }

            if (IsCaliIntensitiesChanged)
            {
                curCount = 0;
            }
            // Passes the previous entry count minus 5, floored at 0. For example, 12 old entries
            // give 7, 3 give 0, and after a raw/calibrated toggle 0 is always passed.
            ctrlFlr.UpdateGraph(Math.Max(0, curCount - 5));
            // The flag is reset only here, so it takes effect on the first redraw after the
            // toggle.
            IsCaliIntensitiesChanged = false;
        }

        private void ReDisplayRawFlrData()
        {
            // The rebuild runs through WaitBox.Process, and ctrlFlr.Dispatcher.Invoke makes the
            // control changes on the control's dispatcher.
            WaitBox.Process(x =>
                            ctrlFlr.Dispatcher.Invoke(new Action(() =>
                                                                     {
                                                                         RawFlrDataCollection displayData = RawFlrData;
                                                                         ctrlFlr.ClearOldData();
                                                                         ctrlFlr.RawFlrDataList =
                                                                             createRawFlrData(displayData);

                                                                         // Selecting all wells after the rebuild raises the
                                                                         // well selection handler, which reapplies the curve
                                                                         // filter to the new data.
                                                                         ctrlPlate.SelectAll();
                                                                     })),
                                         I18nHelper.GetMessage("WaitBox.UpdateFlrCurve"));
        }

        /// <summary>
        /// 设置RunTime数据
        /// </summary>
        /// <param name="rtivm">tivm</param>
        private void SetRunTimeData(RuntimeInfoViewModel rtivm)
        {
            ctrlRunSetting.RuntimeInfo = rtivm;
        }

        private void ctrlPlate_OnWellSelectChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // The cache is cleared first so selectedWell reads the plate's new selection, or
            // selects all wells if the selection is empty.
            cacheSelectedWell = null;
            ctrlFlr.SelectedWell = selectedWell;
            filterCurveGraph();
        }

        private void ctrlTargetDisplay_OnTargetCheckChanged(TargetSelectItem item)
        {
            cacheSelectedDetector = null;

            filterCurveGraph();
        }

        private void filterCurveGraph()
        {
            // Combines the current detector and wells into the predicate that ctrlFlr uses to
            // decide which curves are visible.
            Func<FlrGraphModel, bool> curveFilter = FlrGraphFilterHelper.getGraphFilter(selectedDetector,
                                                                                        selectedWell);

            ctrlFlr.ShowHiddenGraphs(curveFilter);
        }

        private ObservableCollection<RawFlrData> createRawFlrData(RawFlrDataCollection data)
        {
            ObservableCollection<RawFlrData> rawData = new ObservableCollection<RawFlrData>();

            // An empty input gives an empty new collection, which is what the loop would also
            // produce.
            if (data.Count == 0)
            {
                return rawData;
            }

            foreach (RawFlrData rawFlrData in data)
            {
                rawData.Add(rawFlrData);
            }
            return rawData;
        }


      
        /// <summary>
        /// Int32.MinValue means the curves have not yet been loaded by Page_Loaded, and in that
        /// case ckeckNeedReDraw asks about version -1.
        /// </summary>
        int plateVersion = Int32.MinValue;
        bool ckeckNeedReDraw() {
            if (plateVersion != Int32.MinValue)
                return this._MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.IsPlateSettingChanged(plateVersion);
            else
                return this._MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.IsPlateSettingChanged(-1);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once, on the first load after MainPage is set, because source is non-null
            // afterwards.
            if (MainPage != null && source == null)
            {
                source = MainPage.BaseDocument.ExperimentViewModel.RunMonitorViewModel;
                ctrlTargetAndColorSelect.Detectors =
                    MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors;
                ctrlRunSetting.IsRunning = false;

                PlateViewModel platevm = _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
                ctrlPlate.InitDataBind(platevm);
                ctrlPlate.SelectAll();

                // The default filter is built after SelectAll, so selectedWell sees every well
                // selected.
                ctrlFlr.DefalutGrahpFilter = FlrGraphFilterHelper.getGraphFilter(selectedDetector, selectedWell);
            }


            if (_MainPage.BaseDocument.Experiment.RawData.Count > 0)
            {
                // The curves are reloaded when the control has none or the plate settings have
                // changed since the saved plateVersion, and the version is then recorded so later
                // loads skip the reload.
                if (ctrlFlr.RawFlrDataList.Count == 0 || ckeckNeedReDraw())
                {
                    ctrlFlr.RawFlrDataList = createRawFlrData(RawFlrData);
                    plateVersion = this._MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.PlateVersion;
                }
            }
        }


        /// <summary>
        /// Subscribed in the MainPage setter but has no body.
        /// </summary>
        private void ExperimentViewModel_OnClearRunAndResultEvent(object sender, EventArgs e)
        {

        }

        private void ctrlFlr_OnZoomOut(object sender, EventArgs e)
        {
            // Zooming out gives columns 0 and 2 equal star widths again.
            gridBottom.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            gridBottom.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        }

        private void ctrlFlr_OnZoomIn(object sender, EventArgs e)
        {
            gridBottom.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            // Zooming in collapses column 2 to zero width, so column 0 takes the space.
            gridBottom.ColumnDefinitions[2].Width = new GridLength(0);
        }

        private void ctrlFlr_ShowRawData(object sender, EventArgs e)
        {
            // The flag is set before the data source flips, so the next DisplayRawFlrData draws
            // from offset 0.
            IsCaliIntensitiesChanged = true;
            MainPage.BaseDocument.ExperimentViewModel.Experiment.IsUseRawData = !MainPage.BaseDocument.ExperimentViewModel.Experiment.IsUseRawData;
            ctrlTargetAndColorSelect.InitComboSelectValue();
            // The scale is reset and the curves are rebuilt from the newly chosen data.
            ctrlFlr.SetMaxScale();
            ReDisplayRawFlrData();
        }

        private void BaseDocument_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRunning")
            {
                bool running = (sender as PcrDocument).IsRunning;
                // The timer follows the document's IsRunning flag, so ticks happen only while a
                // run is active.
                dt.IsEnabled = running;

                if (running)
                {
                    // At run start the old curves are cleared, and a new warning manager is
                    // created for dt_Tick.
                    ctrlFlr.ClearOldData();
                    _runWarningMsgMgr = new RunWarningMessageManager(MainPage.BaseDocument);
                }
            }
        }

        private void ExperimentViewModel_OnViewUpdated(object sender, EventArgs e)
        {
            PlateViewModel platevm = MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            this.ctrlPlate.InitDataBind(platevm);
            this.ctrlPlate.SelectAll();

            ctrlPlate.SetPlateAsRenderSize();
        }

        /// <summary>
        /// 实验视图模式
        /// </summary>
        public IPcrMainPage MainPage
        {
            get
            {
                return _MainPage;
            }
            set
            {
                // Null only stores the value. Otherwise each assignment subscribes the handlers
                // and passes the document or experiment to the child controls.
                _MainPage = value;
                if (_MainPage == null)
                {
                    return;
                }
                _MainPage.BaseDocument.PropertyChanged += BaseDocument_PropertyChanged;

                

                _MainPage.BaseDocument.ExperimentViewModel.OnClearRunAndResultEvent +=
                    ExperimentViewModel_OnClearRunAndResultEvent;
                _MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated += ExperimentViewModel_OnViewUpdated;
                ctrlRunSetting.Document = _MainPage.BaseDocument;
                ctrlFlr.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;
                ctrlTargetAndColorSelect.Experiment = MainPage.BaseDocument.ExperimentViewModel.Experiment;
                // The plate is kept in plateBackup, but no other member here reads it.
                plateBackup = _MainPage.BaseDocument.Experiment.Plate;
            }
        }

        /// <summary>
        /// 实验使用的数据
        /// </summary>
        public object Data_Context
        {
            get
            {
                return DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// 显示页面
        /// </summary>
        public void PageNavigated()
        {

        }

        /// <summary>
        /// 是否需要前向导航
        /// </summary>
        /// <returns></returns>
        public bool RequireNavigateOut()
        {
            // This page never blocks navigation out.
            return true;
        }

        /// <summary>
        /// 是否需要后向导航
        /// </summary>
        /// <returns></returns>
        public bool RequireNavigateIn()
        {
            // This page never blocks navigation in.
            return true;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only the run settings and plate controls are disposed.
            ctrlRunSetting.Dispose();
            ctrlPlate.Dispose();
        }
    }
}
