/*
 * Runs a dialog where the user picks which experiment data items to export as text, and where to
 * write them. On load it keeps only the items the experiment can export and selects all of them.
 * Each item gets a file name built from the experiment name plus an item suffix. The default
 * folder is chosen by plate type unless a configured path overrides it. Two radio modes decide
 * what ExportPath holds: a folder taken from txtDir (one file per item) or a single file taken
 * from txtFilePath. Every selection, item edit or path change re-runs SetOkButtonState, and OK
 * copies the selected items into ExportItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for ExperExportTextWindow.xaml
    /// </summary>
    public partial class ExperExportTextWindow : Window
    {
        /// <summary>
        /// Must be set before the window loads, because Window_Loaded reads its name, plate type
        /// and exportable items.
        /// </summary>
        public Experiment Experiment { get; set; }

        /// <summary>
        /// Holds a folder in one-file-per-item mode and a full file path in single-file mode;
        /// rdo_Checked swaps between the two text boxes.
        /// </summary>
        public string ExportPath { get; set; }

        /// <summary>
        /// Stays null until btnOk_Click stores the items selected at that moment.
        /// </summary>
        public IEnumerable<ExperExportSelectItem> ExportItems { get; private set; }

        public ExperExportTextWindow()
        {
            InitializeComponent();

            this.Loaded += Window_Loaded;
        }

        private void clbExportItems_CheckedChanged(object sender, Microsoft.Windows.Controls.CheckListBoxCheckedChangedEventArgs e)
        {
            SetOkButtonState();
        }

        /// <summary>
        /// 根据选中的导出项和导出路径，设置确定按钮是否可用
        /// </summary>
        private void SetOkButtonState()
        {
            var items = gridExportItems.ItemsSource as IEnumerable<ExperExportSelectItem>;
            // In per-item mode each selected item also needs a non-blank file name, and Trim makes
            // a name of only spaces count as blank. Single-file mode needs only a selection and a
            // path. Example: two selected items, one named "  ", gives a disabled OK in per-item
            // mode but an enabled OK in single-file mode.
            var selectedItems = items.Where(x => x.IsSelected).ToArray();
            if (rdoOneFilePerExportItem.IsChecked.GetValueOrDefault())
                btnOk.IsEnabled = selectedItems.Count() > 0 && !string.IsNullOrEmpty(this.ExportPath) && !selectedItems.Any(x => string.IsNullOrEmpty(x.FileName.Trim()));
            else
                btnOk.IsEnabled = selectedItems.Count() > 0 && !string.IsNullOrEmpty(this.ExportPath);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ExperExportItems[] allItems = ExperExportHelper.GetAllExportItems();

            var exportableItems = ExperExportHelper.GetAvailableExportTextItems(Experiment);
            // exportableItems is a flags value, and HasFlag keeps each enum member whose bits are
            // all set in it.
            allItems = allItems.Where(x => exportableItems.HasFlag(x)).ToArray();

            //默认用实验名，没有则用时间
            string fileName = FileHelper.AsFileName(Experiment.Properties.Name);
            // The display text is looked up under the key "ExperExportItems." plus the enum name.
            var items = allItems.Select(x => new ExperExportSelectItem(x, I18nHelper.GetMessage("ExperExportItems." + I18nHelper.GetEnumName(x)), true)).ToArray();
            foreach (var item in items)
            {
                item.IsSelected = true;
                // With no experiment name, the file name is the item suffix alone; otherwise it is
                // the name, a space, then the suffix.
                if (string.IsNullOrEmpty(fileName)) item.FileName = ExperExportToTextService.SR(item.Item);
                else item.FileName = fileName + " " + ExperExportToTextService.SR(item.Item);

                // 选择项变化处理
                item.PropertyChanged += this.OnExperExportSelectItemPropertyChanged;
            }
            this.gridExportItems.ItemsSource = items;

            // Items were already named above, so the timestamp fallback only affects the default
            // folder and file-path text.
            if (string.IsNullOrEmpty(fileName)) fileName = DateTime.Now.ToString("yyyyMMddHHmmss");
            string defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Plate types other than these three keep the Personal folder itself as the default.
            if (Experiment.Plate.PlateType.AreEqual(PlateType.Pt96))
            {
                defaultDir = System.IO.Path.Combine(defaultDir, I18nHelper.GetMessage("AnalysisResultExportFolder"));
            }
            else if (Experiment.Plate.PlateType.AreEqual(PlateType.Pt48))
            {
                defaultDir = System.IO.Path.Combine(defaultDir, I18nHelper.GetMessage("AnalysisResultExportFolder4800"));
            }
            else if (Experiment.Plate.PlateType.AreEqual(PlateType.Pt16))
            {
                defaultDir = System.IO.Path.Combine(defaultDir, I18nHelper.GetMessage("AnalysisResultExportFolder1600"));
            }
            string temppath = Algorithms.UtilConfig.export_to_txt_path;
            // A non-empty configured text-export path replaces the folder chosen by plate type.
            if (temppath != "" && temppath != null)
            {
                defaultDir = temppath;
            }
            if (!Directory.Exists(defaultDir))
                Directory.CreateDirectory(defaultDir);
            this.ExportPath = defaultDir;
            // txtDir names a subfolder of defaultDir, while ExportPath starts at defaultDir itself
            // until rdo_Checked copies txtDir into it.
            this.txtDir.Text = System.IO.Path.Combine(defaultDir, fileName);
            this.txtFilePath.Text = System.IO.Path.Combine(defaultDir, fileName + ".txt");
            this.rdoOneFilePerExportItem.IsChecked = true;
            // This is forced on because every item starts selected.
            this.btnOk.IsEnabled = true;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            var items = gridExportItems.ItemsSource as IEnumerable<ExperExportSelectItem>;
            ExportItems = items.Where(x => x.IsSelected).ToArray();

            //如果是写到专有文件夹，事先创建好文件夹
            if (rdoOneFilePerExportItem.IsChecked.GetValueOrDefault())
                if (!Directory.Exists(this.ExportPath))
                    Directory.CreateDirectory(this.ExportPath);
            DialogResult = true;
        }

        private void btnDir_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.ShowNewFolderButton = true;
            dlg.Description = I18nHelper.GetMessage("ExperExportTextWindow.ExportToTextFolderPath");

            // The default txtDir is usually a subfolder that does not exist yet, so the browser
            // then starts at its parent.
            if (Directory.Exists(this.txtDir.Text))
                dlg.SelectedPath = this.txtDir.Text;
            else
                dlg.SelectedPath = System.IO.Path.GetDirectoryName(txtDir.Text);

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The last segment of the old path is kept as the subfolder under the new choice.
                // Example: "C:\Out\Exp1" plus a pick of "D:\Data" gives "D:\Data\Exp1". A dot in
                // that segment cuts it, so "Exp.1" becomes "Exp".
                txtDir.Text = System.IO.Path.Combine(dlg.SelectedPath, System.IO.Path.GetFileNameWithoutExtension(this.txtDir.Text));
                this.ExportPath = txtDir.Text;
                this.SetOkButtonState();
            }
        }

        private void btnFilePath_Click(object sender, RoutedEventArgs e)
        {
            string fileName = FileDlgHelper.Save(I18nHelper.GetMessage("ExportToTextFileFilter"), x =>
            {
                x.DefaultFileName = this.txtFilePath.Text;
            }).GetFilename();
            // An empty name leaves the path and the OK state unchanged.
            if (!string.IsNullOrEmpty(fileName))
            {
                this.ExportPath = fileName;
                txtFilePath.Text = fileName;
                this.SetOkButtonState();
            }
        }

        private void rdo_Checked(object sender, RoutedEventArgs e)
        {
            if (rdoOneFilePerExportItem.IsChecked.GetValueOrDefault())
            {
                this.ExportPath = txtDir.Text;
                // Column 1 and the header row are visible only in per-item mode.
                gridExportItems.Columns[1].Visibility = System.Windows.Visibility.Visible;
                gridExportItems.HeadersVisibility = Microsoft.Windows.Controls.DataGridHeadersVisibility.Column;
            }
            else
            {
                this.ExportPath = txtFilePath.Text;
                gridExportItems.Columns[1].Visibility = System.Windows.Visibility.Collapsed;
                gridExportItems.HeadersVisibility = Microsoft.Windows.Controls.DataGridHeadersVisibility.None;
            }
            this.SetOkButtonState();
        }

        /// <summary>
        /// Any property change on any item re-checks the OK button.
        /// </summary>
        private void OnExperExportSelectItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.SetOkButtonState();
        }
    }
}
