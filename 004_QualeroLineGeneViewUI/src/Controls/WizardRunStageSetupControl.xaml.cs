/*
 * Edits a run protocol shown as a list of stages, each holding steps. Selection has two levels:
 * picking a stage row in `lv` selects the whole stage, and a stage's `SelectedIdx` marks one of
 * its steps, with handlers clearing one level whenever the other is set. Every stage and step view
 * model is subscribed to `ts_PropertyChanged`. That handler keeps one step selected across all
 * stages, one scan step per stage, and a continuous temperature chain through `ResetviewModeList`.
 * Add and delete paths keep the single Infinite stage last, limit stages and steps to 20 each, and
 * shift `firstMeltStageIdx` so the protected first melt stage can't be deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models.ViewModels;
using System.Windows.Controls.Primitives;
using Qualero.LineGene.View.UI.Windows;
using Qualero.LineGene.View.Models;
using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// 循环条件控件
    /// </summary>
    public partial class WizardRunStageSetupControl : UserControl
    {
        /// <summary>
        /// Top of the temperature scale used by `getOffset`: the ruler's 100 mark sits at
        /// 100/`MaxTemp` of the drawable height.
        /// </summary>
        private double MaxTemp = 105;
        /// <summary>
        /// Index in `StageList` of the melt stage that can't be deleted in Gen9660_Melt
        /// experiments. It is decremented when a stage before it is removed and incremented when a
        /// stage is inserted at or before it.
        /// </summary>
        private int firstMeltStageIdx = 2;
        /// <summary>
        /// Read by `lv_PreviewMouseLeftButtonDown`; when false, mouse clicks no longer select stage
        /// rows.
        /// </summary>
        private bool stageSelectable = true;

        #region Dependencies
        public static RoutedUICommand DeleteStageOrStepColorCommand
        {
            get
            {
                // Created on first access and then reused, so every control instance binds the
                // same command object.
                if (_DeleteStageOrStepColorCommand == null)
                {
                    _DeleteStageOrStepColorCommand = new RoutedUICommand("DeleteStageOrStepColorCommand", "SeleDeleteStageOrStepColorCommandctColorCommand", typeof(WizardRunStageSetupControl));
                }
                return _DeleteStageOrStepColorCommand;
            }
        }
        private static RoutedUICommand _DeleteStageOrStepColorCommand = null;

        /// <summary>
        /// A change of `CurrentStage` runs `StageChanged` and a change of `CurrentStep` runs
        /// `StepChanged`; both default to -1, meaning nothing selected.
        /// </summary>
        public static readonly DependencyProperty CurrentStageDependency = DependencyProperty.Register("CurrentStage", typeof(int), typeof(WizardRunStageSetupControl), new FrameworkPropertyMetadata(-1, new PropertyChangedCallback(StageChanged)));
        public static readonly DependencyProperty CurrentStepDependency = DependencyProperty.Register("CurrentStep", typeof(int), typeof(WizardRunStageSetupControl), new FrameworkPropertyMetadata(-1, new PropertyChangedCallback(StepChanged)));
        /// <summary>
        /// WPF shares this default collection instance among all controls whose `StageList` is
        /// never set. Changes made through `SetValue` or a binding only run
        /// `TempClassItemsChanged`, not the CLR setter.
        /// </summary>
        public static readonly DependencyProperty StageListDependency = DependencyProperty.Register("StageList", typeof(ObservableCollection<RunStageViewModel>), typeof(WizardRunStageSetupControl), new FrameworkPropertyMetadata(new ObservableCollection<RunStageViewModel>(), new PropertyChangedCallback(TempClassItemsChanged)));
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(WizardRunStageSetupControl), new UIPropertyMetadata(true, new PropertyChangedCallback(IsEditableChanged)));

        #endregion

        #region Public properties
        public Qualero.LineGene.Models.Experiment Experiment
        {
            get;
            set;
        }

        /// <summary>
        /// 是否显示梯度
        /// </summary>
        public bool IsGradVisible
        {
            get
            {
                // Delegates entirely to `GradientHelper`, so the value is read fresh on each
                // access rather than stored.
                return GradientHelper.IsVisible();
            }
        }

        /// <summary>
        /// 循环条件集合
        /// </summary>
        public ObservableCollection<RunStageViewModel> StageList
        {
            // The CLR setter does more than `SetValue`: it replaces null with an empty collection,
            // subscribes `ts_PropertyChanged` on every stage and step, points `lv` at the
            // collection, and rechains temperatures. A value assigned through a XAML binding
            // bypasses this setter, so those steps don't happen on that path.
            get { return (ObservableCollection<RunStageViewModel>)GetValue(StageListDependency); }
            set
            {
                if (value == null)
                {
                    value = new ObservableCollection<RunStageViewModel>();
                }
                SetValue(StageListDependency, value);
                this.RegisterEvents(value);
                lv.ItemsSource = value;
                ResetviewModeList();
            }
        }
        public bool IsStageSelectable
        {
            get { return stageSelectable; }
            set { stageSelectable = value; }
        }
        public int CurrentStage
        {
            get { return (int)GetValue(CurrentStageDependency); }
            set { SetValue(CurrentStageDependency, value); }
        }
        private static void StageChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // When the selected stage changes, its first step (index 0) is selected, provided the
            // index is in range and the stage has at least one step. Setting `SelectedIdx` then
            // goes through `ts_PropertyChanged` and `SelectOneItem`.
            WizardRunStageSetupControl ctrl = obj as WizardRunStageSetupControl;
            if (ctrl != null)
            {
                int currentStep = 0;
                if (ctrl.CurrentStage >= 0 && ctrl.StageList.Count > ctrl.CurrentStage
                    && ctrl.StageList.ElementAt(ctrl.CurrentStage).Steps.Count > currentStep)
                {
                    ctrl.StageList.ElementAt(ctrl.CurrentStage).SelectedIdx = currentStep;
                }
            }
        }
        /// <summary>
        /// 当前循环条件
        /// </summary>
        public int CurrentStep
        {
            get { return (int)GetValue(CurrentStepDependency); }
            set { SetValue(CurrentStepDependency, value); }
        }
        private static void StepChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Moves the step selection inside the current stage to the new step index, but only
            // when the stage index and step index are both within the list sizes.
            WizardRunStageSetupControl ctrl = obj as WizardRunStageSetupControl;
            if (ctrl != null)
            {
                if (ctrl.StageList.Count > ctrl.CurrentStage
                    && ctrl.StageList.ElementAt(ctrl.CurrentStage).Steps.Count > (int)args.NewValue)
                {
                    ctrl.StageList.ElementAt(ctrl.CurrentStage).SelectedIdx = (int)args.NewValue;
                }
            }
        }

        private static void TempClassItemsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Only rechains `FromTemp` values for the new collection; event subscription and
            // `ItemsSource` are handled by the CLR setter.
            WizardRunStageSetupControl ctrl = obj as WizardRunStageSetupControl;
            ctrl.ResetviewModeList();
        }

        /// <summary>
        /// 是否可Edit
        /// </summary>
        public bool IsEditable
        {
            // Only `tempSlider_DragDelta` reads this flag, which blocks dragging when the control
            // is read-only.
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        private static void IsEditableChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
        }
        #endregion

        #region sys initializing
        /// <summary>
        /// Records, per up/down control instance, whether it currently has keyboard focus.
        /// `UpDownControl_MouseLeave` reads it so the border stays on a focused control after the
        /// pointer leaves.
        /// </summary>
        private Dictionary<object, bool> ctrlFocusdDic = new Dictionary<object, bool>();
        /// <summary>
        /// Default Constructor
        /// </summary>
        public WizardRunStageSetupControl()
        {
            // The command binding makes the routed delete command run `OnExecuteCommand` and ask
            // `OnCanExecuteCommand` whether it is enabled.
            InitializeComponent();
            this.CommandBindings.Add(new CommandBinding(DeleteStageOrStepColorCommand, OnExecuteCommand, OnCanExecuteCommand));
        }

        void OnExecuteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // An event already handled elsewhere is ignored. The delete itself has the same
            // step-or-stage choice as `btnDelete_Click`.
            if (e.Handled)
                return;
            RunStageViewModel selectedvm = GetSelectStage();
            if (selectedvm == null)
            {
                return;
            }
            if (selectedvm.SelectedIdx > -1)
            {
                RemoveTempClasses(selectedvm);
            }
            else
            {
                RemoveTemperatureClassViewModel(selectedvm);
            }
        }

        void OnCanExecuteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starts as enabled and switches to disabled for: no selection; the first melt stage
            // in a Gen9660_Melt experiment; the only stage when it is selected whole; the only
            // step of the only stage; or a step flagged `IsLastMeltSetp` in a melt stage with
            // several steps. Example: with one stage holding one selected step, `lv.SelectedIndex`
            // is -1 and `SelectedIdx` is 0, so the command is disabled.
            RunStageViewModel selectedvm = GetSelectStage();
            e.CanExecute = true;
            if (selectedvm == null)
            {
                e.CanExecute = false;
                return;
            }
            if (Experiment != null)
            {
                if (Experiment.Properties.ExperimentType == ExperimentType.Gen9660_Melt)
                {
                    if (selectedvm.StageType == RunStageType.MeltCurve && firstMeltStageIdx == lv.SelectedIndex)
                    {
                        e.CanExecute = false;
                    }
                }
            }
            if (StageList.Count == 1)
            {
                if (lv.SelectedIndex == 0)
                {
                    e.CanExecute = false;
                }
                else
                {
                    if (selectedvm.Steps.Count == 1 && selectedvm.SelectedIdx == 0)
                    {
                        e.CanExecute = false;
                    }
                }
            }
            else
            {
                if (selectedvm.StageType == RunStageType.MeltCurve && selectedvm.Steps.Count > 1)
                {
                    if (selectedvm.SelectedIdx > -1)
                    {
                        e.CanExecute = !selectedvm.Steps[selectedvm.SelectedIdx].IsLastMeltSetp;
                    }
                }
            }
        }

        void ts_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised by both stages and steps, so `sender` is cast according to the property name.
            // `SelectedIdx` comes from a stage, `IsScan` from a step, and the temperature names
            // from steps.
            if (e.PropertyName == "SelectedIdx")
            {
                RunStageViewModel vm = sender as RunStageViewModel;
                // A reset to -1, for example from `ClearSelection` or `SelectOneItem` itself, is
                // ignored here so those loops don't call back into selection.
                if (vm.SelectedIdx != -1)
                {
                    SelectOneItem(vm);
                }
            }
            else if (e.PropertyName == "IsScan")
            {
                RunStepViewModel vm = sender as RunStepViewModel;
                SingleCheckIsScan(vm);
            }
            else if (e.PropertyName == "FromTemp" || e.PropertyName == "TargetTemp")
            {
                ResetviewModeList();
            }
        }

        #region ButtonEvents
        private void btnAddstage_Click(object sender, RoutedEventArgs e)
        {
            // The button always adds a Cycle stage. When the list ends with an Infinite stage, the
            // new stage goes just before it regardless of the current selection, so Infinite stays
            // last.
            bool last2Filled = StageList.Count > 0 && StageList.Last().StageType == RunStageType.Infinite;
            if (!last2Filled)
                AddStageAfter(RunStageType.Cycle);
            else
                AddStage(StageList.Count - 1, RunStageType.Cycle); //插入到无限循环阶段前
        }

        private void btnAddstep_Click(object sender, RoutedEventArgs e)
        {
            RunStageViewModel selectedvm = GetSelectStage();
            if (selectedvm == null)
            {
                return;
            }
            // Infinite stages don't take extra steps; the same check disables the add-step button
            // in `lv_SelectionChanged`.
            if (selectedvm.StageType == RunStageType.Infinite)
            {
                return;
            }
            AddStepAfter();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            RunStageViewModel selectedvm = GetSelectStage();
            if (selectedvm == null)
            {
                return;
            }
            // A selected step (`SelectedIdx` > -1) deletes only that step. Otherwise a stage row
            // is selected and the whole stage is removed.
            if (selectedvm.SelectedIdx > -1)
            {
                RemoveTempClasses(selectedvm);
            }
            else
            {
                RemoveTemperatureClassViewModel(selectedvm);
            }
        }
        #endregion

        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A stage row or a step inside a stage counts as the selection. Add-step controls are
            // enabled for any non-Infinite stage.
            RunStageViewModel selectedvm = GetSelectStage();
            btnAddstep.IsEnabled = selectedvm != null && selectedvm.StageType != RunStageType.Infinite;
            cmbAddstep.IsEnabled = btnAddstep.IsEnabled;

            var svm = GetSelectStage();
            if (svm != null)
            {
                // `include` starts true and is cleared by any rule that forbids deleting the
                // selection. The button state is set from it once every rule has run.
                bool include = true;
                if (Experiment != null)
                {
                    if (Experiment.Properties.ExperimentType == ExperimentType.Gen9660_Melt)
                    {
                        if (svm.StageType == RunStageType.MeltCurve && firstMeltStageIdx == lv.SelectedIndex)
                        {
                            btnDelete.IsEnabled = false;
                            include = false;
                        }
                    }
                }
                // With one stage left, neither the stage itself nor its single remaining step can
                // be deleted; a step in a stage with several steps still can be.
                if (StageList.Count == 1)
                {
                    if (lv.SelectedIndex == 0)
                    {
                        btnDelete.IsEnabled = false;
                        include = false;
                    }
                    else
                    {
                        if (svm.Steps.Count == 1 && svm.SelectedIdx == 0)
                        {
                            btnDelete.IsEnabled = false;
                            include = false;
                        };
                    }
                }
                else
                {
                    // With several stages, a selected step inside a multi-step melt stage disables
                    // delete here.
                    if (svm.StageType == RunStageType.MeltCurve && svm.Steps.Count > 1)
                    {
                        if (svm.SelectedIdx > -1)
                        {
                            btnDelete.IsEnabled = false;
                            include = false;
                        }
                    }
                }
                if (include)
                    btnDelete.IsEnabled = true;
                else
                    btnDelete.IsEnabled = false;
            }
            else
            {
                btnDelete.IsEnabled = false;
            }
            // Selecting a stage row clears every step selection, so `GetSelectStage` and delete
            // act on the whole stage. Because the resets are -1, `ts_PropertyChanged` doesn't
            // select anything back.
            if (lv.SelectedIndex != -1)
                ClearSelection();
        }

        private void tempSlider_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!IsEditable)
            {
                return;
            }
            // The Thumb's template holds the canvases; the slider canvas moves by the vertical
            // drag delta with no clamping. Example: top 40 and a change of -5 gives 35.
            Thumb thumb = sender as Thumb;
            if (thumb != null)
            {
                Canvas silderCanvas1 = (Canvas)thumb.FindName("canvas1");
                Canvas outerCanvas = (Canvas)thumb.FindName("canvasOuter");

                if (silderCanvas1 != null)
                {
                    double top = Canvas.GetTop(silderCanvas1) + e.VerticalChange;
                    Canvas.SetTop(silderCanvas1, top);
                }
            }
        }

        private void lv_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview event handled stops the click before `lv` can change its
            // selection.
            if (!IsStageSelectable)
            {
                e.Handled = true;
            }
        }

        private void addStageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the combo box in `finally` raises this event again with nothing added,
            // which returns here.
            if (e.AddedItems.Count == 0) return;

            try
            {
                ComboBoxItem item = e.AddedItems[0] as ComboBoxItem;
                if (item != null && item.Tag != null)
                {
                    // Each combo item's `Tag` holds a `RunStageType` member name, parsed back into
                    // the enum.
                    RunStageType stageType = (RunStageType)Enum.Parse(typeof(RunStageType), item.Tag as string);
                    bool last2Filled = StageList.Count > 0 && StageList.Last().StageType == RunStageType.Infinite;
                    // At most one Infinite stage is allowed, and it is always appended at the end
                    // of the list.
                    if (stageType == RunStageType.Infinite && last2Filled)
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("SetupView.SetupRunMethod.CannotAddTwoInfiniteStage"));
                        return;
                    }

                    if (stageType == RunStageType.Infinite)
                    {
                        AddStage(StageList.Count, stageType);
                    }
                    else if (last2Filled)
                    {
                        // Before a trailing Infinite stage, a new stage goes after the selected
                        // stage. If nothing is selected, or the Infinite stage itself is selected,
                        // it goes just before Infinite.
                        RunStageViewModel selectedvm = GetSelectStage();
                        if (selectedvm == null || selectedvm.StageType == RunStageType.Infinite)
                            AddStage(StageList.Count - 1, stageType); //插入到无限循环阶段前
                        else
                            AddStageAfter(stageType);
                    }
                    else
                    {
                        AddStageAfter(stageType);
                    }
                }
            }
            finally
            {
                // Resetting to -1 lets the user pick the same entry again next time, since picking
                // an already selected item would raise no change.
                cmbAddstage.SelectedIndex = -1;
            }
        }

        private void addStepSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            try
            {

                RunStageViewModel selectedvm = GetSelectStage();
                if (selectedvm == null) return;
                if (selectedvm.StageType == RunStageType.Infinite)
                {
                    return;
                }
                ComboBoxItem item = e.AddedItems[0] as ComboBoxItem;
                if (item != null)
                {
                    // Only an item tagged "Before" inserts before; any other item, tagged or not,
                    // inserts after.
                    if (item.Tag != null && item.Tag.ToString() == "Before")
                    {
                        AddStepBefore();
                    }
                    else
                    {
                        AddStepAfter();
                    }
                }
            }
            finally
            {
                cmbAddstep.SelectedIndex = -1;
            }

        }

        void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = e.OriginalSource as ScrollViewer;
            // Only horizontal scrolls matter here, and reacting only to changes of exactly ±16
            // keeps the corrected scroll, whose change is a different size, from being adjusted
            // again.
            if (sv == null || e.HorizontalChange == 0)
            {
                return;
            }
            // min scroll width is 203 ?whatever? before there is an offset
            // you might load those from the ScrollViewer to adjust to your needs
            double minScrollOffsetX = 203;


            if (e.HorizontalChange == 16)
            {
                // Example: from offset 0, a +16 step lands at 16 and is then moved to 16 + 203 -
                // 16 = 203, so one arrow step advances exactly `minScrollOffsetX`.
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + minScrollOffsetX - 16);
            }
            else if (e.HorizontalChange == -16)
            {
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - minScrollOffsetX + 16);
            }
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Grid grid = sender as Grid;
            // The outer canvas's `Tag` receives a height 95 below the grid's, but only once the
            // canvas has a nonzero height. The ruler is then redrawn for a height 80 below the
            // grid's.
            Canvas outerCanvas = (Canvas)Helpers.FindVisualElement(grid, "canvasOuter");
            if (outerCanvas.ActualHeight != 0)
            {
                outerCanvas.Tag = grid.ActualHeight - 95;
            }
            SetRule(grid.ActualHeight - 80);
        }

        private void showGrid_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the live `StageList` rather than a copy made here, and is modal to
            // the application's main window.
            ShowRunStageWindow win = new ShowRunStageWindow(StageList);
            win.Owner = System.Windows.Application.Current.MainWindow;
            win.ShowDialog();
        }

        #region control Focused
        void setFocusd(object ctrl, bool f)
        {
            // Adds the entry the first time a control is seen and overwrites it afterwards, so
            // each control has one entry.
            if (!ctrlFocusdDic.ContainsKey(ctrl))
            {
                ctrlFocusdDic.Add(ctrl, f);
            }
            else
            {
                ctrlFocusdDic[ctrl] = f;
            }
        }
        bool? getFocused(object ctrl)
        {
            // Returns null for a control that has never gained focus, which callers treat the same
            // as unfocused.
            if (ctrlFocusdDic.ContainsKey(ctrl))
            {
                return ctrlFocusdDic[ctrl];
            }
            return null;
        }

        private void UpDownControl_GotFocus(object sender, RoutedEventArgs e)
        {
            // Each handler tries the three up/down types in turn and stops at the first match. A
            // focused control keeps a one-unit border that `MouseLeave` won't remove.
            DoubleUpDown ctrl = sender as DoubleUpDown;
            if (ctrl != null)
            {
                ctrl.BorderThickness = new Thickness(1);
                setFocusd(ctrl, true);
                return;
            }
            MyIntegerUpDown ctrl2 = sender as MyIntegerUpDown;
            if (ctrl2 != null)
            {
                ctrl2.BorderThickness = new Thickness(1);
                setFocusd(ctrl2, true);
                return;
            }
            DateTimeUpDown ctrl3 = sender as DateTimeUpDown;
            if (ctrl3 != null)
            {
                ctrl3.BorderThickness = new Thickness(1);
                setFocusd(ctrl3, true);
                return;
            }
        }

        private void UpDownControl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus hides the border and records the control as unfocused, so the next
            // mouse-leave removes its highlight fully.
            DoubleUpDown ctrl = sender as DoubleUpDown;
            if (ctrl != null)
            {
                ctrl.BorderThickness = new Thickness(0);
                setFocusd(ctrl, false);
                return;
            }
            MyIntegerUpDown ctrl2 = sender as MyIntegerUpDown;
            if (ctrl2 != null)
            {
                ctrl2.BorderThickness = new Thickness(0);
                setFocusd(ctrl2, false);
                return;
            }
            DateTimeUpDown ctrl3 = sender as DateTimeUpDown;
            if (ctrl3 != null)
            {
                ctrl3.BorderThickness = new Thickness(0);
                setFocusd(ctrl3, false);
                return;
            }
        }

        /// <summary>
        /// 鼠标进入控件区域的高亮显示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpDownControl_MouseEnter(object sender, RoutedEventArgs e)
        {
            // Hovering shows the spinner buttons and a border on any of the three up/down types.
            ctrlActived(sender);
        }

        /// <summary>
        /// 鼠标离开控件区域取消高亮显示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpDownControl_MouseLeave(object sender, RoutedEventArgs e)
        {
            // A focused, tagged Double or Integer up/down only hides its spinner and keeps the
            // border. A DateTimeUpDown always loses both border and spinner. Every other case,
            // including unfocused or untagged controls, falls through to `ctrlUnActived`.
            DoubleUpDown ctrl = sender as DoubleUpDown;
            if (ctrl != null && ctrl.Tag != null)
            {
                if (getFocused(ctrl).HasValue && getFocused(ctrl).Value)
                {
                    ctrl.ShowButtonSpinner = false;
                    return;
                }
            }
            MyIntegerUpDown ctrl2 = sender as MyIntegerUpDown;
            if (ctrl2 != null && ctrl2.Tag != null)
            {
                if (getFocused(ctrl2).HasValue && getFocused(ctrl2).Value)
                {
                    ctrl2.ShowButtonSpinner = false;
                    return;
                }
            }
            DateTimeUpDown ctrl3 = sender as DateTimeUpDown;
            if (ctrl3 != null)
            {
                ctrl3.BorderThickness = new Thickness(0);
                ctrl3.ShowButtonSpinner = false;
            }
            else
                ctrlUnActived(sender);
        }

        void ctrlActived(object sender)
        {
            DoubleUpDown ctrl = sender as DoubleUpDown;
            if (ctrl != null)
            {
                ctrl.ShowButtonSpinner = true;
                ctrl.BorderThickness = new Thickness(1);
                return;
            }
            MyIntegerUpDown ctrl2 = sender as MyIntegerUpDown;
            if (ctrl2 != null)
            {
                ctrl2.BorderThickness = new Thickness(1);
                ctrl2.ShowButtonSpinner = true;
                return;
            }
            DateTimeUpDown ctrl3 = sender as DateTimeUpDown;
            if (ctrl3 != null)
            {
                ctrl3.BorderThickness = new Thickness(1);
                ctrl3.ShowButtonSpinner = true;
                return;
            }
        }
        void ctrlUnActived(object sender)
        {
            DoubleUpDown ctrl = sender as DoubleUpDown;
            if (ctrl != null)
            {
                ctrl.BorderThickness = new Thickness(0);
                ctrl.ShowButtonSpinner = false;
                return;
            }
            MyIntegerUpDown ctrl2 = sender as MyIntegerUpDown;
            if (ctrl2 != null)
            {
                ctrl2.BorderThickness = new Thickness(0);
                ctrl2.ShowButtonSpinner = false;
                return;
            }
            DateTimeUpDown ctrl3 = sender as DateTimeUpDown;
            if (ctrl3 != null)
            {
                ctrl3.BorderThickness = new Thickness(0);
                ctrl3.ShowButtonSpinner = false;
                return;
            }
        }
        #endregion

        public void RegisterEvents(ObservableCollection<RunStageViewModel> tcvmList)
        {
            // Subscribes `ts_PropertyChanged` on each stage and on each of its existing steps;
            // steps and stages created later are wired in `newRunStage` and `newRunStep`.
            foreach (RunStageViewModel vm in tcvmList)
            {
                vm.PropertyChanged += new PropertyChangedEventHandler(ts_PropertyChanged);
                foreach (var item in vm.Steps)
                {
                    item.PropertyChanged += new PropertyChangedEventHandler(ts_PropertyChanged);
                }
            }
        }

        private void SingleCheckIsScan(RunStepViewModel vm)
        {
            // Keeps at most one scan step per stage: turning one on turns off its siblings, found
            // through the step's `RunStageViewModel` back-reference. Turning a step off changes
            // nothing else.
            if (vm.IsScan && vm.RunStageViewModel != null)
            {
                foreach (RunStepViewModel item in vm.RunStageViewModel.Steps)
                {
                    if (item != vm)
                    {
                        item.IsScan = false;
                    }
                }
            }
        }

        private void SelectOneItem(RunStageViewModel vm)
        {
            // Picking a step anywhere clears the step selection of every other stage and the
            // stage-row selection, so only one step is selected in the whole control.
            if (vm.SelectedIdx == -1)
                return;
            foreach (RunStageViewModel tmpvm in StageList)
            {
                if (tmpvm != vm)
                {
                    tmpvm.SelectedIdx = -1;
                }
            }
            lv.SelectedIndex = -1;
        }
        #endregion

        #region RunStepList maintain
        RunStageViewModel GetSelectStage()
        {
            // A selected stage row wins. Otherwise the first stage that has a selected step is
            // returned, and null means nothing is selected.
            if (lv.SelectedIndex > -1)
            {
                return lv.Items[lv.SelectedIndex] as RunStageViewModel;
            }
            else
            {
                foreach (RunStageViewModel tvm in StageList)
                {
                    if (tvm.SelectedIdx != -1)
                    {
                        return tvm;
                    }
                }
            }
            return null;
        }

        void ClearSelection()
        {
            // Resets every stage's step selection to -1; those values are ignored by
            // `ts_PropertyChanged`.
            foreach (RunStageViewModel tvm in StageList)
            {
                tvm.SelectedIdx = -1;
            }
        }

        //更新
        private void ResetviewModeList()
        {
            // Chains temperatures across all stages in order: the first step starts at 25 and
            // every later step starts at the previous step's `TargetTemp`. Example: targets 95,
            // 60, 72 give `FromTemp` 25, 95, 60. Values are only assigned when they differ, so a
            // `FromTemp` change notification, which calls this method again, settles instead of
            // repeating.
            double prevsamp = -1;
            if (StageList == null)
            {
                return;
            }
            foreach (RunStageViewModel cyc in StageList)
            {
                foreach (RunStepViewModel tem in cyc.Steps)
                {
                    if (prevsamp > -1)
                    {
                        if (tem.FromTemp != prevsamp)
                        {
                            tem.FromTemp = prevsamp;
                        }
                    }
                    else
                    {
                        if (tem.FromTemp != 25)
                        {
                            tem.FromTemp = 25;
                        }
                    }
                    prevsamp = tem.TargetTemp;
                }
            }
        }

        private void RemoveTempClasses(RunStageViewModel selectedvm)
        {
            // Removing a stage's last step also removes the stage, so no stage is left without
            // steps.
            selectedvm.Steps.RemoveAt(selectedvm.SelectedIdx);
            ResetviewModeList();
            if (selectedvm.Steps.Count == 0)
            {
                RemoveTemperatureClassViewModel(selectedvm);
            }
        }

        private void RemoveTemperatureClassViewModel(RunStageViewModel selectedvm)
        {
            // If the removed stage came before the protected melt stage, the index shifts down
            // with it. Example: `firstMeltStageIdx` 2, removing stage 0 makes it 1.
            int stageIdx = StageList.IndexOf(selectedvm);
            StageList.RemoveAt(stageIdx);
            if (stageIdx < firstMeltStageIdx)
                firstMeltStageIdx--;
            ResetviewModeList();
        }
        #endregion

        #region Add Stage
        private void AddStageAfter(RunStageType type)
        {
            RunStageViewModel selectedvm = GetSelectStage();
            // The new stage goes at the end when nothing is selected, and right after the selected
            // stage otherwise.
            int idx2Add = lv.Items.Count; //如本身非阶段，则插入为末尾
            if (selectedvm != null)
            {
                idx2Add = StageList.IndexOf(selectedvm) + 1; //否则插入到后一个
            }
            AddStage(idx2Add, type);
            // `AddStage` selects the new stage, so `lv.SelectedIndex` is normally its position
            // here. An insert at or before the protected melt stage pushes that index up by one.
            if (lv.SelectedIndex <= firstMeltStageIdx)
            {
                firstMeltStageIdx++;
            }
        }

        private void AddStageBefore(RunStageType type)
        {
            RunStageViewModel selectedvm = GetSelectStage();
            // Inserts at the selected stage's own position, pushing it down, or at the front when
            // nothing is selected.
            int idx2Add = 0;
            if (selectedvm != null)
            {
                idx2Add = StageList.IndexOf(selectedvm);
            }
            AddStage(idx2Add, type);
            if (lv.SelectedIndex <= firstMeltStageIdx)
            {
                firstMeltStageIdx++;
            }
        }

        private void AddStage(int idx2Add, RunStageType type)
        {
            // Limit of 20 stages; at the limit a warning is shown and nothing changes.
            if (StageList.Count >= 20)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("SetupView.SetupRunMethod.CannotAddNewRunStage"));
                return;
            }
            RunStageViewModel newvm = newRunStage(type);
            StageList.Insert(idx2Add, newvm);
            // Selecting the new stage runs `lv_SelectionChanged`, which clears step selections and
            // updates the buttons before temperatures are rechained.
            lv.SelectedItem = newvm;
            lv.ScrollIntoView(newvm);
            ResetviewModeList();
        }
        #endregion

        #region Add Step
        /// <summary>
        /// Insert `in selected or append`
        /// </summary>
        private void AddStepAfter()
        {
            // The new step goes just after the selected step, or at the end when the stage row
            // itself is selected.
            RunStageViewModel selectedvm = GetSelectStage();
            if (selectedvm == null)
            {
                return;
            }
            int idx2Add = selectedvm.Steps.Count;
            if (selectedvm.SelectedIdx > -1)
            {
                idx2Add = selectedvm.SelectedIdx + 1;
            }
            AddStep(selectedvm, idx2Add);
        }

        /// <summary>
        /// Insert `in selected or append`
        /// </summary>
        private void AddStepBefore()
        {
            // The new step takes the selected step's position, or goes first when the stage row is
            // selected.
            RunStageViewModel selectedvm = GetSelectStage();
            if (selectedvm == null)
            {
                return;
            }
            int idx2Add = 0;
            if (selectedvm.SelectedIdx > -1)
            {
                idx2Add = selectedvm.SelectedIdx;
            }
            AddStep(selectedvm, idx2Add);
        }

        private void AddStep(RunStageViewModel selectedvm, int idx2Add)
        {
            // Limit of 20 steps per stage. The new step is built from the selected step's
            // `RunStep`, or from the last step when none is selected.
            if (selectedvm.Steps.Count >= 20)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("SetupView.SetupRunMethod.CannotAddNewRunStep"));
                return;
            }
            int copyFrom = selectedvm.Steps.Count - 1;
            if (selectedvm.SelectedIdx > -1)
            {
                copyFrom = selectedvm.SelectedIdx;
            }
            selectedvm.Steps.Insert(idx2Add, newRunStep(selectedvm, selectedvm.Steps[copyFrom].RunStep));
            // Selecting the inserted step runs `SelectOneItem` through `ts_PropertyChanged`,
            // clearing the other selections.
            selectedvm.SelectedIdx = idx2Add;
            lv.ScrollIntoView(selectedvm);
            ResetviewModeList();
        }
        #endregion

        private void SetRule(double h)
        {
            // Draws five ruler lines from 100 down to 0, equally spaced over the height left after
            // the offset, with labels 10 units above each line. Example: h = 330 gives length 280
            // and offset ≈ 13.33, so the lines fall at ≈ 13.33, 80, 146.67, 213.33 and 280.
            double rulerHeight = GetLength(h);
            double offset = getOffset(h);

            rulerHeight = rulerHeight - offset;
            cavRule.Height = rulerHeight;
            double lblMarginTop = -10;

            double step = rulerHeight / 4;
            this.line100.Y1 = step * 0 + offset;
            this.line100.Y2 = step * 0 + offset;
            Canvas.SetTop(lbl100, this.line100.Y1 + lblMarginTop);

            this.line75.Y1 = step * 1 + offset;
            this.line75.Y2 = step * 1 + offset;
            Canvas.SetTop(lbl75, this.line75.Y1 + lblMarginTop);

            this.line50.Y1 = step * 2 + offset;
            this.line50.Y2 = step * 2 + offset;
            Canvas.SetTop(lbl50, this.line50.Y1 + lblMarginTop);

            this.line25.Y1 = step * 3 + offset;
            this.line25.Y2 = step * 3 + offset;
            Canvas.SetTop(lbl25, this.line25.Y1 + lblMarginTop);

            this.line0.Y1 = step * 4 + offset;
            this.line0.Y2 = step * 4 + offset;
            Canvas.SetTop(lbl0, this.line0.Y1 + lblMarginTop);
        }

        private double GetLength(double actualH)
        {
            // Usable ruler length: the given height less 20 and 30.
            double max = actualH - 20 - 30;
            return max;
        }

        private double getOffset(double actualH)
        {
            double max = actualH - 20 - 30;
            // The gap above the 100 mark, so 0..100 fills 100/`MaxTemp` of the length. Example:
            // length 280 with `MaxTemp` 105 gives 280 - 266.67 ≈ 13.33.
            return max - max * 100 / MaxTemp;
        }

        private RunStageViewModel newRunStage(RunStageType type = RunStageType.Cycle)
        {
            // A stage can't be built without an `Experiment`. The new stage and each of its
            // default steps are subscribed before being returned, so they take part in selection
            // and temperature chaining.
            if (Experiment == null)
            {
                throw new ArgumentNullException("Experiment");
            }
            RunStageViewModel rst = UIServiceDataProvider.CreateDefalutRunStage(Experiment, type);
            rst.PropertyChanged += new PropertyChangedEventHandler(ts_PropertyChanged);
            foreach (var item in rst.Steps)
            {
                item.PropertyChanged += new PropertyChangedEventHandler(ts_PropertyChanged);
            }
            return rst;
        }

        private RunStepViewModel newRunStep(RunStageViewModel runStagevm, RunStep rs)
        {
            if (Experiment == null)
            {
                throw new ArgumentNullException("Experiment");
            }
            // Links the step back to its stage for `SingleCheckIsScan` and subscribes it to
            // `ts_PropertyChanged`.
            RunStepViewModel rtm = UIServiceDataProvider.CreataDefaultRunStep(Experiment, rs);
            rtm.RunStageViewModel = runStagevm;
            rtm.PropertyChanged += new PropertyChangedEventHandler(ts_PropertyChanged);
            return rtm;
        }

        private void lblGradRange_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Label lbl = sender as Label;
            // Only labels whose `Tag` is a step with a gradient value open the range dialog. It
            // shows the step's target and gradient, modal to the main window.
            if (lbl.Tag == null || !(lbl.Tag is RunStepViewModel))
            {
                return;
            }
            RunStepViewModel temclass = lbl.Tag as RunStepViewModel;
            if (!temclass.GradTemp.HasValue)
            {
                return;
            }
            ShowGradRangeWindow win = new ShowGradRangeWindow(Experiment);
            win.TargetTemp = temclass.TargetTemp;
            win.GradTemp = temclass.GradTemp.Value;
            win.Owner = System.Windows.Application.Current.MainWindow;
            win.ShowDialog();
        }

        private void GradTemp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue == null)
            {
                return;
            }
            MyIntegerUpDown mine = sender as MyIntegerUpDown;
            // Clamps the gradient so `TargetTemp` plus the gradient stays within the minimum and
            // maximum temperature constants. A step already at the maximum gets no gradient at
            // all. Example: with `TargetTemp` 5 below the maximum, an entry of 8 becomes 5.
            if (mine == null || mine.Tag == null ||
                !(mine.Tag is RunStepViewModel))
            {
                return;
            }
            RunStepViewModel vm = mine.Tag as RunStepViewModel;
            if (vm.TargetTemp == MaxMinValueConsts.MaxTempValue)
            {
                mine.Value = null;
            }
            else
            {
                int tmp = int.Parse(e.NewValue.ToString());
                if (tmp + vm.TargetTemp > MaxMinValueConsts.MaxTempValue)
                {
                    mine.Value = (int)(MaxMinValueConsts.MaxTempValue - vm.TargetTemp);
                }
                else if (tmp + vm.TargetTemp < MaxMinValueConsts.MinTempValue)
                {
                    mine.Value = (int)(MaxMinValueConsts.MinTempValue - vm.TargetTemp);
                }
                mine.CoerceValue(MyIntegerUpDown.ValueProperty);
            }
        }

        private void LadderSet_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue == null)
            {
                return;
            }
            DoubleUpDown mine = sender as DoubleUpDown;
            if (mine == null || mine.Tag == null ||
                !(mine.Tag is RunStepViewModel))
            {
                return;
            }
            RunStepViewModel vm = mine.Tag as RunStepViewModel;
            // Same clamping as the gradient handler, with the step's `GradTemp` added in.
            // `GradTemp` is nullable, so when it has no value both sums are null, the comparisons
            // are false, and the entry is left as typed.
            if (vm.TargetTemp == MaxMinValueConsts.MaxTempValue)
            {
                mine.Value = null;
            }
            else
            {
                double tmp = (double)e.NewValue;
                if (tmp + vm.TargetTemp + vm.GradTemp > MaxMinValueConsts.MaxTempValue)
                {
                    mine.Value = (int)(MaxMinValueConsts.MaxTempValue - vm.TargetTemp - vm.GradTemp);
                }
                else if (tmp + vm.TargetTemp + vm.GradTemp < MaxMinValueConsts.MinTempValue)
                {
                    mine.Value = (int)(MaxMinValueConsts.MinTempValue - vm.TargetTemp - vm.GradTemp);
                }
                mine.CoerceValue(DoubleUpDown.ValueProperty);
            }
        }

        private void StepHoldingSeconds_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DateTimeUpDown myDateTime = (DateTimeUpDown)sender;
            // The holding time is kept under one hour by subtracting the hour part. Example:
            // 01:02:30 becomes 00:02:30, and the reassignment comes back here with hour 0 and
            // stops.
            if (myDateTime.Value != null && myDateTime.Value.Value.Hour > 0)
            {
                myDateTime.Value = myDateTime.Value.Value.AddHours(-myDateTime.Value.Value.Hour);
            }
        }

        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            if (Experiment == null)
                return;

            // Only for crosstalk-gain or baseline-measurement experiments: the first stage's view
            // model receives the `CycleCount` stored in its `RunStage`.
            if (Experiment.Properties.Purpose == ExperimentPurpose.CrosstalkGainParameterMeasurement
                || Qualero.LineGene.Models.ExperimentPurpose.IsBaselineMeasurement(Experiment))
            {
                (lv.Items[0] as RunStageViewModel).CycleCount = StageList[0].RunStage.CycleCount;
            }
        }

        private void txbRampRate_LostFocus(object sender, RoutedEventArgs e)
        {
            ScrollAbleNumberTextBox tb = sender as ScrollAbleNumberTextBox;
            // Only an emptied box is refilled; any other text stays as typed.
            if (tb.Text == string.Empty)
            {
                tb.Text = "4";
                lv.Focus();
                tb.Focus();//重新获取焦点，使左侧的UpDown数据1显示
                lv.Focus();
            }
        }
    }
}
