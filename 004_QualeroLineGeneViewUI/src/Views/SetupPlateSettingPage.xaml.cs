/*
 * Lets the user lay out a PCR plate: they select wells on PlateCtrl, then add or remove targets,
 * set each target's task type and quantity, and assign one sample to every selected well.
 * Absolute, relative and genotyping experiments edit targets through ctrlTargetSelect4Absolute,
 * and every other type uses TargetSelectCtrl; initDataSource picks one when MainPage is set. When
 * the well selection changes, the first selected well's state is copied into the lists with
 * targetChangeTrigger cleared. Edits made in the lists are written to every selected well. Each
 * edited target's task type and quantity are then copied to same-named targets in other wells that
 * share its sample id. checkSampleCanAdd refuses a sample when the selected wells' targets would
 * disagree with that sample's existing targets.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using Microsoft.Windows.Controls;
using System;
using System.Collections.Generic;

namespace Qualero.LineGene.View.UI.Views
{
    public partial class SetupPlateSettingPage : UserControl, IPcrSubPage
    {

        /// <summary>
        /// Makes sure registerAbsEvents attaches its three handlers only once, even though
        /// initDataSource runs again after every import; attaching twice would run each handler
        /// twice per event.
        /// </summary>
        bool eventAbsRegisted = false;
        private void registerAbsEvents()
        {
            if (!eventAbsRegisted)
            {
                ctrlTargetSelect4Absolute.OnTargetCheckChanged += ctrlTargetSelect4Absolute_OnTargetCheckChanged;
                ctrlTargetSelect4Absolute.OnTargetQuantityChanged += ctrlTargetSelect4Absolute_OnTargetQuantityChanged;
                ctrlTargetSelect4Absolute.OnTargetTaskChanged += ctrlTargetSelect4Absolute_OnTargetTaskChanged;

                eventAbsRegisted = true;
            }
        }

        /// <summary>
        /// Applies a task-type change from the list to every target in the selected wells with the
        /// same detector name and an equal assay. Any task other than Standard zeroes the quantity.
        /// Standard replaces a non-positive quantity with
        /// ConcentrationHelper.DefaultStandardConcentration. Each updated target is then copied to
        /// other wells that share its sample id.
        /// </summary>
        void ctrlTargetSelect4Absolute_OnTargetTaskChanged(TargetSelectViewModel changedTarget)
        {
            foreach (var wvm in PlateCtrl.SelectCell)
            {
                foreach (var tsvm in wvm.Targets)
                {
                    // Targets are matched by detector name and Assay.AreEqual, not by reference,
                    // because targets in a well are separate objects from the list items
                    // (createTsvmRqAndAbs builds them with Clone).
                    if (tsvm.DetectorViewModel.Detector.Name == changedTarget.DetectorViewModel.Detector.Name
                        && tsvm.DetectorViewModel.Assay.AreEqual(changedTarget.DetectorViewModel.Assay))
                    {
                        ctrlTargetSelect4Absolute.setItemTaskType(tsvm, changedTarget.TaskType);
                        // Example: a Standard item with quantity 5.0 is switched to Unknown, so
                        // both the well target and the list item drop to 0.0.
                        if (changedTarget.TaskType != AssayTaskType.Standard)
                        {
                            ctrlTargetSelect4Absolute.setItemQuantity(tsvm, 0.0);
                            changedTarget.Quantity = 0.0;
                        }
                        else
                        {//标准品才可输入浓度
                            //当前值非法时设置为默认值
                            if (changedTarget.TaskType == AssayTaskType.Standard && (changedTarget.Quantity <= 0 || changedTarget.Quantity == ConcentrationHelper.DefaultStandardConcentration))
                            {
                                changedTarget.Quantity = ConcentrationHelper.DefaultStandardConcentration;
                                ctrlTargetSelect4Absolute.setItemQuantity(tsvm, ConcentrationHelper.DefaultStandardConcentration);
                            }
                        }

                        // Runs after the task and quantity are set, so the other wells receive the
                        // final values.
                        updataeTargetsWithSameSampleId(tsvm);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the list item's quantity to every matching target in the selected wells, matched
        /// the same way as the task handler, then passes each one on to the wells that share its
        /// sample id.
        /// </summary>
        void ctrlTargetSelect4Absolute_OnTargetQuantityChanged(TargetSelectViewModel changedTarget)
        {
            foreach (var wvm in PlateCtrl.SelectCell)
            {
                foreach (var tsvm in wvm.Targets)
                {
                    if (tsvm.DetectorViewModel.Detector.Name == changedTarget.DetectorViewModel.Detector.Name
                        && tsvm.DetectorViewModel.Assay.AreEqual(changedTarget.DetectorViewModel.Assay))
                    {
                        ctrlTargetSelect4Absolute.setItemQuantity(tsvm, changedTarget.Quantity);
                        updataeTargetsWithSameSampleId(tsvm);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps each selected well's targets in step with a checkbox in ctrlTargetSelect4Absolute.
        /// It first removes, depending on the experiment type, a target that would clash on the
        /// same channel. It then adds a new target when the item is checked or removes the existing
        /// one when it is unchecked. If the channel is refused, the item is unchecked again.
        /// </summary>
        void ctrlTargetSelect4Absolute_OnTargetCheckChanged(TargetSelectViewModel changedTarget)
        {
            foreach (var wvm in PlateCtrl.SelectCell)
            {
                // Matched by TargetName only, and used only in the relative branch to tell whether
                // the well already holds this target.
                var tsvmWithChangedTarget = wvm.Targets.FirstOrDefault(x => x.TargetName == changedTarget.TargetName);
                // For absolute and genotyping, the first well target on the changed item's channel
                // is removed whether the item was checked or unchecked, and its list entry is
                // cleared. Checking therefore replaces that channel's target. Unchecking usually
                // removes the target here, so the later removal branch finds nothing.
                if (MainPage.BaseDocument.Experiment.Properties.ExperimentType == ExperimentType.AbsoluteQuantitation || MainPage.BaseDocument.Experiment.Properties.ExperimentType == ExperimentType.Genotyping)
                {
                    //索引相同只能选一个
                    if (wvm.Targets.Count > 0)
                    {
                        foreach (var target in wvm.Targets)
                        {
                            if (target.Channel == changedTarget.Channel)
                            {
                                // In this branch the entries to clear are matched on both target
                                // name and channel; the relative branch below matches on name
                                // only.
                                clearSelectTargets(ctrlTargetSelect4Absolute.DetectorList, ctrlTargetSelect4Absolute.DetectorList.Where(x => x.TargetName == target.TargetName && x.Channel == target.Channel).ToArray());
                                wvm.Targets.Remove(target);
                                // The loop stops at the first same-channel target. Stopping right
                                // after Remove also keeps the foreach from going on through a
                                // collection it has just changed.
                                break;
                            }
                        }
                    }
                }
                else if (MainPage.BaseDocument.Experiment.Properties.ExperimentType == ExperimentType.RelativeQuantitation)
                {
                    // For relative quantitation a same-channel target is replaced only when a
                    // target not yet in the well is being checked; unchecking leaves other targets
                    // alone.
                    if (changedTarget.IsChecked == true && tsvmWithChangedTarget == null)
                    {//相对定量时，勾选新target时，需要取消同通道已有target的勾选状态
                        foreach (var target in wvm.Targets)
                        {
                            if (target.Channel == changedTarget.Channel)
                            {
                                clearSelectTargets(ctrlTargetSelect4Absolute.DetectorList, ctrlTargetSelect4Absolute.DetectorList.Where(x => x.TargetName == target.TargetName).ToArray());
                                wvm.Targets.Remove(target);
                                break;
                            }
                        }
                    }
                }

                //左侧列表项勾选状态变化时，实施同步变化
                var ddvm = changedTarget.DetectorViewModel;
                // Looks the target up by detector name and dye name, so each dye of a detector
                // counts as its own entry in the well.
                var tsvmWithCurrentDye = wvm.Targets.FirstOrDefault(x => x.TargetName == ddvm.Assay.Detector.Name && x.DyeName == ddvm.Assay.DyeName);
                if (changedTarget.IsChecked == true && tsvmWithCurrentDye == null)
                {
                    // The channel index is zero-based; checkCanAddTarget shows an error and
                    // returns false when the channel carries the passive reference dye, and the
                    // item is then unchecked again.
                    if (checkCanAddTarget(wvm, ddvm.Assay.ChannelIndex))
                    {
                        var newSvm = createTsvmRqAndAbs(wvm, changedTarget);
                        wvm.Targets.Add(newSvm);
                        // The new target can take its task type and quantity from another well
                        // with the same sample id, so the list item is updated to show what the
                        // well actually got.
                        if (changedTarget.TaskType != newSvm.TaskType)
                        {
                            ctrlTargetSelect4Absolute.setItemTaskType(changedTarget, newSvm.TaskType);
                            if (newSvm.TaskType == AssayTaskType.Standard)
                            {
                                ctrlTargetSelect4Absolute.setItemQuantity(changedTarget, newSvm.Quantity);
                            }
                        }
                    }
                    else
                    {
                        changedTarget.IsChecked = false;
                    }
                }
                else if (changedTarget.IsChecked == false && tsvmWithCurrentDye != null)
                {
                    wvm.Targets.Remove(tsvmWithCurrentDye);

                    ctrlTargetSelect4Absolute.setItemQuantity(changedTarget, 0);
                }
            }
        }

        /// <summary>
        /// Builds a well target from a list item through Clone and binds it to the well. If the
        /// well has a sample id, it looks for other wells with that sample id whose first target
        /// has the same name. It then takes the task type and quantity of the first target among
        /// them on the same channel. Example: B2 and B5 both hold sample S1, and B2's target on
        /// this channel is Standard at 100, so the new B5 target starts as Standard at 100. With no
        /// such well the target starts as Unknown with quantity 0.
        /// </summary>
        private TargetSelectViewModel createTsvmRqAndAbs(WellViewModel wvm, TargetSelectViewModel changedTarget)
        {
            var svm = changedTarget.Clone(wvm);
            svm.Well = wvm;
            bool QuantitySetBySampleId = false;

            // 相同SampleId同名Target任务和浓度
            if (!string.IsNullOrEmpty(wvm.SampleId))
            {
                var ws = getAllWellWithSameSampleIdAndTarget(wvm.WellIndex, changedTarget.TargetName, wvm.SampleId);
                if (ws.Count > 0)
                {
                    // The wells keep the order of allWells, so with several candidates the first
                    // well in that order decides.
                    var tsvms = ws.SelectMany(w => w.Targets.Where(t => t.Channel == changedTarget.Channel));
                    if (tsvms.Count() > 0)
                    {
                        svm.TaskType = tsvms.ElementAt(0).TaskType;
                        svm.Quantity = tsvms.ElementAt(0).Quantity;
                        QuantitySetBySampleId = true;
                    }
                }
            }

            if (!QuantitySetBySampleId)
            {
                svm.Quantity = 0;
                svm.TaskType = AssayTaskType.Unknown;
            }
            return svm;
        }

        /// <summary>
        /// Unchecks each given list entry, sets its task to Unused and its quantity to 0; a null
        /// array returns at once and an empty one changes nothing.
        /// </summary>
        private void clearSelectTargets(ObservableCollection<TargetSelectViewModel> list, params TargetSelectViewModel[] targets)
        {
            if (targets == null) return;
            foreach (var target in targets)
            {
                ctrlTargetSelect4Absolute.setItemCheckStatus(target, false);
                ctrlTargetSelect4Absolute.setItemTaskType(target, AssayTaskType.Unused);
                ctrlTargetSelect4Absolute.setItemQuantity(target, 0);
            }
        }

        /// <summary>
        /// Shows the first selected well in ctrlTargetSelect4Absolute. An entry found in the well
        /// is checked and shows the well target's task type, with its quantity only for Standard
        /// and 0 otherwise. An entry not found is unchecked, set to Unused and zeroed. The caller
        /// has already returned when nothing is selected, so wvm is never null here.
        /// </summary>
        private void onWellSelectedWhenAbsAndRq()
        {
            var wvm = PlateCtrl.SelectCell.FirstOrDefault();//孔排序方式下，会同步输入两个target的相同定量值，因此只取第一个选中孔

            //更改target显示状态时，不触发事件
            foreach (var targetSelect in ctrlTargetSelect4Absolute.DetectorList)
            {
                // Uses the same name-plus-assay match as the edit handlers, so what is shown and
                // what is edited refer to the same targets.
                var target = wvm.Targets.FirstOrDefault(t => (t.DetectorViewModel.Detector.Name == targetSelect.DetectorViewModel.Detector.Name && t.DetectorViewModel.Assay.AreEqual(targetSelect.DetectorViewModel.Assay)));
                if (target == null)
                {
                    ctrlTargetSelect4Absolute.setItemTaskType(targetSelect, AssayTaskType.Unused);
                    ctrlTargetSelect4Absolute.setItemQuantity(targetSelect, 0);
                    ctrlTargetSelect4Absolute.setItemCheckStatus(targetSelect, false);
                }
                else
                {
                    ctrlTargetSelect4Absolute.setItemCheckStatus(targetSelect, true);
                    ctrlTargetSelect4Absolute.setItemTaskType(targetSelect, target.TaskType);
                    if (target.TaskType == AssayTaskType.Standard)
                    {
                        ctrlTargetSelect4Absolute.setItemQuantity(targetSelect, target.Quantity);
                    }
                    else
                    {
                        ctrlTargetSelect4Absolute.setItemQuantity(targetSelect, 0);
                    }
                }
            }
        }


        //SNP控件或者相对定量控件的事件注册
        bool eventRegisted = false;
        /// <summary>
        /// Attaches the TargetSelectCtrl handlers once, guarded by eventRegisted, for the same
        /// reason as registerAbsEvents.
        /// </summary>
        private void registerSnpOrRelativeEvents()
        {
            if (!eventRegisted)
            {
                TargetSelectCtrl.OnTargetCheckChanged += TargetSelectCtrl_OnTargetCheckChanged;
                TargetSelectCtrl.OnTargetTaskChanged += TargetSelectCtrl_OnTargetTaskChanged;
                TargetSelectCtrl.OnTargetQuantityChanged += TargetSelectCtrl_OnTargetQuantityChanged;
                eventRegisted = true;
            }
        }

        private bool targetChangeTrigger = true;//用于标记是否要触发target被修改事件；为了避免孔切换时向孔内填入target造成数据混乱

        /// <summary>
        /// Handles a checkbox on a detector in TargetSelectCtrl, whose AssayList holds one checkbox
        /// per assay. It first makes the detector's task type consistent with its check state. It
        /// then visits every selected well and every assay. A newly checked assay missing from the
        /// well evicts targets of other detectors that share a channel, and is then added if its
        /// channel is allowed. An unchecked assay present in the well is removed.
        /// </summary>
        void TargetSelectCtrl_OnTargetCheckChanged(DetectorSelectViewModel changedTarget)
        {
            if (targetChangeTrigger)
            {
                if (changedTarget.IsChecked == false && changedTarget.TaskType != AssayTaskType.Unused)//当全部被取消选中时，将任务类型设置为为选中
                    TargetSelectCtrl.SetItemType(changedTarget, AssayTaskType.Unused);

                if (changedTarget.IsChecked == true)
                {
                    // When checked, the task type comes from the first checked assay's detector,
                    // with Unused turned into Unknown so a checked detector never shows Unused; a
                    // Standard task also brings its quantity.
                    var tmpASVM = changedTarget.AssayList.First(a => a.IsChecked);
                    var assayType = tmpASVM.DetectorSelectViewModel.TaskType;
                    if (assayType == AssayTaskType.Unused)
                    {
                        assayType = AssayTaskType.Unknown;
                    }
                    TargetSelectCtrl.SetItemType(changedTarget, assayType);
                    if (assayType == AssayTaskType.Standard)
                    {
                        TargetSelectCtrl.SetItemQuantity(changedTarget, tmpASVM.DetectorSelectViewModel.Quantity);
                    }
                }

                foreach (var wvm in PlateCtrl.SelectCell)
                {
                    var chanels = wvm.Targets.Select(x => x.Channel).ToList();
                    foreach (var assay in changedTarget.AssayList)
                    {
                        //target changed to selected
                        var tsvmWithCurrentDyeName = wvm.Targets.FirstOrDefault(x => x.TargetName == assay.Assay.Detector.Name && x.DyeName == assay.Assay.Assay.DyeName);
                        // Only assays that are checked now but have no target in the well are
                        // added; checked assays already present are left as they are.
                        if (assay.IsChecked && tsvmWithCurrentDyeName == null)
                        {
                            // 相同通道的detector都要删掉whether 通道被使用
                            for (int i = 0; i < wvm.Targets.Count; i++)
                            {
                                var target = wvm.Targets[i];

                                // Channels clash when any assay of the well target's detector has
                                // the same ChannelIndex as any assay of the newly checked
                                // detector. Example: a detector on channels 0 and 1 clashes with
                                // one on channel 1.
                                bool isSameChannel = false;
                                foreach (var aa in target.DetectorViewModel.Detector.Assays)
                                {
                                    if (assay.DetectorSelectViewModel.Detector.Assays.Where(x => x.ChannelIndex == aa.ChannelIndex).Count() > 0)
                                    {
                                        isSameChannel = true;
                                    }
                                }

                                // Targets of the same detector are kept, so checking a second
                                // assay of one detector does not remove the first.
                                if (!target.DetectorViewModel.Detector.AreEqual(assay.DetectorSelectViewModel.Detector)
                                    && isSameChannel)
                                {
                                    //removed the target with same index whether it is selected
                                    var oldTaregetInList = TargetSelectCtrl.DetectorList.First(d => d.Detector.AreEqual(target.DetectorViewModel.Detector));
                                    if (oldTaregetInList.IsChecked == true || oldTaregetInList.IsChecked == null)//未被选择的不产生属性变化
                                    {
                                        TargetSelectCtrl.SetItemCheckStatus(oldTaregetInList, false);
                                        TargetSelectCtrl.SetItemType(oldTaregetInList, AssayTaskType.Unused);
                                    }
                                    wvm.Targets.Remove(target);
                                    // Steps the index back after Remove so the element that slid
                                    // into the freed slot is checked too. Example: removing
                                    // Targets[1] of three moves the old Targets[2] to index 1,
                                    // which the next pass looks at.
                                    i--;
                                }

                            }

                            if (checkCanAddTarget(wvm, assay.Assay.Assay.ChannelIndex))
                            {
                                var tsvmNew = createTsvm(wvm, changedTarget, assay);
                                wvm.Targets.Add(tsvmNew);
                                if (changedTarget.TaskType != tsvmNew.TaskType)
                                {
                                    TargetSelectCtrl.SetItemType(changedTarget, tsvmNew.TaskType);
                                    if (tsvmNew.TaskType == AssayTaskType.Standard)
                                    {
                                        TargetSelectCtrl.SetItemQuantity(changedTarget, tsvmNew.Quantity);
                                    }
                                }
                            }
                            else
                            {
                                // The assay is unchecked when its channel is refused, and the
                                // whole detector is unchecked once none of its assays remains
                                // checked.
                                assay.IsChecked = false;
                                if (changedTarget.AssayList.All(a => a.IsChecked == false))
                                {
                                    changedTarget.IsChecked = false;
                                }
                            }

                        }
                        //target selected to unselected
                        else if (assay.IsChecked == false && tsvmWithCurrentDyeName != null)
                        {
                            wvm.Targets.Remove(tsvmWithCurrentDyeName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the detector's new task type to every target of that same Detector object in the
        /// selected wells, covering each of its assays, then passes it on to wells that share the
        /// sample id. Events raised while a well selection is being loaded are ignored.
        /// </summary>
        void TargetSelectCtrl_OnTargetTaskChanged(DetectorSelectViewModel changedTarget)
        {
            if (targetChangeTrigger)
            {
                foreach (var wvm in PlateCtrl.SelectCell)
                {
                    foreach (var tsvm in wvm.Targets)
                    {
                        //detector为同一个对象
                        if (tsvm.DetectorViewModel.Detector == changedTarget.Detector)
                        {
                            tsvm.TaskType = changedTarget.TaskType;
                            updataeTargetsWithSameSampleId(tsvm);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Same path as the task handler, but for the quantity: every target of the Detector object
        /// in the selected wells receives it and is then passed on.
        /// </summary>
        void TargetSelectCtrl_OnTargetQuantityChanged(DetectorSelectViewModel changedTarget)
        {
            if (targetChangeTrigger)
            {
                foreach (var wvm in PlateCtrl.SelectCell)
                {
                    foreach (var tsvm in wvm.Targets)
                    {
                        if (tsvm.DetectorViewModel.Detector == changedTarget.Detector)
                        {
                            tsvm.Quantity = changedTarget.Quantity;
                            updataeTargetsWithSameSampleId(tsvm);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the first selected well in TargetSelectCtrl. Each assay checkbox is set by whether
        /// the well holds that assay. The detector's own checkbox is three-state: unchecked for
        /// none, checked for all, null for some. Example: two assays with one in the well gives
        /// null. The task type comes from the well's first target of that detector.
        /// </summary>
        private void onWellSelectedWhenSnp()
        {
            var wvm = PlateCtrl.SelectCell.FirstOrDefault();//孔排序方式下，会同步输入两个target的相同定量值，因此只取第一个选中孔

            //更改target显示状态时，不触发事件
            foreach (var targetSelect in TargetSelectCtrl.DetectorList)
            {
                int assayCount = 0;
                foreach (var item in targetSelect.AssayList)
                {
                    var target = wvm.Targets.FirstOrDefault(t => (t.DetectorViewModel.Detector.Name == item.Assay.Detector.Name && t.DetectorViewModel.Assay.AreEqual(item.Assay.Assay)));
                    item.IsChecked = target != null ? true : false;
                    if (target != null)
                    {
                        assayCount++;
                    }
                }

                var target1 = wvm.Targets.FirstOrDefault(t => (t.DetectorViewModel.Detector.AreEqual(targetSelect.Detector)));
                if (assayCount == 0)
                {
                    TargetSelectCtrl.SetItemCheckStatus(targetSelect, false);
                    TargetSelectCtrl.SetTaskType(targetSelect, AssayTaskType.Unused);
                }
                else if (assayCount == targetSelect.AssayList.Count)
                {
                    TargetSelectCtrl.SetItemCheckStatus(targetSelect, true);
                }
                else
                {
                    TargetSelectCtrl.SetItemCheckStatus(targetSelect, null);
                }

                // An empty well shows every detector as Unused; a detector with no assay in the
                // well was already set to Unused above.
                if (wvm.Targets.Count == 0)
                {
                    TargetSelectCtrl.SetTaskType(targetSelect, AssayTaskType.Unused);
                }
                else if (assayCount > 0)
                {
                    if (target1 == null)
                    {
                        TargetSelectCtrl.SetTaskType(targetSelect, AssayTaskType.Unused);
                    }
                    else
                    {
                        TargetSelectCtrl.SetTaskType(targetSelect, target1.TaskType);
                    }
                }

                // A Standard task also shows that target's quantity in the list item.
                if (targetSelect.TaskType == AssayTaskType.Standard)
                {
                    targetSelect.Quantity = target1.Quantity;
                }
            }
        }

        /// <summary>
        /// Builds a new well target from an assay for the TargetSelectCtrl path. It inherits task
        /// type and quantity from the first target of the first other well with the same sample id
        /// whose first target carries the detector's name. Unlike createTsvmRqAndAbs, the channel
        /// is not compared. With no match it starts as Unknown with quantity 0.
        /// </summary>
        private TargetSelectViewModel createTsvm(WellViewModel wvm, DetectorSelectViewModel dsvm, AssaySelectViewModel asvm)
        {
            var newTsvm = new TargetSelectViewModel(asvm.Assay);
            newTsvm.Well = wvm;
            bool QuantitySetBySampleId = false;
            if (!string.IsNullOrEmpty(wvm.SampleId))
            {
                var w = getFirstWellWithSameSampleIdAndTarget(wvm.WellIndex, dsvm.DetectorName, wvm.SampleId);
                if (w != null)
                {
                    newTsvm.TaskType = w.Targets[0].TaskType;
                    newTsvm.Quantity = w.Targets[0].Quantity;
                    QuantitySetBySampleId = true;
                }
            }

            if (!QuantitySetBySampleId)
            {
                newTsvm.Quantity = 0;
                newTsvm.TaskType = AssayTaskType.Unknown;
            }
            return newTsvm;
        }

        /// <summary>
        /// Only wires plate, tab and sample events and installs checkSampleCanAdd as the gate
        /// SampleSelectCtrl consults before a sample may be chosen. Data binding waits until
        /// MainPage is set, because initDataSource reads the document from it.
        /// </summary>
        public SetupPlateSettingPage()
        {
            InitializeComponent();

            PlateCtrl.IsWellEditable = true;
            PlateCtrl.OnWellSelectChanged += PlateCtrl_OnWellSelectChanged;
            PlateCtrl.IsForAnalysis = true;
            PlateCtrl.IsForAnalysis = false;
            PlateCtrl.EventActive = true;//设置 事件转发到targetsetcontrol

            PlateCtrl.OnTabChanged += PlateCtrl_OnTabChanged;
            SampleSelectCtrl.Sample_Checked += SampleSelectCtrl_Checked;

            SampleSelectCtrl.CheckCanSelect = checkSampleCanAdd;
        }

        /// <summary>
        /// Converts the zero-based index to a channel number before comparing it with the passive
        /// reference dye's channel. Example: index 2 becomes channel 3 and is refused if the
        /// passive reference dye sits on channel 3. Without a passive reference dye every channel
        /// is allowed.
        /// </summary>
        private bool checkCanAddTarget(WellViewModel wvm, int addChannelIndex)
        {
            int addChannel = addChannelIndex + 1;

            var baseInfo = MainPage.BaseDocument.Experiment;

            if (!string.IsNullOrWhiteSpace(baseInfo.Properties.PassiveReferenceDyeName))
            {
                if (addChannel == baseInfo.Dyes.GetChannelByDye(baseInfo.Properties.PassiveReferenceDyeName))
                {
                    MsgBox.ShowError(string.Format(I18nHelper.GetMessage("SetupView.SetupPlate.ChannelXHasBeUsedAsPassiveReference"), addChannel)
);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Both checks share one error message; the sample is refused as soon as either fails.
        /// </summary>
        private bool checkSampleCanAdd(SampleSelectViewModel ssvm)
        {
            var msg = I18nHelper.GetMessage("SetupView.SetupPlate.SameTargetCannotSetDifferentTask");
            if (!checkAssayTaskTypeIsSame())
            {
                MsgBox.ShowError(msg);
                return false;
            }

            if (!checkUnselectedDetectorTaskIsSameWithSelected(ssvm))
            {
                MsgBox.ShowError(msg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects all targets from wells that already carry the candidate sample's id. Each
        /// target in the selected wells is compared with the first collected target of the same
        /// name and channel. The task type must match, and for Standard with the same assay name
        /// the quantity must match too. Example: sample S1 already has target X as Standard at 10
        /// elsewhere, and a selected well holds X as Standard at 5 with the same assay, so the
        /// result is false.
        /// </summary>
        private bool checkUnselectedDetectorTaskIsSameWithSelected(SampleSelectViewModel ssvm)
        {
            //--筛选出无关样本所属孔和样本自身所属孔中包含相同target，且任务类型相同的target--------
            var targetsBySampleId = allWells.Where(w => w.Targets.Count > 0
                                                     && w.SampleId == ssvm.SampleId)
                                            .SelectMany(wt => wt.Targets).ToList();
            if (targetsBySampleId.Count > 0)
            {
                foreach (var wvm in PlateCtrl.SelectCell)
                {
                    if (wvm.Targets.Count > 0)
                    {
                        foreach (var target in wvm.Targets)
                        {
                            var target1 = targetsBySampleId.FirstOrDefault(w => (w.TargetName == target.TargetName && w.Channel == target.Channel));
                            if (target1 != null)
                            {
                                if (target1.TaskType != target.TaskType || (target.TaskType == AssayTaskType.Standard
                                                && target.AssayName == target1.AssayName && target1.Quantity != target.Quantity))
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
        /// 判断所有选中的target类型是否相同
        /// </summary>
        /// <returns></returns>
        private bool checkAssayTaskTypeIsSame()
        {
            var tsvms = new List<TargetSelectViewModel>();
            foreach (var wvm in PlateCtrl.SelectCell)
            {
                if (wvm.Targets.Count > 0)
                {
                    foreach (var target in wvm.Targets)
                    {
                        var stvm = tsvms.FirstOrDefault(t => t.TargetName == target.TargetName && t.Channel == target.Channel);
                        if (stvm == null)
                        {
                            tsvms.Add(target);
                        }
                        else
                        {
                            if (stvm.TaskType != target.TaskType)
                            {
                                return false;
                            }
                            else
                            {
                                if (target.TaskType == AssayTaskType.Standard
                                    && target.AssayName == stvm.AssayName && target.Quantity != stvm.Quantity)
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
        /// On the first load after MainPage is set, the wells are bound and the first cell is
        /// selected; _isFristLoad then flips to false so later loads skip this. The target and
        /// sample lists are enabled only while some well is selected.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (MainPage != null)
            {
                if (_isFristLoad)
                {
                    initPlateWells();
                    PlateCtrl.SelectFirstCell();
                    _isFristLoad = !_isFristLoad;
                }
            }

            if (PlateCtrl.SelectCell == null || PlateCtrl.SelectCell.Count == 0)
            {
                TargetSelectCtrl.IsEnabled = false;
                SampleSelectCtrl.IsSampleEnabled = false;
            }
            else
            {
                TargetSelectCtrl.IsEnabled = true;
                SampleSelectCtrl.IsSampleEnabled = true;
            }

            // A selection that exists but is empty gets its first well selected; a null selection
            // is left as it is.
            if (PlateCtrl.SelectCell != null && PlateCtrl.SelectCell.Count == 0)
            {
                PlateCtrl.selectFirstWell();
            }
        }

        /// <summary>
        /// True until Page_Loaded has run initPlateWells once with MainPage set.
        /// </summary>
        private bool _isFristLoad = true;
        /// <summary>
        /// Requires Data_Context to hold a PlateSettingViewModel whose Wells is an
        /// ObservableCollection of RowWellViewModel. Every well is made editable before binding so
        /// the page can change targets and samples.
        /// </summary>
        private void initPlateWells()
        {
            var wellViewModel = (Data_Context as PlateSettingViewModel).Wells;
            
            //加载孔表格中已录入的target信息
            foreach (RowWellViewModel rowWVM in (ObservableCollection<RowWellViewModel>)wellViewModel)
            {
                foreach (var wellViewModel1 in rowWVM.RowWells)
                {
                    wellViewModel1.IsReadonly = false;
                }
            }

            PlateCtrl.InitDataBind(wellViewModel);
        }

        /// <summary>
        /// Keeps sample selection single-choice. Checking a sample unchecks all others and assigns
        /// it to every selected well. Unchecking removes it only from selected wells that hold that
        /// sample id. A null (partial) state changes nothing. The handler is ignored while a well
        /// selection is being loaded.
        /// </summary>
        private void SampleSelectCtrl_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (targetChangeTrigger)
            {
                //控制样本选择状态与孔样本选择状态
                var sample = SampleSelectCtrl.CheckSample;
                if (sample.IsChecked == true)
                {
                    //单选时，用于取消其它样本的checked状态
                    foreach (var ssvm in SampleSelectCtrl.SampleList.Where(x => x != sample))
                    {
                        ssvm.IsChecked = false;
                    }

                    //将选中的样本添加到相应孔
                    foreach (var cwvm in PlateCtrl.SelectCell)
                    {
                        cwvm.Sample = sample.Sample;
                    }
                }
                else if (sample.IsChecked == false)
                {
                    //从选中的孔中删除相应的孔样本
                    foreach (var wvm in PlateCtrl.SelectCell)
                    {
                        if (wvm.Sample != null && wvm.Sample.SampleId == sample.Sample.SampleId) wvm.Sample = null;
                    }
                }
            }
        }

        #region SNP编辑同步

        /// <summary>
        /// Filled on first read from PlateCtrl.WellViewModelList. Later reads return the same list
        /// reference until an import rebuilds the wells.
        /// </summary>
        private List<WellViewModel> _allWells;
        private List<WellViewModel> allWells
        {
            get
            {
                if (_allWells == null)
                {
                    _allWells = PlateCtrl.WellViewModelList;
                }
                return _allWells;
            }
        }

        /// <summary>
        /// 修改sampleid相同的target状态
        /// </summary>
        /// <param name="currentTarget"></param>
        private void updataeTargetsWithSameSampleId(TargetSelectViewModel currentTarget)
        {

            // Spreads currentTarget's task type to every other well with the same sample id and a
            // target of the same name and channel.
            if (string.IsNullOrEmpty(currentTarget.Well.SampleId))
            {//当SampleId为空时，可以不用同步
                return;
            }

            foreach (var well in allWells)
            {
                if (well.WellIndex == currentTarget.Well.WellIndex)
                {//当前编辑的孔不作处理
                    continue;
                }

                if (well.SampleId == currentTarget.Well.SampleId)
                {//只处理与当前target的样本id相同的孔中target状态
                    foreach (TargetSelectViewModel ts in well.Targets)
                    {//同名target要修改
                        if (currentTarget.TargetName == ts.TargetName && currentTarget.Channel == ts.Channel)
                        {
                            ts.TaskType = currentTarget.TaskType;
                            // The quantity is copied only when the assay name also matches and the
                            // task just copied is Standard. A switch to Unknown therefore leaves
                            // the other wells' quantities as they were.
                            if (currentTarget.AssayName == ts.AssayName && ts.TaskType == AssayTaskType.Standard)
                            {
                                ts.Quantity = currentTarget.Quantity;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an empty target name or sample id. Only a well's first target is
        /// compared, so a well holding the target in a later slot is not found.
        /// </summary>
        private WellViewModel getFirstWellWithSameSampleIdAndTarget(int currentWellIdx, string targetName, string sampleId)
        {
            if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(sampleId))
            {
                return null;
            }
            return allWells.FirstOrDefault(w => w.WellIndex != currentWellIdx
                                                && w.SampleId == sampleId
                                                && w.Targets.Count > 0
                                                && w.Targets[0].TargetName == targetName);
        }

        /// <summary>
        /// Same filter as getFirstWellWithSameSampleIdAndTarget but returns every match; empty
        /// inputs give null rather than an empty list.
        /// </summary>
        private List<WellViewModel> getAllWellWithSameSampleIdAndTarget(int currentWellIdx, string targetName, string sampleId)
        {
            if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(sampleId))
            {
                return null;
            }
            return allWells.Where(w => w.WellIndex != currentWellIdx
                                            && w.SampleId == sampleId
                                            && w.Targets.Count > 0
                                            && w.Targets[0].TargetName == targetName).ToList();
        }

        #endregion


        /// <summary>
        /// Enables the target and sample lists only while some well is selected. It then loads the
        /// first selected well into the active target list and sets each sample's tri-state check
        /// from the selection. Example: three wells are selected and two hold sample S1, so S1
        /// shows null.
        /// </summary>
        void PlateCtrl_OnWellSelectChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            if (PlateCtrl.SelectCell == null || PlateCtrl.SelectCell.Count == 0)
            {
                TargetSelectCtrl.IsEnabled = false;
                SampleSelectCtrl.IsSampleEnabled = false;
            }
            else
            {
                TargetSelectCtrl.IsEnabled = true;
                SampleSelectCtrl.IsSampleEnabled = true;
            }

            // Returning here happens before targetChangeTrigger is cleared, so the handlers stay
            // active when nothing is selected.
            var wvm = PlateCtrl.SelectCell == null ? null : PlateCtrl.SelectCell.FirstOrDefault();
            if (wvm == null) return;
            // Handlers stay muted from here until the end of this method.
            targetChangeTrigger = false;

            //获得新选中的小孔信息
            if (!IsAbsoluteOrRelative)
            {//SNP
                onWellSelectedWhenSnp();
            }
            else
            {
                onWellSelectedWhenAbsAndRq();
            }

            foreach (var ssvm in SampleSelectCtrl.SampleList)
            {
                var count = 0;
                foreach (var wellViewModel in PlateCtrl.SelectCell)
                {
                    if (wellViewModel.Sample != null && wellViewModel.Sample.SampleId == ssvm.SampleId)
                        count++;
                }
                if (count == PlateCtrl.SelectCell.Count())
                    SampleSelectCtrl.SetSampleCheckStatus(ssvm, true);
                else if (count == 0)
                    SampleSelectCtrl.SetSampleCheckStatus(ssvm, false);
                else
                    SampleSelectCtrl.SetSampleCheckStatus(ssvm, null);
            }
            targetChangeTrigger = true;//事件时再允许触发
        }

        /// <summary>
        /// Only the first tab (index 0) lets the user pick samples and use
        /// ctrlTargetSelect4Absolute.
        /// </summary>
        private void PlateCtrl_OnTabChanged(object sender, EventArgs e)
        {
            var tb = (TabControl)sender;
            SampleSelectCtrl.IsEnabled = tb.SelectedIndex == 0;
            ctrlTargetSelect4Absolute.IsEnabled = tb.SelectedIndex == 0;
        }

        /// <summary>
        /// Reacts only to IsRunning changes; the handler is attached in the MainPage setter.
        /// </summary>
        private void BaseDocument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRunning")
            {
                var doc = sender as PcrDocument;
                controlPlateEnable(doc);
            }
        }


        /// <summary>
        /// Baseline measurements keep the plate locked and normal experiments keep it editable
        /// whatever the run state. Any other experiment is locked while running or once it has
        /// results.
        /// </summary>
        private void controlPlateEnable(PcrDocument doc)
        {
            //正在扩增的实验在扩增过程中，需要保持灵敏此页设置
            if (ExperimentPurpose.IsBaselineMeasurement(doc.Experiment))
            {
                setPlateEnable(false);
            }
            else if (ExperimentPurpose.IsNormalExperiment(doc.Experiment))
            {
                setPlateEnable(true);
            }
            else
            {
                if (doc.IsRunning || doc.Experiment.HasResult())
                {
                    setPlateEnable(false);
                }
                else
                {
                    setPlateEnable(true);
                }
            }
        }

        /// <summary>
        /// The target and sample area and well editing are always switched together, so the lists
        /// never stay usable over a locked plate.
        /// </summary>
        private void setPlateEnable(bool enable)
        {
            gridTargetAndSample.IsEnabled = enable;
            PlateCtrl.IsWellEditable = enable;
        }

        private void expTarget_Expanded(object sender, RoutedEventArgs e)
        {
            setAuto();
        }

        private void expSampleInfo_Expanded(object sender, RoutedEventArgs e)
        {
            setAuto();
        }

        private void expTarget_Collapsed(object sender, RoutedEventArgs e)
        {
            setAuto();
        }

        private void expSampleInfo_Collapsed(object sender, RoutedEventArgs e)
        {
            setAuto();
        }

        /// <summary>
        /// Sizes the two expander rows. A collapsed target list gets 20 pixels and a collapsed
        /// sample list gets 30. When expanded, the rows share space 1:2 as star heights. Example:
        /// with both expanded and 300 pixels free, the rows get 100 and 200. Nothing runs until
        /// both expanders exist, since their events can fire while the layout is still loading.
        /// </summary>
        private void setAuto()
        {
            if (expTarget == null || expSampleInfo == null)
                return;

            if (!expTarget.IsExpanded)
            {
                gridTargetAndSample.RowDefinitions[0].Height = new GridLength(20);
            }
            else
            {
                gridTargetAndSample.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            }

            if (!expSampleInfo.IsExpanded)
            {
                gridTargetAndSample.RowDefinitions[2].Height = new GridLength(30);
            }
            else
            {
                gridTargetAndSample.RowDefinitions[2].Height = new GridLength(2, GridUnitType.Star);
            }
        }

        #region Sample Display column

        /// <summary>
        /// Each read asks the experiment's column setting afresh, so the list follows current
        /// settings.
        /// </summary>
        IEnumerable<ColumnDef> SampleColumns
        {
            get
            {
                return MainPage.BaseDocument.Experiment.ColumnSetting.GetSampleColumns();
            }
        }

        /// <summary>
        /// Fills the display-column combo box with column name as key and localized name as value,
        /// leaving out SampleId and Color. Dictionary.Add throws if a name appears twice. A
        /// starting column is chosen only when SampleSelectCtrl has none: the saved view state
        /// first, otherwise SampleName.
        /// </summary>
        void initSampleColComboBox()
        {
            var comboboxList = new Dictionary<string, string>();

            var columns = SampleColumns;

            foreach (var item in columns)
            {
                if (item.Name == KnownColumns.SampleId || item.Name == KnownColumns.Color)
                {
                    continue;
                }
                comboboxList.Add(item.Name, item.GetLocalizedName());
            }

            cmbDisplayCols.ItemsSource = comboboxList;

            if (string.IsNullOrEmpty(SampleSelectCtrl.DisplayCol))
            {
                string selected = MainPage.BaseDocument.Experiment.ViewState.GetPlateSampleColumnName();
                if (string.IsNullOrEmpty(selected))
                {
                    selected = KnownColumns.SampleName;
                }

                SampleSelectCtrl.DisplayCol = selected;
                // IndexOf returns -1 when the chosen column is not in the list, which leaves the
                // combo box with no selection.
                cmbDisplayCols.SelectedIndex = comboboxList.Keys.ToList().IndexOf(SampleSelectCtrl.DisplayCol);
            }
        }

        #endregion

        /// <summary>
        /// Ignores events that only remove a selection. The item is one of the dictionary's
        /// key/value pairs, and its key is sent to the plate and the sample list and saved in the
        /// view state.
        /// </summary>
        private void cmbDisplayCols_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
                return;

            var selected = ((KeyValuePair<string, string>)e.AddedItems[0]).Key;

            PlateCtrl.DisplayColumn = selected;
            SampleSelectCtrl.DisplayCol = selected;

            MainPage.BaseDocument.Experiment.ViewState.SetPlateSampleColumnName(selected);
        }

        /// <summary>
        /// Shows the target list that fits the experiment type and attaches its events before
        /// binding the detectors. It then binds samples, display columns and the plate's sample
        /// list. Non-normal experiments hide the sample grid and shrink its row to zero. The lock
        /// state is applied last, on top of the document-wide IsDocumentEditAble.
        /// </summary>
        private void initDataSource()
        {
            if (IsAbsoluteOrRelative)
            {
                ctrlTargetSelect4Absolute.Visibility = Visibility.Visible;
                TargetSelectCtrl.Visibility = Visibility.Collapsed;
                ctrlTargetSelect4Absolute.InitDataBind(MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors);
                registerAbsEvents();
            }
            else
            {
                registerSnpOrRelativeEvents();
                TargetSelectCtrl.Visibility = Visibility.Visible;
                ctrlTargetSelect4Absolute.Visibility = Visibility.Collapsed;
                TargetSelectCtrl.InitDataBind(MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors);
            }

            SampleSelectCtrl.InitDataBind(MainPage.BaseDocument.ExperimentViewModel);
            initSampleColComboBox();

            PlateCtrl.SampleList = MainPage.BaseDocument.ExperimentViewModel.SampleInfoViewModel.Samples;

            this.IsEnabled = _MainPage.BaseDocument.IsDocumentEditAble;

            if (!ExperimentPurpose.IsNormalExperiment(_MainPage.BaseDocument.Experiment))
            {
                gridSample.Visibility = Visibility.Collapsed;
                gridTargetAndSample.RowDefinitions[2].Height = new GridLength(0);
            }

            controlPlateEnable(_MainPage.BaseDocument);
        }

        /// <summary>
        /// After an import the page is rebuilt from the new data. The allWells cache is dropped so
        /// its next read fetches the rebuilt well list.
        /// </summary>
        void PlateSettingViewModel_OnSetupOptionsImported(object sender, EventArgs e)
        {
            // 重新初始化数据
            initDataSource();
            initPlateWells();
            _allWells = null;

            PlateCtrl.SetPlateAsRenderSize();
        }

        #region IPcrSubPage 成员

        /// <summary>
        /// The setter attaches the import and property-change handlers and builds the page's data.
        /// It has to run before Page_Loaded can bind the wells, which checks MainPage first.
        /// </summary>
        public IPcrMainPage MainPage
        {
            get
            {
                return _MainPage;
            }
            set
            {
                _MainPage = value;
                _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.OnSetupOptionsImported += PlateSettingViewModel_OnSetupOptionsImported;
                initDataSource();
                _MainPage.BaseDocument.PropertyChanged += BaseDocument_PropertyChanged;
            }
        }
        IPcrMainPage _MainPage;
        /// <summary>
        /// Wraps the control's DataContext; initPlateWells expects a PlateSettingViewModel here.
        /// </summary>
        public object Data_Context
        {
            get
            {
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
                PlateSettingViewModel vm = Data_Context as PlateSettingViewModel;
            }
        }
        public void PageNavigated()
        {

        }
        /// <summary>
        /// Flushes pending UI work with DoEvents so in-progress edits reach the view models. It
        /// then commits the visible target list's edit, reports the content change, and fires the
        /// analysis-setting change only for experiments that already have results. It always
        /// returns true, so leaving the page is never blocked.
        /// </summary>
        public bool RequireNavigateOut()
        {
            Qualero.LineGene.View.UI.DispatcherHelper.DoEvents();
            if (IsAbsoluteOrRelative)
            {
                ctrlTargetSelect4Absolute.CommitEdit();
            }
            else
            {
                TargetSelectCtrl.CommitEdit();
            }
            MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();

            if (MainPage.BaseDocument.Experiment.HasResult() && MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
            {
                MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
            }

            return true;
        }
        /// <summary>
        /// 是否是ABS 或者 Relative
        /// </summary>
        private bool IsAbsoluteOrRelative
        {
            // Genotyping is counted here as well, so genotyping experiments use
            // ctrlTargetSelect4Absolute and onWellSelectedWhenAbsAndRq.
            get
            {
                return MainPage.BaseDocument.Experiment.Properties.ExperimentType == ExperimentType.AbsoluteQuantitation ||
                       MainPage.BaseDocument.Experiment.Properties.ExperimentType == ExperimentType.RelativeQuantitation ||
                       MainPage.BaseDocument.Experiment.Properties.ExperimentType == ExperimentType.Genotyping;
            }
        }

        /// <summary>
        /// Entering the page is always allowed.
        /// </summary>
        public bool RequireNavigateIn()
        {
            return true;
        }

        /// <summary>
        /// Only PlateCtrl is disposed, through an explicit IDisposable cast.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)PlateCtrl).Dispose();
        }
        #endregion
    }
}
