/*
 * Drives the wizard step where the user assigns targets and samples to the wells of a PCR plate.
 * Page_Loaded binds the page in two passes. After that, selecting wells mirrors the first selected
 * well into one of two target selectors: the quantification selector for Absolute, ComparativeCT
 * and Relative experiments, or the detector/assay selector for every other type. Check, task-type
 * and quantity changes in the visible selector are written into each selected well, spread to
 * other wells carrying the same sample id, and then reported through
 * ExperimentViewModel.OnContentChanged. Samples are created or edited through a dialog and kept in
 * the experiment's shared sample collection, and leaving the page commits any open selector edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Qualero.LineGene.Commons.Rendering;
using Qualero.LineGene.Models;
using Qualero.LineGene.Models.Rendering;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.UI.Commands;
using Qualero.LineGene.View.UI.ViewElements;
using Qualero.LineGene.View.UI.Windows;
using Microsoft.Windows.Controls.Primitives;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Common;

namespace Qualero.LineGene.View.UI.Views
{
    public partial class WizardPlateSettingPage : UserControl, IDisposable
    {
        #region 成员
        // 缓存孔位列表
        private List<WellViewModel> _allWells;
        /// <summary>
        /// 判断Abs与Rq切换后，事件使用情况
        /// </summary>
        bool eventAbsRegisted = false;
        /// <summary>
        /// Guards registerSnpOrRelativeEvents so the detector selector handlers are attached once,
        /// even though initDataSource can run again after an options import; a second subscription
        /// would apply each change twice.
        /// </summary>
        private bool eventRegisted = false;
        /// <summary>
        /// Cleared while a well selection is being mirrored into the selectors; the detector
        /// selector handlers leave the wells untouched while it is false.
        /// </summary>
        private bool targetChangeTrigger = true;
        /// <summary>
        /// 样本资源列表
        /// </summary>
        ObservableCollection<SampleViewModel> SourceSample = new ObservableCollection<SampleViewModel>();
        /// <summary>
        /// Together with _isSecondLoad, this makes Page_Loaded set the data context on the first
        /// Loaded event and bind the data on the next one, and do neither step again afterwards.
        /// </summary>
        private bool _isFristLoad = true;

        /// <summary>
        /// Set by the first Loaded event and cleared again once the binding pass in Page_Loaded has
        /// run.
        /// </summary>
        private bool _isSecondLoad = false;
        #endregion

        #region 构造函数
        /// <summary>
        /// Wires the plate control's selection, tab and paste events and makes the wells editable;
        /// binding waits for Page_Loaded, because initPlateWells reads Data_Context and that is
        /// only assigned there.
        /// </summary>
        public WizardPlateSettingPage(ExperimentViewModel exp)
        {
            InitializeComponent();
            ExperimentViewModel = exp;

            this.ctrlPlate.IsWellEditable = true;
            this.ctrlPlate.OnWellSelectChanged += ctrlPlate_OnWellSelectChanged;
            this.ctrlPlate.EventActive = true;
            this.ctrlPlate.OnTabChanged += ctrlPlate_OnTabChanged;
            this.ctrlPlate.miPaste.Click += miPaste_Click;

            SampleInfoViewModel sampleVM = ExperimentViewModel.SampleInfoViewModel;
            // SourceSample is replaced by the experiment's own sample collection, so adding or
            // removing entries on this page changes the same list the plate control is given as
            // its SampleList in initDataSource.
            SourceSample = sampleVM.Samples;

            // A double-click on the plate grid opens the same sample dialog as the add button and
            // acts on the current selection.
            ctrlPlate.dgPlate.MouseDoubleClick += this.btnAddRange_Click;
        }

        /// <summary>
        /// 是否为相对或绝对
        /// </summary>
        private bool IsAbsoluteOrRelative
        {
            get
            {
                // True for Absolute, ComparativeCT and Relative; every other experiment type,
                // Genotyping included, uses the detector/assay selector and its handlers.
                return ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.Absolute ||
                       ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.ComparativeCT ||
                       ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.Relative;
            }
        }

        /// <summary>
        /// 控制板子是否可以编辑
        /// </summary>
        /// <param name="enable"></param>
        void setPlateEnable(bool enable)
        {
            // Disabling both the target/sample panel and well editing stops changes through the
            // side panel as well as through the plate itself.
            this.gridTargetAndSample.IsEnabled = enable;
            ctrlPlate.IsWellEditable = enable;
        }

        /// <summary>
        /// 控制板子是否可以编辑
        /// </summary>
        /// <param name="doc"></param>
        void controlPlateEnable(PcrDocument doc)
        {
            // The order of the checks matters: a baseline measurement is always locked, and a
            // normal experiment is always editable even while running or after results exist. Only
            // other experiments lock when running or when they have a result.
            if (ExperimentPurpose.IsBaselineMeasurement(doc.Experiment))
            {
                this.setPlateEnable(false);
            }
            else if (ExperimentPurpose.IsNormalExperiment(doc.Experiment))
            {
                this.setPlateEnable(true);
            }
            else if (doc.IsRunning || doc.Experiment.HasResult())
            {
                this.setPlateEnable(false);
            }
            else
            {
                this.setPlateEnable(true);
            }
        }

        /// <summary>
        /// 检查是否可添加targetChannel，主要是检查与passiveDye是否冲突
        /// </summary>
        /// <param name="wvm"></param>
        /// <param name="addChannelIndex"></param>
        /// <returns></returns>
        private bool checkCanAddTarget(WellViewModel wvm, int addChannelIndex)
        {
            // The selector supplies a zero-based channel index, and the comparison uses index + 1.
            // For example, index 2 becomes channel 3; if the passive reference dye sits on channel
            // 3, an error is shown and the target is refused.
            int addChannel = addChannelIndex + 1;
            Experiment expt = ExperimentViewModel.Experiment;
            // With no passive reference dye configured there is nothing to conflict with, so every
            // channel is accepted.
            if (!string.IsNullOrWhiteSpace(expt.Properties.PassiveReferenceDyeName))
            {
                if (addChannel == expt.Dyes.GetChannelByDye(expt.Properties.PassiveReferenceDyeName))
                {
                    MsgBox.ShowError(string.Format(I18nHelper.GetMessage("SetupView.SetupPlate.ChannelXHasBeUsedAsPassiveReference"), addChannel));
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// 检查样本样本源是否可添加
        /// </summary>
        /// <param name="ssvm"></param>
        /// <returns></returns>
        private bool checkSampleCanAdd(SampleSelectViewModel ssvm)
        {
            // Both checks report the same message. The first compares targets within the
            // selection; the second compares the selection against the wells already holding the
            // given sample.
            string noti = I18nHelper.GetMessage("SetupView.SetupPlate.SameTargetCannotSetDifferentTask");

            if (!checkAssayTaskTypeIsSame())
            {
                MsgBox.ShowError(noti);
                return false;
            }
            else if (!checkUnselectedDetectorTaskIsSameWithSelected(ssvm))
            {
                MsgBox.ShowError(noti);
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// 检查相对和绝对要求下面相同分类的任务类型是否相同
        /// </summary>
        /// <returns></returns>
        private bool checkUnselectedDetectorTaskIsSameWithSelected(SampleSelectViewModel ssvm)
        {
            // Collects the targets of every plate well carrying this sample id, selected wells
            // included, as the reference set that the selection's targets must agree with.
            List<TargetSelectViewModel> allTargets = this.allWells.Where(w => w.Targets.Count > 0 && w.SampleId == ssvm.SampleId).SelectMany(wt => wt.Targets).ToList();
            if (allTargets.Count > 0)
            {
                foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                {
                    if (well.Targets.Count > 0)
                    {
                        foreach (TargetSelectViewModel target in well.Targets)
                        {
                            // Targets match on name plus channel, and only the first match in
                            // allWells is compared.
                            TargetSelectViewModel currentTarget = allTargets.FirstOrDefault(w => w.TargetName == target.TargetName && w.Channel == target.Channel);
                            if (currentTarget != null)
                            {
                                // A conflict is a different task type or, for two AS targets of
                                // the same assay, a different quantity; for instance, two AS
                                // entries of one target at 100 and 1000 fail.
                                if (currentTarget.TaskType != target.TaskType || (target.TaskType == AssayTaskType.AS && target.AssayName == currentTarget.AssayName && currentTarget.Quantity != target.Quantity))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 检查Detector选中的Assay下的任务类型是否相同,不考虑NoSample等特殊任务类型
        /// </summary>
        /// <returns></returns>
        private bool checkAssayTaskTypeIsSame()
        {
            // The first target seen for each name and channel across the selected wells becomes
            // the reference that later occurrences must match.
            List<TargetSelectViewModel> assayTargets = new List<TargetSelectViewModel>();
            foreach (WellViewModel well in this.ctrlPlate.SelectCell)
            {
                if (well.Targets.Count > 0)
                {
                    foreach (TargetSelectViewModel target in well.Targets)
                    {
                        TargetSelectViewModel absTarget = assayTargets.FirstOrDefault(t => t.TargetName == target.TargetName && t.Channel == target.Channel);
                        if (absTarget == null)
                        {
                            assayTargets.Add(target);
                        }
                        else
                        {
                            if (absTarget.TaskType != target.TaskType)
                            {
                                return false;
                            }
                            else if (target.TaskType == AssayTaskType.AS && target.AssayName == absTarget.AssayName && target.Quantity != absTarget.Quantity)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
        #endregion
        #region 绘制方法
        /// <summary>
        /// 页面装载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // This block sits before the first-load block, so it is skipped on the very first
            // Loaded event and runs on the next one, after the data context has been set.
            if (_isSecondLoad)
            {
                // The selectors are bound here before selectFirstWell, whose selection change
                // reads their detector lists.
                this.initDataSource();
                this.initPlateWells();
                this.ctrlPlate.SetPlateAsRenderSize();
                this.ctrlPlate.selectFirstWell();
                _isSecondLoad = !_isSecondLoad;
                if (this.ctrlPlate.plateViewModel != null)
                {
                    // Hooks the plate's resize handler onto the cells of the first two rows and
                    // eight columns; a cell that getCell does not return is skipped.
                    for (int column = 0; column < 8; column++)
                    {
                        for (int row = 0; row < 2; row++)
                        {
                            Microsoft.Windows.Controls.DataGridCell cell = this.ctrlPlate.getCell(row, column);
                            if (cell != null)
                            {
                                cell.SizeChanged += this.ctrlPlate.dg_SizeChanged;
                            }
                        }
                    }
                }
            }

            if (_isFristLoad)
            {
                // The page's data context is the PlateSettingViewModel the experiment view model
                // holds under that type's full name; initPlateWells casts it back.
                this.Data_Context = ExperimentViewModel.Get(typeof(PlateSettingViewModel).FullName);

                this._isFristLoad = !_isFristLoad;

                _isSecondLoad = !_isSecondLoad;
            }

            // The target selector is usable only when at least one well is selected, since its
            // handlers write into the selection.
            if (this.ctrlPlate.SelectCell == null || this.ctrlPlate.SelectCell.Count == 0)
            {
                this.TargetSelectCtrl.IsEnabled = false;
            }
            else
            {
                this.TargetSelectCtrl.IsEnabled = true;
            }
        }

        /// <summary>
        /// 初始化FluorescentPlate
        /// </summary>
        private void initPlateWells()
        {
            // In pad simple mode, the plate's wells are refilled from the pad layout in reading
            // order: pad cells are walked left to right, moving to the next pad row after
            // padwells.ColumnCount cells.
            PlateViewModel wells = (this.Data_Context as PlateSettingViewModel).Wells;
            if (AppHelper.IsPadSimpleMode)
            {
                PadPlateViewModel padwells = (this.Data_Context as PlateSettingViewModel).PadWells;
                //获得列ROW
                int wellRow = 0;
                int wellCol = 0;
                for (int i = 0; i < wells.RowCount; i++)
                {
                    for (int j = 0; j < wells.ColumnCount; j++)
                    {

                        // Example: with a 2 × 8 plate and a 4-column pad layout, plate row 0 takes
                        // pad rows 0 and 1, and plate row 1 takes pad rows 2 and 3; the pad layout
                        // must hold at least as many cells as the plate.
                        wells[i].RowWells[j] = padwells[wellRow].RowWells[wellCol];
                        wellCol++;
                        if (wellCol % padwells.ColumnCount == 0)
                        {
                            wellCol = 0;
                            wellRow++;
                        }
                    }
                }
            }
            // Binding happens after any pad remapping, so the plate control shows the remapped
            // wells.
            this.ctrlPlate.InitDataBind(wells);
        }
        #endregion
        #region 界面方法

        /// <summary>
        /// 样本样本源选择后，按照顺序染色，相当于应用某个染色方案
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SampleSelectCtrl_Checked(object sender, RoutedEventArgs e)
        {
            if (this.targetChangeTrigger)
            {
            }
        }

        /// <summary>
        /// 缓存孔位列表
        /// </summary>
        private List<WellViewModel> allWells
        {
            get
            {
                if (_allWells == null)
                {
                    // Fetched from the plate control on first use and then kept; the field is
                    // never reset, so the first list reference is used for the page's lifetime.
                    _allWells = this.ctrlPlate.WellViewModelList;
                }
                return _allWells;
            }
        }

        /// <summary>
        /// 更新target
        /// </summary>
        /// <param name="currentTarget">当前编辑的Target</param>

        private void updataeTargetsWithSameSampleId(TargetSelectViewModel currentTarget)
        {
            // A well without a sample id has no group to keep consistent, so nothing is
            // propagated.
            if (string.IsNullOrEmpty(currentTarget.Well.SampleId))
            {
                return;
            }
            else
            {
                foreach (WellViewModel wellVM in allWells)
                {
                    // The edited well itself is skipped; only the other wells of the same sample
                    // are updated.
                    if (wellVM.WellIndex == currentTarget.Well.WellIndex)
                    {
                        continue;
                    }
                    else
                    {
                        if (wellVM.SampleId == currentTarget.Well.SampleId)
                        {
                            foreach (TargetSelectViewModel target in wellVM.Targets)
                            {
                                if (currentTarget.TargetName == target.TargetName && currentTarget.Channel == target.Channel)
                                {
                                    // The task type is copied to every same-name, same-channel
                                    // target of the sample. Quantity is copied only when the assay
                                    // name also matches and the copied task is AS, so non-AS
                                    // targets keep their own quantity.
                                    target.TaskType = currentTarget.TaskType;
                                    if (currentTarget.AssayName == target.AssayName)
                                    {
                                        if (target.TaskType == AssayTaskType.AS)
                                        {
                                            target.Quantity = currentTarget.Quantity;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取某个Well中拥有指定targetName的wellViewModel
        /// </summary>
        /// <param name="currentWellIdx">当前正在处理的Well</param>
        /// <param name="targetName">Target名称</param>
        /// <param name="sampleId">样本样本源编号</param>
        /// <returns></returns>
        private WellViewModel getFirstWellWithSameSampleIdAndTarget(int currentWellIdx, string targetName, string sampleId)
        {
            // An empty target name or sample id yields null instead of a search.
            if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(sampleId))
            {
                return null;
            }
            else
            {
                // Only each well's first target is compared with the name, so a well whose
                // matching target is not at position 0 is not found.
                return this.allWells.FirstOrDefault(w => w.WellIndex != currentWellIdx && w.SampleId == sampleId && w.Targets.Count > 0 && w.Targets[0].TargetName == targetName);
            }
        }
        /// <summary>
        /// 获取某个Well中拥有指定targetName的wellViewModels
        /// </summary>
        /// <param name="currentWellIdx">当前正在处理的Well</param>
        /// <param name="targetName">Target名称</param>
        /// <param name="sampleId">样本样本源编号</param>
        /// <returns></returns>
        private List<WellViewModel> getAllWellWithSameSampleIdAndTarget(int currentWellIdx, string targetName, string sampleId)
        {
            // Same filter as getFirstWellWithSameSampleIdAndTarget, but it returns every match;
            // when either key is empty the caller gets null, not an empty list.
            if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(sampleId))
            {
                return null;
            }
            else
            {
                // Like the single-well lookup, this matches on Targets[0] only.
                return this.allWells.Where(w => w.WellIndex != currentWellIdx && w.SampleId == sampleId && w.Targets.Count > 0 && w.Targets[0].TargetName == targetName).ToList();
            }
        }

        /// <summary>
        /// ctrlPlate选中事件改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ctrlPlate_OnWellSelectChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            //列表选中多个
            if (this.ctrlPlate.SelectCell == null || this.ctrlPlate.SelectCell.Count == 0)
            {
                this.TargetSelectCtrl.IsEnabled = false;
            }
            else
            {
                this.TargetSelectCtrl.IsEnabled = true;
            }
            // Only the first selected well drives what the selector shows; the other selected
            // wells are not consulted when mirroring.
            WellViewModel firstWell = this.ctrlPlate.SelectCell == null ? null : this.ctrlPlate.SelectCell.FirstOrDefault();
            if (firstWell == null)
            {
                return;
            }
            // The detector selector handlers check this flag, so the check-box and task updates
            // made while mirroring the well into the selector are not written back into the wells.
            this.targetChangeTrigger = false;

            // This branch follows the same split as initDataSource, so the selector updated is the
            // one that is visible.
            if (!this.IsAbsoluteOrRelative)
            {
                this.onWellSelectedWhenSnp();
            }
            else
            {
                this.onWellSelectedWhenAbsAndRq();
            }
            // Handlers run again only after the sync.
            this.targetChangeTrigger = true;
        }

        /// <summary>
        /// Tab页选项卡改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ctrlPlate_OnTabChanged(object sender, EventArgs e)
        {
            // The quantification selector can be edited only while the plate control shows its
            // first tab.
            TabControl tab = (TabControl)sender;
            this.ctrlTargetSelect4Absolute.IsEnabled = tab.SelectedIndex == 0;
        }

        /// <summary>
        /// 设置面板中内容改变，修改外部范围，设置是否可以编辑
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void BaseDocument_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of IsRunning re-evaluates the edit state; other property changes are
            // ignored.
            if (e.PropertyName == "IsRunning")
            {
                PcrDocument document = sender as PcrDocument;
                this.controlPlateEnable(document);
            }
        }

        /// <summary>
        /// 靶标expander展开/折叠事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void expTarget_Expanded(object sender, RoutedEventArgs e)
        {
            this.setAuto();
        }

        /// <summary>
        /// 样本样本源信息expander
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void expSampleInfo_Expanded(object sender, RoutedEventArgs e)
        {
            this.setAuto();
        }

        /// <summary>
        /// 靶标expander展开/折叠事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void expTarget_Collapsed(object sender, RoutedEventArgs e)
        {
            this.setAuto();
        }

        /// <summary>
        /// 样本样本源信息expander
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void expSampleInfo_Collapsed(object sender, RoutedEventArgs e)
        {
            this.setAuto();
        }

        /// <summary>
        /// 设置
        /// </summary>
        private void setAuto()
        {

        }

        private IEnumerable<ColumnDef> SampleColumns
        {
            get
            {
                return ExperimentViewModel.Experiment.ColumnSetting.GetSampleColumns();
            }
        }

        /// <summary>
        /// 初始化ComboBox
        /// </summary>
        private void initSampleColComboBox()
        {
            // Builds a map from column name to localized name for the user-visible sample columns,
            // leaving out the SampleId and Color system columns; a repeated column name would make
            // Dictionary.Add throw.
            Dictionary<string, string> allCols = new Dictionary<string, string>();
            foreach (ColumnDef col in this.SampleColumns)
            {
                //Ingore system column
                if (col.Name == KnownColumns.SampleId || col.Name == KnownColumns.Color)
                {
                    continue;
                }
                else
                {
                     allCols.Add(col.Name, col.GetLocalizedName());
                }
            }

        }

        /// <summary>
        /// 切换样本名称显示列
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmbDisplayCols_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires when the selection is only cleared; then nothing was
            // added and there is nothing to apply.
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            // Items are column-name/localized-name pairs, so the key is the column name; it is
            // applied to the plate and stored in the experiment's view state so the choice is
            // kept.
            string s = ((KeyValuePair<string, string>)e.AddedItems[0]).Key;
            ctrlPlate.DisplayColumn = s;
            ViewStateHelper.SetPlateSampleColumnName(ExperimentViewModel.Experiment.ViewState, s);
        }
       
        #endregion

        #region 靶标选择（绝对/相对定量）

        /// <summary>
        /// 注册绝对/相对定量靶标选择事件
        /// </summary>
        private void registerAbsEvents()
        {
            // The flag makes this idempotent, so repeated initDataSource calls do not attach the
            // three handlers again.
            if (!eventAbsRegisted)
            {
                this.ctrlTargetSelect4Absolute.OnTargetCheckChanged += ctrlTargetSelect4Absolute_OnTargetCheckChanged;
                this.ctrlTargetSelect4Absolute.OnTargetQuantityChanged += ctrlTargetSelect4Absolute_OnTargetQuantityChanged;
                this.ctrlTargetSelect4Absolute.OnTargetTaskChanged += ctrlTargetSelect4Absolute_OnTargetTaskChanged;
                eventAbsRegisted = true;
            }
        }

        /// <summary>
        /// 任务类型改变
        /// </summary>
        /// <param name="changedTarget"></param>
        private void ctrlTargetSelect4Absolute_OnTargetTaskChanged(TargetSelectViewModel changedTarget)
        {
            // Applies the new task type to the matching detector-and-assay target in each selected
            // well, not just in the well the selector is showing.
            foreach (WellViewModel well in this.ctrlPlate.SelectCell)
            {
                foreach (TargetSelectViewModel target in well.Targets)
                {
                    if (target.DetectorViewModel.Detector.Name == changedTarget.DetectorViewModel.Detector.Name && target.DetectorViewModel.Assay.AreEqual(changedTarget.DetectorViewModel.Assay))
                    {
                        this.ctrlTargetSelect4Absolute.setItemTaskType(target, changedTarget.TaskType);
                        // Leaving AS clears the quantity to 0. Entering AS with a quantity of 0 or
                        // less, or one already at the default, sets
                        // ConcentrationHelper.DefaultStandardConcentration; for example, switching
                        // a target at 0 to AS shows the default.
                        if (changedTarget.TaskType != AssayTaskType.AS)
                        {
                            this.ctrlTargetSelect4Absolute.setItemQuantity(target, 0);
                            changedTarget.Quantity = 0;
                        }
                        else if (changedTarget.Quantity <= 0 || changedTarget.Quantity == ConcentrationHelper.DefaultStandardConcentration)
                        {
                            changedTarget.Quantity = ConcentrationHelper.DefaultStandardConcentration;
                            this.ctrlTargetSelect4Absolute.setItemQuantity(target, ConcentrationHelper.DefaultStandardConcentration);
                        }
                        // Then spreads the task type, and the quantity for AS, to the same target
                        // in other wells of the same sample.
                        this.updataeTargetsWithSameSampleId(target);
                    }
                }
            }
            // Raised once, after all wells are updated, so the experiment is marked as changed.
            ExperimentViewModel.OnContentChanged();
        }

        /// <summary>
        /// 浓度改变
        /// </summary>
        /// <param name="changedTarget"></param>
        private void ctrlTargetSelect4Absolute_OnTargetQuantityChanged(TargetSelectViewModel changedTarget)
        {
            foreach (WellViewModel well in this.ctrlPlate.SelectCell)
            {
                foreach (TargetSelectViewModel target in well.Targets)
                {
                    if (target.DetectorViewModel.Detector.Name == changedTarget.DetectorViewModel.Detector.Name && target.DetectorViewModel.Assay.AreEqual(changedTarget.DetectorViewModel.Assay))
                    {
                        // The quantity is pushed through the selector item for each matching
                        // target in the selection and then propagated by sample id, as in the
                        // task-type handler.
                        this.ctrlTargetSelect4Absolute.setItemQuantity(target, changedTarget.Quantity);
                        this.updataeTargetsWithSameSampleId(target);
                    }
                }
            }
            ExperimentViewModel.OnContentChanged();
        }

        /// <summary>
        /// 靶标选中状态改变
        /// </summary>
        /// <param name="changedTarget"></param>
        private void ctrlTargetSelect4Absolute_OnTargetCheckChanged(TargetSelectViewModel changedTarget)
        {
            foreach (WellViewModel well in this.ctrlPlate.SelectCell)
            {
                // Looked up before any channel clearing, so the ComparativeCT branch knows whether
                // this target name is already in the well.
                TargetSelectViewModel sameNameTarget = well.Targets.FirstOrDefault(x => x.TargetName == changedTarget.TargetName);
                // In absolute quantification (and genotyping) mode, any target on the same channel
                // is cleared from the well before the toggled one is processed. Each channel
                // therefore holds at most one target. Relative (ComparativeCT) is handled below.
                if (ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.Absolute ||
                    ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.Genotyping)
                {
                    if (well.Targets.Count > 0)
                    {
                        foreach (TargetSelectViewModel target in well.Targets)
                        {
                            if (target.Channel == changedTarget.Channel)
                            {
                                // The evicted target is also unchecked and reset in the selector,
                                // so the list stays in step with the well.
                                this.clearSelectTargets(this.ctrlTargetSelect4Absolute.DetectorList, this.ctrlTargetSelect4Absolute.DetectorList.Where(x => x.TargetName == target.TargetName && x.Channel == target.Channel).ToArray());
                                well.Targets.Remove(target);
                                // The break is required straight after the removal, because the
                                // foreach is still enumerating well.Targets.
                                break;
                            }
                        }
                    }
                }
                else if (ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.ComparativeCT)
                {
                    // ComparativeCT evicts the same-channel target only when a new name is being
                    // checked in; unchecking, or re-checking a name already present, leaves other
                    // targets alone. Unlike the absolute branch, the selector items reset here
                    // match by name only.
                    if (changedTarget.IsChecked == true && sameNameTarget == null)
                    {
                        foreach (TargetSelectViewModel target in well.Targets)
                        {
                            if (target.Channel == changedTarget.Channel)
                            {
                                this.clearSelectTargets(this.ctrlTargetSelect4Absolute.DetectorList, this.ctrlTargetSelect4Absolute.DetectorList.Where(x => x.TargetName == target.TargetName).ToArray());
                                well.Targets.Remove(target);
                                break;
                            }
                        }
                    }
                }

                DetectorDisplayViewModels ddvm = changedTarget.DetectorViewModel;
                // The target counts as present when both name and dye match the toggled detector's
                // assay.
                TargetSelectViewModel existTarget = well.Targets.FirstOrDefault(x => x.TargetName == ddvm.Assay.Detector.Name && x.DyeName == ddvm.Assay.DyeName);
                if (changedTarget.IsChecked == true && existTarget == null)
                {
                    // The passive reference check runs per well; if it refuses, the selector item
                    // is unchecked again.
                    if (this.checkCanAddTarget(well, ddvm.Assay.ChannelIndex))
                    {
                        TargetSelectViewModel newTarget = this.createTsvmRqAndAbs(well, changedTarget);
                        well.Targets.Add(newTarget);
                        // If the new target inherited a different task type from a same-sample
                        // well, the selector is updated to show it, including its quantity when
                        // that type is AS.
                        if (changedTarget.TaskType != newTarget.TaskType)
                        {
                            this.ctrlTargetSelect4Absolute.setItemTaskType(changedTarget, newTarget.TaskType);
                            if (newTarget.TaskType == AssayTaskType.AS)
                            {
                                this.ctrlTargetSelect4Absolute.setItemQuantity(changedTarget, newTarget.Quantity);
                            }
                        }
                    }
                    else
                    {
                        changedTarget.IsChecked = false;
                    }
                }
                else if (changedTarget.IsChecked == false && existTarget != null)
                {
                    well.Targets.Remove(existTarget);
                    // Unchecking removes the target from the well and resets the selector quantity
                    // to 0.
                    this.ctrlTargetSelect4Absolute.setItemQuantity(changedTarget, 0);
                }
            }
            ExperimentViewModel.OnContentChanged();
        }

        /// <summary>
        /// 创建绝对/相对定量的孔位靶标
        /// </summary>
        /// <param name="wvm"></param>
        /// <param name="changedTarget"></param>
        /// <returns></returns>
        private TargetSelectViewModel createTsvmRqAndAbs(WellViewModel wvm, TargetSelectViewModel changedTarget)
        {
            // The clone is bound to this well. Its task type and quantity are then taken from the
            // first same-channel target in other wells of the same sample whose first target has
            // this name.
            TargetSelectViewModel newTarget = changedTarget.Clone(wvm);
            newTarget.Well = wvm;
            bool found = false;
            if (!string.IsNullOrEmpty(wvm.SampleId))
            {
                List<WellViewModel> sameWells = this.getAllWellWithSameSampleIdAndTarget(wvm.WellIndex, changedTarget.TargetName, wvm.SampleId);
                if (sameWells.Count > 0)
                {
                    IEnumerable<TargetSelectViewModel> sameTargets = sameWells.SelectMany(w => w.Targets.Where(t => t.Channel == changedTarget.Channel));
                    if (sameTargets.Count() > 0)
                    {
                        newTarget.TaskType = sameTargets.First().TaskType;
                        newTarget.Quantity = sameTargets.First().Quantity;
                        found = true;
                    }
                }
            }
            // Without a same-sample match, the new target starts as Unknown with quantity 0.
            if (!found)
            {
                newTarget.Quantity = 0;
                newTarget.TaskType = AssayTaskType.Unknown;
            }
            return newTarget;
        }

        /// <summary>
        /// 清除靶标选中状态
        /// </summary>
        /// <param name="list"></param>
        /// <param name="targets"></param>
        private void clearSelectTargets(ObservableCollection<TargetSelectViewModel> list, params TargetSelectViewModel[] targets)
        {
            // Each given target is unchecked and reset to task None and quantity 0 in the
            // quantification selector; a null array does nothing.
            if (targets == null)
            {
                return;
            }
            foreach (TargetSelectViewModel target in targets)
            {
                this.ctrlTargetSelect4Absolute.setItemCheckStatus(target, false);
                this.ctrlTargetSelect4Absolute.setItemTaskType(target, AssayTaskType.None);
                this.ctrlTargetSelect4Absolute.setItemQuantity(target, 0);
            }
        }

        /// <summary>
        /// 绝对/相对定量时孔位选中
        /// </summary>
        private void onWellSelectedWhenAbsAndRq()
        {
            // Each selector entry is matched to the first well's targets by detector name and
            // assay. Absent entries are reset; present ones are checked and show the well's task
            // type and, only for AS, its quantity.
            WellViewModel firstWell = this.ctrlPlate.SelectCell.FirstOrDefault();
            foreach (TargetSelectViewModel targetSelect in this.ctrlTargetSelect4Absolute.DetectorList)
            {
                TargetSelectViewModel wellTarget = firstWell.Targets.FirstOrDefault(t => t.DetectorViewModel.Detector.Name == targetSelect.DetectorViewModel.Detector.Name && t.DetectorViewModel.Assay.AreEqual(targetSelect.DetectorViewModel.Assay));
                if (wellTarget == null)
                {
                    this.ctrlTargetSelect4Absolute.setItemTaskType(targetSelect, AssayTaskType.None);
                    this.ctrlTargetSelect4Absolute.setItemQuantity(targetSelect, 0);
                    this.ctrlTargetSelect4Absolute.setItemCheckStatus(targetSelect, false);
                }
                else
                {
                    this.ctrlTargetSelect4Absolute.setItemCheckStatus(targetSelect, true);
                    this.ctrlTargetSelect4Absolute.setItemTaskType(targetSelect, wellTarget.TaskType);
                    if (wellTarget.TaskType == AssayTaskType.AS)
                    {
                        this.ctrlTargetSelect4Absolute.setItemQuantity(targetSelect, wellTarget.Quantity);
                    }
                    else
                    {
                        this.ctrlTargetSelect4Absolute.setItemQuantity(targetSelect, 0);
                    }
                }
            }
        }

        #endregion

        #region 靶标选择（SNP）

        /// <summary>
        /// 注册SNP靶标选择事件
        /// </summary>
        private void registerSnpOrRelativeEvents()
        {
            if (!eventRegisted)
            {
                // Attached at most once, guarded by eventRegisted.
                this.TargetSelectCtrl.OnTargetCheckChanged += TargetSelectCtrl_OnTargetCheckChanged;
                this.TargetSelectCtrl.OnTargetTaskChanged += TargetSelectCtrl_OnTargetTaskChanged;
                this.TargetSelectCtrl.OnTargetQuantityChanged += TargetSelectCtrl_OnTargetQuantityChanged;
                eventRegisted = true;
            }
        }

        /// <summary>
        /// Detector选中状态改变
        /// </summary>
        /// <param name="changedTarget"></param>
        private void TargetSelectCtrl_OnTargetCheckChanged(DetectorSelectViewModel changedTarget)
        {
            if (this.targetChangeTrigger)
            {
                // Unchecking a detector also resets its task type to None.
                if (changedTarget.IsChecked == false && changedTarget.TaskType != AssayTaskType.None)
                {
                    this.TargetSelectCtrl.SetItemType(changedTarget, AssayTaskType.None);
                }
                if (changedTarget.IsChecked == true)
                {
                    // On check, the task type comes from the detector attached to the first
                    // checked assay. None is promoted to Unknown so the checked detector is not
                    // left at None, and AS also carries the stored quantity into the selector.
                    DetectorSelectViewModel checkedDetector = changedTarget.AssayList.First(a => a.IsChecked).DetectorSelectViewModel;
                    AssayTaskType taskType = checkedDetector.TaskType;
                    if (taskType == AssayTaskType.None)
                    {
                        taskType = AssayTaskType.Unknown;
                    }
                    this.TargetSelectCtrl.SetItemType(changedTarget, taskType);
                    if (taskType == AssayTaskType.AS)
                    {
                        this.TargetSelectCtrl.SetItemQuantity(changedTarget, checkedDetector.Quantity);
                    }
                }
                foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                {
                    foreach (AssaySelectViewModel assay in changedTarget.AssayList)
                    {
                        // Each assay of the detector is reconciled separately in every selected
                        // well: a checked but absent assay is added, and an unchecked but present
                        // one is removed.
                        TargetSelectViewModel existTarget = well.Targets.FirstOrDefault(x => x.TargetName == assay.Assay.Detector.Name && x.DyeName == assay.Assay.Assay.DyeName);
                        if (assay.IsChecked && existTarget == null)
                        {
                            // Before adding, every target of a different detector whose assays
                            // share a channel index with this detector's assays is removed from
                            // the well, and that detector is unchecked if it was checked or partly
                            // checked. The i-- keeps the index on the element that moved into the
                            // freed slot.
                            for (int i = 0; i < well.Targets.Count; i++)
                            {
                                TargetSelectViewModel target = well.Targets[i];
                                bool sameChannel = false;
                                foreach (Assay detectorAssay in target.DetectorViewModel.Detector.Assays)
                                {
                                    // sameChannel compares against all assays of the new detector,
                                    // not only the assay being checked.
                                    if (assay.DetectorSelectViewModel.Detector.Assays.Any(x => x.ChannelIndex == detectorAssay.ChannelIndex))
                                    {
                                        sameChannel = true;
                                    }
                                }
                                if (!target.DetectorViewModel.Detector.AreEqual(assay.DetectorSelectViewModel.Detector) && sameChannel)
                                {
                                    DetectorSelectViewModel otherDetector = this.TargetSelectCtrl.DetectorList.First(d => d.Detector.AreEqual(target.DetectorViewModel.Detector));
                                    if (otherDetector.IsChecked == true || !otherDetector.IsChecked.HasValue)
                                    {
                                        this.TargetSelectCtrl.SetItemCheckStatus(otherDetector, false);
                                        this.TargetSelectCtrl.SetItemType(otherDetector, AssayTaskType.None);
                                    }
                                    well.Targets.Remove(target);
                                    i--;
                                }
                            }
                            // The passive reference check comes after the channel clearing. A
                            // refusal unchecks this assay, and the detector as well once none of
                            // its assays is still checked.
                            if (this.checkCanAddTarget(well, assay.Assay.Assay.ChannelIndex))
                            {
                                TargetSelectViewModel newTarget = this.createTsvm(well, changedTarget, assay);
                                well.Targets.Add(newTarget);
                                if (changedTarget.TaskType != newTarget.TaskType)
                                {
                                    this.TargetSelectCtrl.SetItemType(changedTarget, newTarget.TaskType);
                                    if (newTarget.TaskType == AssayTaskType.AS)
                                    {
                                        this.TargetSelectCtrl.SetItemQuantity(changedTarget, newTarget.Quantity);
                                    }
                                }
                            }
                            else
                            {
                                assay.IsChecked = false;
                                if (changedTarget.AssayList.All(a => !a.IsChecked))
                                {
                                    changedTarget.IsChecked = false;
                                }
                            }
                        }
                        else if (!assay.IsChecked && existTarget != null)
                        {
                            well.Targets.Remove(existTarget);
                        }
                    }
                }
            }
            // Unlike the work above, this call is not guarded by targetChangeTrigger and runs for
            // every check event.
            ExperimentViewModel.OnContentChanged();
        }

        /// <summary>
        /// Detector任务类型改变
        /// </summary>
        /// <param name="changedTarget"></param>
        private void TargetSelectCtrl_OnTargetTaskChanged(DetectorSelectViewModel changedTarget)
        {
            if (this.targetChangeTrigger)
            {
                foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                {
                    foreach (TargetSelectViewModel target in well.Targets)
                    {
                        // Every target of the changed detector in the selected wells takes the new
                        // task type, which is then spread to the same-sample wells.
                        if (target.DetectorViewModel.Detector == changedTarget.Detector)
                        {
                            target.TaskType = changedTarget.TaskType;
                            this.updataeTargetsWithSameSampleId(target);
                        }
                    }
                }
            }
            ExperimentViewModel.OnContentChanged();
        }

        /// <summary>
        /// Detector浓度改变
        /// </summary>
        /// <param name="changedTarget"></param>
        private void TargetSelectCtrl_OnTargetQuantityChanged(DetectorSelectViewModel changedTarget)
        {
            if (this.targetChangeTrigger)
            {
                foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                {
                    foreach (TargetSelectViewModel target in well.Targets)
                    {
                        if (target.DetectorViewModel.Detector == changedTarget.Detector)
                        {
                            // Every target of the changed detector in the selected wells takes the
                            // new quantity, which is then spread to the same-sample wells.
                            target.Quantity = changedTarget.Quantity;
                            this.updataeTargetsWithSameSampleId(target);
                        }
                    }
                }
            }
            ExperimentViewModel.OnContentChanged();
        }

        /// <summary>
        /// SNP时孔位选中
        /// </summary>
        private void onWellSelectedWhenSnp()
        {
            // A detector's check state reflects how many of its assays the first selected well
            // holds: none gives unchecked with task None, all gives checked, and some gives the
            // indeterminate state. For example, a detector with two assays of which the well holds
            // one shows as partly checked.
            WellViewModel firstWell = this.ctrlPlate.SelectCell.FirstOrDefault();
            foreach (DetectorSelectViewModel targetSelect in this.TargetSelectCtrl.DetectorList)
            {
                int checkedCount = 0;
                foreach (AssaySelectViewModel item in targetSelect.AssayList)
                {
                    TargetSelectViewModel wellTarget = firstWell.Targets.FirstOrDefault(t => t.DetectorViewModel.Detector.Name == item.Assay.Detector.Name && t.DetectorViewModel.Assay.AreEqual(item.Assay.Assay));
                    item.IsChecked = wellTarget != null;
                    if (wellTarget != null)
                    {
                        checkedCount++;
                    }
                }
                // The task type shown comes from the well's first target for this detector.
                TargetSelectViewModel detectorTarget = firstWell.Targets.FirstOrDefault(t => t.DetectorViewModel.Detector.AreEqual(targetSelect.Detector));
                if (checkedCount == 0)
                {
                    this.TargetSelectCtrl.SetItemCheckStatus(targetSelect, false);
                    this.TargetSelectCtrl.SetTaskType(targetSelect, AssayTaskType.None);
                }
                else if (checkedCount == targetSelect.AssayList.Count)
                {
                    this.TargetSelectCtrl.SetItemCheckStatus(targetSelect, true);
                }
                else
                {
                    this.TargetSelectCtrl.SetItemCheckStatus(targetSelect, null);
                }
                // An empty well resets every detector's task type; otherwise only detectors with
                // at least one assay present take a type from the well.
                if (firstWell.Targets.Count == 0)
                {
                    this.TargetSelectCtrl.SetTaskType(targetSelect, AssayTaskType.None);
                }
                else if (checkedCount > 0)
                {
                    if (detectorTarget == null)
                    {
                        this.TargetSelectCtrl.SetTaskType(targetSelect, AssayTaskType.None);
                    }
                    else
                    {
                        this.TargetSelectCtrl.SetTaskType(targetSelect, detectorTarget.TaskType);
                    }
                }
                if (targetSelect.TaskType == AssayTaskType.AS)
                {
                    targetSelect.Quantity = detectorTarget.Quantity;
                }
            }
        }

        /// <summary>
        /// 创建SNP的孔位靶标
        /// </summary>
        /// <param name="wvm"></param>
        /// <param name="dsvm"></param>
        /// <param name="asvm"></param>
        /// <returns></returns>
        private TargetSelectViewModel createTsvm(WellViewModel wvm, DetectorSelectViewModel dsvm, AssaySelectViewModel asvm)
        {
            // Task type and quantity are inherited from the first target of the first other well
            // with the same sample whose first target is this detector; otherwise they are Unknown
            // and 0.
            TargetSelectViewModel newTarget = new TargetSelectViewModel(asvm.Assay);
            newTarget.Well = wvm;
            bool found = false;
            if (!string.IsNullOrEmpty(wvm.SampleId))
            {
                WellViewModel sameWell = this.getFirstWellWithSameSampleIdAndTarget(wvm.WellIndex, dsvm.DetectorName, wvm.SampleId);
                if (sameWell != null)
                {
                    newTarget.TaskType = sameWell.Targets[0].TaskType;
                    newTarget.Quantity = sameWell.Targets[0].Quantity;
                    found = true;
                }
            }
            if (!found)
            {
                newTarget.Quantity = 0;
                newTarget.TaskType = AssayTaskType.Unknown;
            }
            return newTarget;
        }

        #endregion

        #region 样本设置

        private void dgwellInfo_SelectedCellsChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
        }

        private void miPaste_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 根据属性创建样本
        /// </summary>
        /// <param name="exper"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public Sample CreateSample(Experiment exper, Dictionary<string, string> properties)
        {
            // SampleId is mandatory and becomes the sample's key; every other experiment column is
            // copied when present, and dictionary keys that are not experiment columns are
            // ignored.
            if (!properties.ContainsKey(KnownColumns.SampleId))
            {
                throw new ArgumentException(string.Format("Column '{0}' not found.", KnownColumns.SampleId));
            }
            Sample sample = new Sample(properties[KnownColumns.SampleId]);
            foreach (ColumnDef col in exper.ColumnSetting.Columns)
            {
                if (properties.ContainsKey(col.Name) && col.Name != KnownColumns.SampleId)
                {
                    sample.Set(col.Name, properties[col.Name]);
                }
            }
            // The back colour is picked from the sample colour table, preferring the colours used
            // by the fewest existing samples.
            System.Drawing.Color[] usedColors = exper.Samples.Select(x => x.RenderSetting.BackColor).ToArray();
            sample.RenderSetting.BackColor = GetNewColor(ColorTables.SampleColors, usedColors);
            return sample;
        }

        /// <summary>
        /// 选择使用次数最少的颜色
        /// </summary>
        /// <param name="avilableColors"></param>
        /// <param name="usedColors"></param>
        /// <returns></returns>
        private System.Drawing.Color GetNewColor(System.Drawing.Color[] avilableColors, IEnumerable<System.Drawing.Color> usedColors)
        {
            int index = 0;
            // Each weight packs the use count into the high bits and the palette index into the
            // low 16 bits, so the smallest weight is the least-used colour, with ties going to the
            // lowest index. ToArray makes index++ run once per colour. Example: palette A, B, C
            // with A, A, B in use gives weights 131072, 65537 and 2, so C is chosen.
            int[] weights = avilableColors.Select(x => (usedColors.Count(y => x == y) << 16) + index++).ToArray();
            // Masking with 0xFFFF recovers the index; this holds while the palette has fewer than
            // 65536 entries and the use counts stay small enough for the shift.
            return avilableColors[weights.Min() & 0xFFFF];
        }

        /// <summary>
        /// 为选中孔位设置样本
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAddRange_Click(object sender, RoutedEventArgs e)
        {
            // Returns before the dialog is shown when nothing is selected.
            PadSampleInfoWindow sampleWindow = new PadSampleInfoWindow(this.ctrlPlate.SelectCell, ExperimentViewModel.Experiment);
            if (this.ctrlPlate.SelectCell.Count <= 0)
            {
                return;
            }
            if (sampleWindow.ShowDialog() == true)
            {
                Dictionary<string, string> properites = sampleWindow.SetPadSampleProperties(ExperimentViewModel.Experiment);
                if (properites != null)
                {
                    // The id entered in the dialog decides below whether an existing sample is
                    // reused; if the dialog returns no SampleId, it is null, and CreateSample
                    // would throw.
                    string newSampleId = properites.FirstOrDefault(x => x.Key == KnownColumns.SampleId).Value;
                    SampleViewModel sampleVM = null;
                    bool isExisting = false;
                    // isExisting becomes true when the id is already in the sample list, but it is
                    // forced back to false if any selected well's sample id differs from the
                    // list's first sample.
                    if (SourceSample != null && SourceSample.Count > 0)
                    {
                        string firstSampleId = SourceSample[0].SampleId;
                        foreach (SampleViewModel source in SourceSample)
                        {
                            if (source.SampleId == newSampleId)
                            {
                                isExisting = true;
                            }
                        }
                        foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                        {
                            if (well.SampleId != firstSampleId)
                            {
                                isExisting = false;
                            }
                        }
                    }

                    // A new sample is created when some selected well has no sample, or the
                    // selection spans different samples, and isExisting did not hold.
                    if ((this.ctrlPlate.SelectCell.FirstOrDefault(s => s.Sample == null) != null ||
                         this.ctrlPlate.SelectCell.FirstOrDefault(s => s.SampleId != this.ctrlPlate.SelectCell[0].SampleId) != null) && !isExisting)
                    {
                        if (SourceSample != null && SourceSample.Count > 0)
                        {
                            // The list entry with the new id is dropped, and so is every sample
                            // whose plate wells all lie inside the selection, since those wells
                            // are about to be reassigned.
                            SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == newSampleId));
                            foreach (Well well in ExperimentViewModel.Experiment.Plate.Wells)
                            {
                                if (well.SampleId != null)
                                {
                                    // Example: if sample S occupies three plate wells and all
                                    // three are selected, S is removed; if only two are selected,
                                    // it stays.
                                    if (this.ctrlPlate.SelectCell.Count(x => x.SampleId == well.SampleId) == ExperimentViewModel.Experiment.Plate.Wells.Count(x => x.SampleId == well.SampleId))
                                    {
                                        SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == well.SampleId));
                                    }
                                }
                            }
                        }
                        // The sample is built from the dialog properties, added to the list and
                        // assigned to every selected well.
                        Sample newSample = CreateSample(ExperimentViewModel.Experiment, properites);
                        sampleVM = new SampleViewModel(newSample);
                        SourceSample.Add(sampleVM);
                        foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                        {
                            well.Sample = sampleVM;
                        }
                        foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                        {
                            if (well.SampleId == newSample.SampleId)
                            {
                                well.Sample = sampleVM;
                            }
                        }
                    }
                    else if (this.ctrlPlate.SelectCell[0].Sample != null && this.ctrlPlate.SelectCell[0].Sample.Sample != null)
                    {
                        Sample currentSample = this.ctrlPlate.SelectCell[0].Sample.Sample;
                        foreach (ColumnDef col in ExperimentViewModel.Experiment.ColumnSetting.Columns)
                        {
                            if (properites.ContainsKey(col.Name) && col.Name != KnownColumns.SampleId)
                            {
                                currentSample.Set(col.Name, properites[col.Name]);
                            }
                        }
                        sampleVM = new SampleViewModel(currentSample);
                        SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == this.ctrlPlate.SelectCell[0].SampleId));
                        SourceSample.Add(sampleVM);
                    }
                    else
                    {
                        // Otherwise the sample with the entered id is updated and assigned to all
                        // selected wells, and the method returns without clearing the selection.
                        foreach (SampleViewModel source in SourceSample)
                        {
                            if (source.SampleId == newSampleId)
                            {
                                Sample existSample = source.Sample;
                                foreach (ColumnDef col in ExperimentViewModel.Experiment.ColumnSetting.Columns)
                                {
                                    if (properites.ContainsKey(col.Name) && col.Name != KnownColumns.SampleId)
                                    {
                                        existSample.Set(col.Name, properites[col.Name]);
                                    }
                                }
                                sampleVM = new SampleViewModel(existSample);
                                SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == source.Sample.SampleId));
                                SourceSample.Add(sampleVM);
                                foreach (WellViewModel well in this.ctrlPlate.SelectCell)
                                {
                                    well.Sample = sampleVM;
                                }
                                return;
                            }
                        }
                    }
                }
                // After a sample is created or edited, the selection is cleared.
                this.ctrlPlate.SelectCell.Clear();
            }
        }

        /// <summary>
        /// 删除选中孔位的样本
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDelSelected_Click(object sender, RoutedEventArgs e)
        {
            // Each selected well loses its sample, and that sample is removed from the sample list
            // once no well of the experiment plate still carries its id.
            foreach (WellViewModel well in this.ctrlPlate.SelectCell)
            {
                string sampleID = null;
                if (well.Sample != null)
                {
                    sampleID = well.SampleId;
                    well.Sample = null;
                }
                int count = 0;
                foreach (Well plateWell in ExperimentViewModel.Experiment.Plate.Wells)
                {
                    if (plateWell.SampleId == sampleID)
                    {
                        count++;
                    }
                }
                if (count == 0)
                {
                    SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == sampleID));
                }
            }
        }

        #endregion

        #region 界面交互


        /// <summary>
        /// 没有Detector时列表绑定
        /// </summary>
        private void initDataSource()
        {
            // 1、设置细节
            if (IsAbsoluteOrRelative)
            {
                // Only one selector is visible at a time; the visible one is bound to the
                // experiment's detectors and has its handlers attached once.
                this.ctrlTargetSelect4Absolute.Visibility = Visibility.Visible;
                this.TargetSelectCtrl.Visibility = Visibility.Collapsed;
                this.ctrlTargetSelect4Absolute.InitDataBind(ExperimentViewModel.BaseInfoViewModel.Detectors);
                this.registerAbsEvents();
            }
            else
            {
                this.registerSnpOrRelativeEvents();
                this.TargetSelectCtrl.Visibility = Visibility.Visible;
                this.ctrlTargetSelect4Absolute.Visibility = Visibility.Collapsed;
                this.TargetSelectCtrl.InitDataBind(ExperimentViewModel.BaseInfoViewModel.Detectors);
            }
            this.initSampleColComboBox();
            //新建Experiment后，选择新建实验options事件完成，设置样本源
            ctrlPlate.SampleList = ExperimentViewModel.SampleInfoViewModel.Samples;
            if (!ExperimentPurpose.IsNormalExperiment(ExperimentViewModel.Experiment))
            {
                //非普通实验时，隐藏样本设置
                this.gridTargetAndSample.RowDefinitions[2].Height = new GridLength(0);
            }
        }
        #endregion

        #region 接口

        /// <summary>
        /// 设置选项导入事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void PlateSettingViewModel_OnSetupOptionsImported(object sender, EventArgs e)
        {
            // Repeats the binding part of Page_Loaded after options are imported; event
            // registration is guarded, so handlers are not attached twice.
            this.initDataSource();
            this.initPlateWells();
            this.ctrlPlate.SetPlateAsRenderSize();
        }

        /// <summary>
        /// 对应的实验
        /// </summary>
        public ExperimentViewModel ExperimentViewModel { get; set; }

        public object Data_Context
        {
            get
            {
                // Thin wrapper over the control's DataContext.
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        /// 导航页面时执行的代码
        /// </summary>
        public void PageNavigated()
        {
        }

        public bool RequireNavigateOut()
        {
            // Pending dispatcher work is processed first; then the visible selector commits any
            // open edit before the content-changed notification.
            DispatcherHelper.DoEvents();
            if (this.IsAbsoluteOrRelative)
            {
                this.ctrlTargetSelect4Absolute.CommitEdit();
            }
            else
            {
                this.TargetSelectCtrl.CommitEdit();
            }
            ExperimentViewModel.OnContentChanged();
            
            // 重新计算基因型分析结果
            if (ExperimentViewModel.Experiment.HasResult() && ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
            {
                ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
            }
            // Navigation away is never blocked.
            return true;
        }

        public bool RequireNavigateIn()
        {
            // Entering the page is never refused.
            return true;
        }

        public void Dispose()
        {
            // Only the plate control is disposed here.
            this.ctrlPlate.Dispose();
        }

        #endregion

    }
}
