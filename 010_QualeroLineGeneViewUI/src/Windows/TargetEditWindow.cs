/*
 * Edits one detector (target) of a target library in a dialog that shows one grid row per assay,
 * each tied to a channel through its dye. The user can rename assays, pick dyes, add assays on
 * free channels and delete them. Setting TargetLibraryEditor drives all setup and backs up the
 * current detector before any change; closing without DialogResult true restores that backup,
 * while OK validates and then saves the row list. Grid columns are reached by fixed index (allele
 * label, assay name, dye), and Add/Delete states are refreshed after first render and after each
 * add or delete.
 */
namespace Qualero.LineGene.View.UI.Windows
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.View.Commons.Collections;
    using Qualero.LineGene.View.Models.ViewModels;
    using Qualero.LineGene.View.UI.Common;
    using Qualero.LineGene.View.UI.Controls;
    using Qualero.LineGene.View.Commons.Util;
    using Microsoft.Windows.Controls;

    using DataGrid = Microsoft.Windows.Controls.DataGrid;
    using DataGridTemplateColumn = Microsoft.Windows.Controls.DataGridTemplateColumn;

    /// <summary>
    /// TargetEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TargetEditWindow : Window
    {
        /// <summary>
        /// 标记起用的试剂名栏位
        /// </summary>
        private const int AlleleDspPosition = 0;

        /// <summary>
        /// 标记起用栏位
        /// </summary>
        private const int AssayNamePosition = 1;

        /// <summary>
        /// 色素栏的序号
        /// </summary>
        private const int DyePosition = 2;

        /// <summary>
        /// 当前操作的靶标
        /// </summary>
        private Detector editDetector;

        /// <summary>
        /// 当前操作的目标所在的目标库编辑器
        /// </summary>
        private TargetLibraryEditor targetLibraryEditor;

        /// <summary>
        /// 数据源列表
        /// </summary>
        private TargetLibraryViewModelList souceList;

        /// <summary>
        /// 初始化 <see cref="TargetEditWindow"/> 类的新实例。
        /// </summary>
        public TargetEditWindow()
        {
            this.InitializeComponent();

            // Binding the color command at window level lets elements inside this window that
            // raise it reach OnExecuteCommand and OnCanExecuteCommand.
            this.CommandBindings.Add(
                new CommandBinding(
                    ManagedDocumentCommands.SelectColorCommand,
                    this.OnExecuteCommand,
                    this.OnCanExecuteCommand));
        }

        /// <summary>
        /// 判断是否SNP靶标
        /// </summary>
        public bool IsSNP
        {
            get
            {
                // Without an editor the target is treated as non-SNP.
                if (this.TargetLibraryEditor == null)
                {
                    return false;
                }

                return this.TargetLibraryEditor.ExperimentType == ExperimentType.Snp;
            }
        }

        /// <summary>
        /// 靶标库编辑窗体的数据源
        /// 数据源改变时，需要重新加载UI，应该创建新窗体
        /// </summary>
        public TargetLibraryEditor TargetLibraryEditor
        {
            get
            {
                return this.targetLibraryEditor;
            }

            set
            {
                // Order matters: the field is set first because every following helper reads it,
                // and the backup is taken before any editing so OnClosing can restore it. Each
                // assignment rebuilds the template, the rows and the column layout, and widens the
                // window again outside the diagnosis build.
                this.targetLibraryEditor = value;
                this.targetLibraryEditor.BackupCurrentDetector();
                this.editDetector = value.CurrentDetector;
                this.setDyeDataTemplate();
                this.createDataSource();
                this.hiddenButtons();
                this.initDataGrid();
            }
        }

        /// <summary>
        /// Called when [execute command].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnExecuteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ManagedDocumentCommands.SelectColorCommand)
            {
                // The element passed as command parameter is handed to the color window, and its
                // palette is the detector color table converted from System.Drawing colors to WPF
                // colors.
                ColorSelectWindow window = new ColorSelectWindow(e.Parameter as FrameworkElement, 8, 420);
                List<System.Windows.Media.Color> colors = new List<System.Windows.Media.Color>();
                foreach (var item in ColorTables.DetectorColors)
                {
                    colors.Add(ColorHelper.DrawingColor2MediaColor(item));
                }

                window.ColorSource = colors;
                window.Owner = this;
                // Shown modally with this window as owner, so the editor is blocked until the
                // color window closes.
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Called when [can execute command].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnCanExecuteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Command == ManagedDocumentCommands.SelectColorCommand)
            {
                // Only enabled when the parameter is a FrameworkElement; otherwise CanExecute
                // stays false and the command is disabled.
                if (e.Parameter is FrameworkElement)
                {
                    e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// 初始化表格的样式
        /// </summary>
        private void initDataGrid()
        {
            // SNP mode shows the allele label column in place of the assay-name column.
            if (this.IsSNP)
            {
                this.dgTarget.Columns[AlleleDspPosition].Visibility = Visibility.Visible;
                this.dgTarget.Columns[AlleleDspPosition].Header = I18nHelper.GetMessage("SetupView.Target.Allele");
                this.dgTarget.Columns[AssayNamePosition].Visibility = Visibility.Collapsed;
            }
            else
            {
                this.dgTarget.Columns[AlleleDspPosition].Visibility = Visibility.Collapsed;
                this.dgTarget.Columns[AssayNamePosition].Visibility = Visibility.Visible;
            }

            // Outside the diagnosis build the window grows by 200 and MinWidth is set equal to
            // MaxWidth, pinning the width. The assay-name column is hidden in both modes before
            // AssayColumnInitializer is run on the grid.
            if (!AppHelper.IsDiagnosisVersion)
            {
                this.MinWidth = this.MaxWidth = this.MaxWidth + 200d;
                this.dgTarget.Width += 200d;
                this.dgTarget.Columns[AssayNamePosition].Visibility = Visibility.Collapsed;
                AssayColumnInitializer.Initialize(this.dgTarget);
            }
        }

        /// <summary>
        /// 隐藏不用的按钮(光谱校准实验和SNP实验时无法添加和删除目标）
        /// </summary>
        private void hiddenButtons()
        {
            if (this.TargetLibraryEditor.ExperimentType == ExperimentType.SpectralCalibration
                || this.TargetLibraryEditor.ExperimentType == ExperimentType.Snp)
            {
                // Only the panel is hidden; the enabled state of the buttons inside it is still
                // set by controlAddAndDelButton.
                this.gridAdd2Delete.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 设置色素选择控键
        /// </summary>
        private void setDyeDataTemplate()
        {
            // The template's ItemsSource is the editor's dye list, so it can only be built after
            // targetLibraryEditor is assigned.
            DataTemplate dt = new DataTemplate();
            FrameworkElementFactory factory = new FrameworkElementFactory(typeof(ComboBox));
            factory.SetValue(ForegroundProperty, Brushes.Black);
            factory.SetValue(BackgroundProperty, Brushes.Blue);
            // A two-way binding on DyeName with the PropertyChanged trigger writes a new selection
            // to the row as soon as it changes, not when the cell loses focus.
            Binding binding = new Binding();
            binding.Path = new PropertyPath("DyeName");
            binding.Mode = BindingMode.TwoWay;
            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            factory.SetBinding(ComboBox.SelectedValueProperty, binding);
            // Items are displayed and matched by dye Name, so DyeName must hold a dye's Name for
            // the combo box to show a selection.
            factory.SetValue(ComboBox.DisplayMemberPathProperty, "Name");
            factory.SetValue(ComboBox.SelectedValuePathProperty, "Name");
            factory.SetValue(ComboBox.ItemsSourceProperty, this.targetLibraryEditor.Dyes);
            dt.VisualTree = factory;
            (this.dgTarget.Columns[DyePosition] as DataGridTemplateColumn).CellTemplate = dt;
        }

        /// <summary>
        /// 创建数据源
        /// </summary>
        private void createDataSource()
        {
            // The detector itself is the window's DataContext, while the rows come from a
            // view-model list built over the dyes and that same detector.
            this.DataContext = this.editDetector;
            this.souceList = new TargetLibraryViewModelList(this.TargetLibraryEditor.Dyes.ToList(), this.editDetector);
            // SNP rows get their allele labels before the list is bound to the grid.
            if (this.IsSNP)
            {
                this.initDataSourceSNP();
            }

            this.dgTarget.ItemsSource = this.souceList;
        }

        /// <summary>
        /// 初始化SNP
        /// 由于SNP实验时候每次有两个通道故使用等位基因名称替代通道号
        /// </summary>
        private void initDataSourceSNP()
        {
            if (!this.IsSNP)
            {
                return;
            }

            // Labels are applied only when there are exactly two rows; any other count leaves
            // AlleleDspName unset.
            if (this.souceList.Count == 2)
            {
                this.souceList[0].AlleleDspName = I18nHelper.GetMessage("SetupView.Target.Allele1");
                this.souceList[1].AlleleDspName = I18nHelper.GetMessage("SetupView.Target.Allele2");
            }
        }

        /// <summary>
        /// 添加通道
        /// </summary>
        /// <returns>新通道</returns>
        private Assay newAssay()
        {
            // The editor creates the assay, and this method gives it the first dye on the lowest
            // free channel; e.g. with assays on channels 1 and 2 it takes a dye on channel 3.
            Assay newAssay = this.TargetLibraryEditor.CreateAssay();

            // 通过此功能建立新的通道时，需要从再分配一个色素，从通道找起
            int nextC = this.nextVaildChannel();
            // -1 means every channel up to the highest dye channel is taken;
            // controlAddAndDelButton disables Add in that state.
            if (nextC != -1)
            {
                newAssay.Dye = this.targetLibraryEditor.Dyes.First(ud => ud.Channel == nextC);
            }
            else
            {
                throw new Exception();
            }

            return newAssay;
        }

        /// <summary>
        /// 取当前通道及未被占用通道的色素
        /// </summary>
        /// <param name="currentC">当前通道</param>
        /// <returns>
        /// 返回一个色素集合
        /// </returns>
        private List<Dye> createItemsSource(int currentC)
        {
            // Keeps the dyes on currentC plus the dyes on channels that no assay of the first
            // current detector uses; e.g. with channels 1 and 2 in use and currentC 2, channel-2
            // dyes stay and channel-1 dyes are dropped.
            List<Dye> dataList = new List<Dye>();
            Detector dete = this.souceList.CurrentDetectors().First();
            // usedChannels is a deferred query, so it is evaluated again for each dye checked.
            var usedChannels = dete.Assays.Select(a => a.Dye.Channel);
            foreach (var d in this.targetLibraryEditor.Dyes)
            {
                if (d.Channel == currentC)
                {
                    dataList.Add(d);
                }
                else
                {
                    if (!usedChannels.Contains(d.Channel))
                    {
                        dataList.Add(d);
                    }
                }
            }

            return dataList;
        }

        /// <summary>
        /// 寻找下一个有效数据
        /// </summary>
        /// <returns>
        /// 下一个有效通道
        /// </returns>
        private int nextVaildChannel()
        {
            // Scans channels 1 up to the highest dye channel and returns the first one no assay
            // uses, or -1 when all are used; e.g. dye channels 1 to 4 with assays on 1, 2 and 4
            // give 3.
            int nextChannel = -1;
            Detector dete = this.souceList.CurrentDetectors().First();
            // The loop index starts at zero while channels start at 1, hence i + 1 in the checks.
            for (int i = 0; i < this.targetLibraryEditor.Dyes.Max(d => d.Channel); i++)
            {
                if (dete.Assays.Any(a => (a.Dye.Channel == i + 1)))
                {
                    continue;
                }
                else
                {
                    nextChannel = i + 1;
                    break;
                }
            }

            return nextChannel;
        }

        /// <summary>
        /// 查询是否允许添加
        /// 依据是否还有空闲通道
        /// </summary>
        /// <returns> 可以添加返回<code>TRUE</code> 其他返回<code>FALSE</code></returns>
        private bool checkCanAdd()
        {
            return nextVaildChannel() > -1;
        }

        /// <summary>
        /// 查询是否允许删除
        /// 靶标数量大于1时允许删除
        /// </summary>
        /// <returns>允许删除返回<code>TRUE</code> 其他返回<code>FALSE</code></returns>
        private bool checkCanDel()
        {
            return this.souceList.Count > 1;
        }

        /// <summary>
        /// 控制添加与删除按钮
        /// </summary>
        private void controlAddAndDelButton()
        {
            this.btnAdd.IsEnabled = this.checkCanAdd();
            this.btnDel.IsEnabled = this.checkCanDel();
        }

        /// <summary>
        /// 检查所有靶标是否可以保存
        /// </summary>       
        /// <returns>如果可以保存返回<see langword="TRUE"/>如果不可以保存返回<code>FALSE</code>返回</returns>
        private bool checkCanSave()
        {
            // Checks run in order and stop at the first failure, selecting the offending row or
            // the target name box so the user sees what to change.
            List<string> assayName = new List<string>();
            List<int> channel = new List<int>();
            var dyeNames = this.targetLibraryEditor.Dyes.Select(d => d.Name);
            // The target name must differ from every other detector in the library; the current
            // detector is excluded by reference.
            if (this.TargetLibraryEditor.Detectors.Any(d => d != this.TargetLibraryEditor.CurrentDetector
                && d.Name == this.TargetLibraryEditor.CurrentDetector.Name))
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("TargetEditWindow.DuplicatedTargetName"));
                this.txbTarget.Focus();
                this.txbTarget.SelectAll();
                return false;
            }

            foreach (TargetLibraryViewModel item in this.souceList)
            {
                string assay = item.AssayName;
                // Blank assay names are neither checked nor recorded, so several rows may leave
                // the name empty.
                if (!string.IsNullOrWhiteSpace(assay))
                {
                    // An assay name equal to any dye name is rejected.
                    if (dyeNames.Contains(assay))
                    {
                        this.dgTarget.SelectedItem = item;
                        MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("TargetEditWindow.AssayNameCannotTheSameAsAnyDyeName"));
                        return false;
                    }

                    if (assayName.Contains(assay))
                    {
                        this.dgTarget.SelectedItem = item;
                        MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("TargetEditWindow.DuplicatedAssay"));
                        return false;
                    }

                    assayName.Add(assay);
                }

                // The channel check runs for every row, named or not; e.g. two rows both at
                // ChannelIndex 2 fail on the second one.
                if (channel.Contains(item.Assay.ChannelIndex))
                {
                    this.dgTarget.SelectedItem = item;
                    MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("TargetEditWindow.DuplicatedChannel"));
                    return false;
                }

                channel.Add(item.Assay.ChannelIndex);
            }

            return true;
        }

        /// <summary>
        /// 对话框关闭时，修改取消操作后
        /// DetectorViewModel.HideChannelCallback是并没有及时归位
        /// 导致下次打开编辑窗体时UI异常
        /// </summary>
        /// <param name="e"> 传递事件数据</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // DialogResult is false after Cancel and null when the window is closed another way,
            // so both restore the detector backed up when TargetLibraryEditor was set.
            if (this.DialogResult != true)
            {
                this.TargetLibraryEditor.RestoreCurrentDetector();
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// 窗体绘制完后的回调
        /// </summary>
        /// <param name="e">传递数据</param>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Initial Add/Delete states are set once the content is shown, after the row list has
            // been filled.
            this.controlAddAndDelButton();
        }

        /// <summary>
        /// 选择变更事件处理
        /// </summary>
        /// <param name="sender">数据</param>
        /// <param name="e">事件数据</param>
        private void cc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// 添加通道
        /// </summary>
        /// <param name="sender">传递事件对象</param>
        /// <param name="e">传递数据</param>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // The assay is added to both the detector model and the grid's row list so the two
            // stay in step, then button states are refreshed so Add is disabled once no channel is
            // left.
            Assay assay = this.newAssay();
            this.editDetector.Assays.Add(assay);

            TargetLibraryViewModel vm = new TargetLibraryViewModel(this.TargetLibraryEditor.Dyes.ToList(), this.editDetector, assay);
            this.souceList.Add(vm);

            this.controlAddAndDelButton();
        }

        /// <summary>
        /// 删除选中的通道
        /// </summary>
        /// <param name="sender">传递事件对象</param>
        /// <param name="e">传递数据</param>
        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            if (this.dgTarget.SelectedItems.Count == 0)
            {
                return;
            }

            // After each removal i steps back so the item shifted into slot i is read next;
            // checkCanDel keeps at least one row, and once it refuses, the loop just moves on.
            for (int i = 0; i < this.dgTarget.SelectedItems.Count; i++)
            {
                TargetLibraryViewModel vm = this.dgTarget.SelectedItems[i] as TargetLibraryViewModel;
                if (this.checkCanDel())
                {
                    this.editDetector.Assays.Remove(vm.Assay);
                    this.souceList.Remove(vm);
                    i--;
                }
            }
            this.controlAddAndDelButton();
        }

        /// <summary>
        /// 确定保存
        /// </summary>
        /// <param name="sender">传递事件对象</param>
        /// <param name="e">传递数据</param>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // When validation fails nothing is saved and the dialog stays open.
            if (!this.checkCanSave())
            {
                return;
            }

            // Rows are saved before DialogResult true closes the dialog, which also keeps
            // OnClosing from restoring the backup.
            this.souceList.Save();
            this.DialogResult = true;
        }

        /// <summary>
        /// 取消编辑
        /// </summary>
        /// <param name="sender">传递事件对象</param>
        /// <param name="e">传递数据</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog, and OnClosing then restores the backed-up detector.
            this.DialogResult = false;
        }
    }
}
