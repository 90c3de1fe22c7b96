/*
 * Lets the user browse, add, edit and delete targets (detectors) and their assays held by a
 * TargetLibraryEditor, and optionally pick some of them. Each grid row pairs a detector with one
 * of its assays. Assigning TargetLibraryEditor configures the grid columns, but the rows are only
 * built once the window content is rendered, so the editor must be set before the window is shown.
 * Add and edit open a TargetEditWindow on the editor's CurrentDetector and then rebuild or extend
 * the row list. Every close writes both the row list and the editor back through their Save
 * methods.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.ViewModels;
using GongSolutions.Wpf.DragDrop;

#endregion

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for TargetLibraryWindow.xaml
    /// </summary>
    public partial class TargetLibraryWindow
    {
        /// <summary>
        /// Grid column indices of the allele label column and the assay name column, which
        /// initDataGrid toggles.
        /// </summary>
        private const int AlleleDspPosition = 1;
        private const int AssayNamePosition = 2;
        Services.ExperimentEditHelpers.TargetLibraryEditor targetLibraryEditor;
        TargetLibraryViewModelList TargetLibraryViewModelList;
        public bool IsSNP
        {
            get
            {
                // Without an editor the window is treated as non-SNP.
                if (TargetLibraryEditor == null)
                {
                    return false;
                }
                return TargetLibraryEditor.ExperimentType == ExperimentType.SNP;
            }
        }
        public Qualero.LineGene.Services.ExperimentEditHelpers.TargetLibraryEditor TargetLibraryEditor
        {
            get
            {
                return this.targetLibraryEditor;
            }

            set
            {
                this.targetLibraryEditor = value;
                // Column visibility depends on the editor's experiment type, so the grid is
                // reconfigured on every assignment.
                initDataGrid();
            }
        }
        private bool isSelecteAble = true;
        public bool IsSelectAble
        {

            get
            {
                return isSelecteAble;
            }

            set
            {
                isSelecteAble = value;
                if (!isSelecteAble)
                {
                    // Setting the property back to true does not show the button again.
                    btnSelect.Visibility = Visibility.Hidden;
                }
            }
        }
        public TargetLibraryWindow()
        {
            this.InitializeComponent();
            // 使模式修饰器启动在主视窗的中央
            this.Owner = System.Windows.Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // Keeps the Edit button enabled only while the selection lies within one detector.
            dgTarget.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(dgTarget_SelectionChanged);
        }
        private void initDataGrid()
        {
            if (IsSNP)
            {
                dgTarget.Columns[AlleleDspPosition].Visibility = Visibility.Visible;
                dgTarget.Columns[AlleleDspPosition].Header = I18nHelper.GetMessage("SetupView.Target.Allele");
                dgTarget.Columns[AssayNamePosition].Visibility = Visibility.Collapsed;
            }
            else
            {
                dgTarget.Columns[AlleleDspPosition].Visibility = Visibility.Collapsed;
                dgTarget.Columns[AssayNamePosition].Visibility = Visibility.Visible;
            }
            // Outside the diagnosis version, the assay column is hidden and the window is fixed
            // 200 units wider than its previous maximum (MinWidth equals MaxWidth), with the grid
            // widened to match.
            if (!AppHelper.IsDiagnosisVersion)
            {
                dgTarget.Columns[AssayNamePosition].Visibility = Visibility.Collapsed;
                MinWidth = MaxWidth = this.MaxWidth + 200;
                dgTarget.Width += 200;
                Common.AssayColumnInitializer.Initialize(dgTarget);
            }
            dgTarget.ColumnWidth = Microsoft.Windows.Controls.DataGridLength.SizeToHeader;
        }
        /// <summary>
        /// Returns true when all selected rows share one detector, including an empty selection;
        /// e.g. two rows of target A give true, while a row of A plus a row of B give false.
        /// </summary>
        private bool checkCanEdit()
        {
            Detector d = null;
            foreach (TargetLibraryViewModel t in dgTarget.SelectedItems)
            {
                if (d != null)
                {
                    if (t.Detector != d)
                    {
                        return false;
                    }
                }
                d = t.Detector;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the whole row list from all of the editor's detectors and rebinds the grid,
        /// replacing the previous list instance.
        /// </summary>
        void createDataSource()
        {
            var detectors = TargetLibraryEditor.Detectors;
            TargetLibraryViewModelList = new TargetLibraryViewModelList(TargetLibraryEditor.Dyes.ToList(), detectors);
            if (IsSNP)
            {
                initDataSourceSNP();
            }
            dgTarget.ItemsSource = TargetLibraryViewModelList;
        }
        private void initDataSourceSNP()
        {
            if (!IsSNP) //如果不是SNP实验，返回
            {
                return;
            }
            foreach (var item in TargetLibraryViewModelList)
            {
                // Only rows with Index 0 or 1 receive an allele label here.
                if (item.Index == 0)
                {
                    item.AlleleDspName = I18nHelper.GetMessage("SetupView.Target.Allele1");
                }
                else if (item.Index == 1)
                {
                    item.AlleleDspName = I18nHelper.GetMessage("SetupView.Target.Allele2");
                }
            }
        }
        void edit()
        {
            var viewModel = dgTarget.SelectedItem as TargetLibraryViewModel;
            if (viewModel != null)
            {
                TargetEditWindow editWindow = new TargetEditWindow();
                editWindow.Owner = this;
                // The edit window works on the editor's CurrentDetector, so it must point at the
                // selected row's detector before the dialog opens.
                TargetLibraryEditor.CurrentDetector = viewModel.Detector;
                editWindow.TargetLibraryEditor = TargetLibraryEditor;
                if (editWindow.ShowDialog() == true)
                {
                    // A name clash with any other detector only warns; the list is then neither
                    // rebuilt nor saved here, though the save on closing still runs.
                    if (TargetLibraryViewModelList.Any(t => t.Detector != TargetLibraryEditor.CurrentDetector && t.Detector.Name == TargetLibraryEditor.CurrentDetector.Name))
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("TargetLibraryWindow.DuplicatedTargetName"));
                    }
                    else
                    {
                        createDataSource();
                        TargetLibraryViewModelList.Save();
                    }
                }
            }
        }
        /// <summary>
        /// Replaces a detector's rows with fresh ones built from its current assays, in the same
        /// place. For example, with rows [A1, B1, B2, C1] and B now holding three assays, index 1
        /// is remembered, B1 and B2 are removed, and three new B rows are inserted at indices 1 to
        /// 3. First throws if the detector has no row.
        /// </summary>
        private void refreshDataSource(Detector detector)
        {
            //获取当前的Viewmodel，保存位置.
            var currentViewmodel = TargetLibraryViewModelList.First(t => t.Detector == detector);
            var currentIndex = TargetLibraryViewModelList.IndexOf(currentViewmodel);
            for (int i = 0; i < TargetLibraryViewModelList.Count; i++)
            {
                var viewModel = TargetLibraryViewModelList[i];
                if (viewModel.Detector == detector)
                {
                    TargetLibraryViewModelList.Remove(viewModel);
                    // Removal shifts later rows down, so the index is stepped back to examine the
                    // row that moved into this slot.
                    i--;
                }
            }
            foreach (var item in detector.Assays)
            {
                TargetLibraryViewModel vm = new TargetLibraryViewModel(TargetLibraryEditor.Dyes.ToList(), detector, item);
                TargetLibraryViewModelList.Insert(currentIndex++, vm);
            }
        }
        private void save()
        {
            this.TargetLibraryViewModelList.Save();
            TargetLibraryEditor.Save();
        }
        private void dgTarget_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            btnEdit.IsEnabled = checkCanEdit();
        }
        private void btnEdit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            edit();
        }
        protected override void OnContentRendered(System.EventArgs e)
        {
            base.OnContentRendered(e);
            if (TargetLibraryEditor != null)
            {
                createDataSource();
            }
        }
        /// <summary>
        /// Saves on every close, including Cancel and the window's close button.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            save();
        }
        public List<Detector> SelectedDetectors { get; private set; }
        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Adds one entry per selected row, so a detector with two selected assay rows is added
            // twice; with no selection the list is empty rather than null.
            SelectedDetectors = new List<LineGene.Models.Detector>();
            if (dgTarget.SelectedItems.Count > 0)
            {
                foreach (TargetLibraryViewModel item in dgTarget.SelectedItems)
                {
                    SelectedDetectors.Add(item.Detector);
                }
            }
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void btnAdd_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TargetEditWindow editWindow = new TargetEditWindow();
            editWindow.Owner = this;
            TargetLibraryEditor.CurrentDetector = TargetLibraryEditor.CreateDetector();
            // The new detector joins the editor's list before the dialog opens so the edit window
            // sees it, and it is taken out again if the dialog is cancelled.
            TargetLibraryEditor.Detectors.Add(TargetLibraryEditor.CurrentDetector);
            editWindow.TargetLibraryEditor = TargetLibraryEditor;
            if (editWindow.ShowDialog() == true)
            {
                TargetLibraryViewModelList tlvmList = new TargetLibraryViewModelList(TargetLibraryEditor.Dyes.ToList(), TargetLibraryEditor.CurrentDetector);
                if (IsSNP)
                {
                    // Labels the last two rows of the new detector as Allele1 and Allele2. With a
                    // single row, Skip(-1) returns that row, so it ends up labelled Allele2; with
                    // no rows, First throws.
                    var item = tlvmList.Skip(tlvmList.Count() - 2).First();
                    item.AlleleDspName = I18nHelper.GetMessage("SetupView.Target.Allele1");
                    item = tlvmList.Last();
                    item.AlleleDspName = I18nHelper.GetMessage("SetupView.Target.Allele2");
                }
                foreach (var item in tlvmList)
                {
                    TargetLibraryViewModelList.Add(item);
                }
                save();
            }
            else
            {
                TargetLibraryEditor.Detectors.Remove(TargetLibraryEditor.CurrentDetector);
            }
        }

        private void btnDel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.deleteTargetWithSelectedAssay();
        }
        private void deleteSelectedAssay()
        {
            for (int i = 0; i < dgTarget.SelectedItems.Count; i++)
            {
                TargetLibraryViewModel tvm = dgTarget.SelectedItems[i] as TargetLibraryViewModel;
                tvm.Detector.Assays.Remove(tvm.Assay);
                TargetLibraryViewModelList.Remove(tvm);
                // Stays at index 0 on each pass, so the loop relies on removing the row from the
                // bound list also removing it from SelectedItems.
                i--;
            }
        }
        private void dgTarget_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (checkCanEdit())
            {
                edit();
            }
        }
        //删除target本身和其下面所有的assay.
        private void deleteTargetWithSelectedAssay()
        {
            // Matching rows are gathered first and removed afterwards, since removing rows changes
            // SelectedItems while it is being indexed.
            List<TargetLibraryViewModel> tlvm = new List<TargetLibraryViewModel>();
            for (int i = 0; i < dgTarget.SelectedItems.Count; i++)
            {
                TargetLibraryViewModel selectedTvm = dgTarget.SelectedItems[i] as TargetLibraryViewModel;
                // Picks every row whose detector name equals the selected row's GetTargetName; two
                // selected rows of one target add the same rows twice.
                IEnumerable<TargetLibraryViewModel> evm = TargetLibraryViewModelList.Where(t => t.Detector.Name == selectedTvm.GetTargetName());
                tlvm.AddRange(evm);
            }
            foreach (var tvm in tlvm)
            {
                tvm.Detector.Assays.Clear();
                TargetLibraryViewModelList.Remove(tvm);
            }
        }
    }
}
