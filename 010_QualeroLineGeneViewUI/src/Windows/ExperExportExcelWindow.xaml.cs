/*
 * A dialog that collects Excel export options for an experiment. Before showing it, the caller
 * sets Experiment, ExportItems, NPOIExportItems, WellArrangeMethod and IsNotExportEmptyWell. On
 * Loaded, it lists the export items allowed by ExportItems as checked entries and works out a
 * default folder from the plate type or a configured path. It then fills the file path and both
 * export path properties. The merge checkbox switches between a single .xls file with a well
 * arrangement choice and a folder target that uses NPOIExportItems. OK writes the chosen options
 * back into the public properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Qualero.LineGene.View.Resources;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Algorithms;
using System.IO;

namespace Qualero.LineGene.View.UI.Windows
{
	/// <summary>
	/// ExperExportExcelWindow.xaml 的交互逻辑
	/// </summary>
	public partial class ExperExportExcelWindow : Window
	{
		public ExperExportWellArrangeMethod WellArrangeMethod { get; set; }

		public ExperExportItems ExportItems { get; set; }

		public bool IsNotExportEmptyWell { get; set; }

		public ExperExportExcelWindow()
		{
			InitializeComponent();
			// Window_Loaded reads Experiment and ExportItems, so these must be set before the
			// window is shown.
			this.Loaded += new RoutedEventHandler(Window_Loaded);
			this.clbExportItems.CheckedChanged += new Microsoft.Windows.Controls.CheckListBoxCheckedChangedEventHandler(clbExportItems_CheckedChanged);
		}

		private void clbExportItems_CheckedChanged(object sender, Microsoft.Windows.Controls.CheckListBoxCheckedChangedEventArgs e)
		{
			var items = ((IEnumerable<ExportSelectItem>)this.clbExportItems.ItemsSource);
			// OK stays enabled only while at least one entry is selected.
			this.btnOk.IsEnabled = items.Where(x => x.IsSelected).Count() > 0;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			var allItems = ExperExportHelper.GetAllExportItems();
			// Keeps only the item flags that are set in ExportItems; every resulting entry starts
			// out selected.
			allItems = allItems.Where(x => ExportItems.HasFlag(x)).ToArray();
			var selectItems = allItems.Select(x => new ExportSelectItem(x, I18nHelper.GetMessage("ExperExportItems." + I18nHelper.GetEnumName(x)), true, true)).ToArray();
			this.clbExportItems.ItemsSource = selectItems;

			// The base is the user's documents folder, with a localized subfolder for 96, 48 or 16
			// well plates; any other plate type keeps the plain documents folder.
			var defaultFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			
			if (Experiment.Plate.PlateType.AreEqual(LineGene.Models.PlateType.Pt96))
			{
				
				defaultFolder = System.IO.Path.Combine(defaultFolder, I18nHelper.GetMessage("AnalysisResultExportFolder"));
			}
			else if (Experiment.Plate.PlateType.AreEqual(LineGene.Models.PlateType.Pt48))
			{
				defaultFolder = System.IO.Path.Combine(defaultFolder, I18nHelper.GetMessage("AnalysisResultExportFolder4800"));
			}
			else if (Experiment.Plate.PlateType.AreEqual(LineGene.Models.PlateType.Pt16))
			{
				defaultFolder = System.IO.Path.Combine(defaultFolder, I18nHelper.GetMessage("AnalysisResultExportFolder1600"));
			}
			string export_path = UtilConfig.export_to_excel_path;
			// A non-empty configured path replaces the whole default folder, including the
			// plate-type subfolder.
			if (export_path != "" && export_path != null)
			{
				defaultFolder = export_path;
			}

			// txtDir holds the full .xls path, ExportNewPath the same path without the extension,
			// and ExportOldPath the folder alone; e.g. folder D:\x and file name Run1 give
			// D:\x\Run1.xls, D:\x\Run1 and D:\x.
			this.txtDir.Text = System.IO.Path.Combine(defaultFolder, FileHelper.AsFileName(this.Experiment.Properties.Name) + ".xls");
			this.ExportNewPath = System.IO.Path.Combine(defaultFolder, FileHelper.AsFileName(this.Experiment.Properties.Name));
			this.ExportOldPath = defaultFolder;
			this.cmbWellArrangeMethod.ItemsSource = new[] { I18nHelper.GetMessage("ExperExportExcelWindow.WellArrangeMethod.Horizontal"), I18nHelper.GetMessage("ExperExportExcelWindow.WellArrangeMethod.Vertical") };
			// Index 1 stands for Vertical; any other stored method is shown as Horizontal.
			this.cmbWellArrangeMethod.SelectedIndex = this.WellArrangeMethod == ExperExportWellArrangeMethod.Vertical ? 1 : 0;
			this.chkNotExportEmptyWell.IsChecked = IsNotExportEmptyWell;
			
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			// An unset or indeterminate checkbox counts as false.
			this.IsNotExportEmptyWell = this.chkNotExportEmptyWell.IsChecked.GetValueOrDefault();
			this.WellArrangeMethod = this.cmbWellArrangeMethod.SelectedIndex == 1 ? ExperExportWellArrangeMethod.Vertical : ExperExportWellArrangeMethod.Horizontal;

			var items = ((IEnumerable<ExportSelectItem>)this.clbExportItems.ItemsSource);
			// The flag set is rebuilt from zero, so only the entries checked right now end up in
			// it.
			this.ExportItems = 0;
			foreach(var item in items)
				if (item.IsSelected)
					this.ExportItems |= item.Item;

			this.DialogResult = true;
		}

		public ExperExportItems NPOIExportItems
		{
			get;
			set;
		}

		public bool IsMergedIntoOneFolder
		{
			get;
			set;
		}

		public string ExportNewPath
		{
			get;
			set;
		}

		public string ExportOldPath {
			get;
			set;
		}

		public Experiment Experiment
		{
			get;
			set;
		}

		private void btnDir_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.ShowNewFolderButton = true;
			dialog.Description = I18nHelper.GetMessage("ExperExportTextWindow.ExportToTextFolderPath");

			// The browser starts at txtDir when that is an existing folder, and otherwise at the
			// folder part of the path.
			if(System.IO.Directory.Exists(txtDir.Text))
				dialog.SelectedPath = txtDir.Text;
			else
				dialog.SelectedPath = System.IO.Path.GetDirectoryName(txtDir.Text);

			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				this.ExportNewPath = System.IO.Path.Combine(dialog.SelectedPath, FileHelper.AsFileName(this.Experiment.Properties.Name));
				this.ExportOldPath = dialog.SelectedPath;
				// The current file name is kept and moved into the chosen folder, and both export
				// paths are updated to match.
				txtDir.Text = System.IO.Path.Combine(dialog.SelectedPath, System.IO.Path.GetFileName(txtDir.Text));
			}
		}

		private void chkMergedIntoOneFolder_Click(object sender, RoutedEventArgs e)
		{
			// Checked means single-file mode: the arrangement controls are shown,
			// IsMergedIntoOneFolder is false, entries are filtered by ExportItems, and .xls is
			// appended. Unchecked means the arrangement is hidden, IsMergedIntoOneFolder is true,
			// entries come from NPOIExportItems under another message prefix, and .xls is removed.
			if (chkMergedIntoOneFolder.IsChecked.GetValueOrDefault())
			{
				this.txbWellArrangeMethodLabel.Visibility = Visibility.Visible;
				this.cmbWellArrangeMethod.Visibility = Visibility.Visible;
				IsMergedIntoOneFolder = false;

				var allItems = ExperExportHelper.GetAllExportItems();
				allItems = allItems.Where(x => ExportItems.HasFlag(x)).ToArray();
				var selectItems = allItems.Select(x => new ExportSelectItem(x, I18nHelper.GetMessage("ExperExportItems." + I18nHelper.GetEnumName(x)), true, true)).ToArray();
				// Replacing ItemsSource marks every entry selected again, which drops the user's
				// earlier choices.
				this.clbExportItems.ItemsSource = selectItems;

				if (!txtDir.Text.EndsWith(".xls"))
					txtDir.Text = txtDir.Text + ".xls";

			}
			else
			{
				this.txbWellArrangeMethodLabel.Visibility = Visibility.Collapsed;
				this.cmbWellArrangeMethod.Visibility = Visibility.Collapsed;
				IsMergedIntoOneFolder = true;

				var allItems = ExperExportHelper.GetAllExportItems();
				allItems = allItems.Where(x => NPOIExportItems.HasFlag(x)).ToArray();
				var selectItems = allItems.Select(x => new ExportSelectItem(x, I18nHelper.GetMessage("ExperExportExcelWindow." + I18nHelper.GetEnumName(x)), true, true)).ToArray();
				this.clbExportItems.ItemsSource = selectItems;

				if (txtDir.Text.EndsWith(".xls"))
					txtDir.Text = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(txtDir.Text), System.IO.Path.GetFileNameWithoutExtension(txtDir.Text));
			}
		}

		/// <summary>
		/// A check-list entry that pairs one export flag with its localized label.
		/// </summary>
		private class ExportSelectItem
		{
			public readonly ExperExportItems Item;
			public string Text { get; private set; }

			private bool _isSelected = false;
			public bool IsSelected
			{
				get
				{
					return _isSelected;
				}
				// Writes are ignored when the entry is not selectable; the constructor sets
				// _isSelected directly and so skips this check.
				set
				{
					if (IsSelectable)
						_isSelected = value;
				}
			}

			public readonly bool IsSelectable = true;

			public ExportSelectItem(ExperExportItems item, string text, bool selected, bool selectable)
			{
				this.Item = item;
				this.Text = text;
				this._isSelected = selected;
				this.IsSelectable = selectable;
			}
		}

	}
}
