/*
 * Shows the experiment's plate as a grid of well names so the user can pick one well for auto
 * gain, or choose the auto-select option instead. The caller must set Exper and SelectedWellName
 * before the window loads. Window_Loaded builds the grid, preselects the current well and wires
 * the cell handler. The choice is returned in SelectedWellName, with DialogResult set to true.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.ViewModels;
using DataGrid = Microsoft.Windows.Controls.DataGrid;
using DataGridCellInfo = Microsoft.Windows.Controls.DataGridCellInfo;
using DataGridCheckBoxColumn = Microsoft.Windows.Controls.DataGridCheckBoxColumn;
using DataGridTextColumn = Microsoft.Windows.Controls.DataGridTextColumn;

// ReSharper disable once CheckNamespace

namespace Qualero.LineGene.View.UI.Windows
{
	public partial class SelectAutoGainWellWindow : Window, ISelectAutoGainWellWindow, IMyWindow
	{
		public Experiment Exper
		{
			get; set;
		}

		public string SelectedWellName
		{
			get; set;
		}

		public SelectAutoGainWellWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			var headerStyle = new Style(typeof(TextBlock));
			headerStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center));
			headerStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));

			DataTable dt = new DataTable();
			for (int col = 0; col < Exper.Plate.PlateType.ColumnCount; col++)
			{
				// Each grid column is bound to the DataTable column with the same "c" + index
				// name, so cell values come from dt.
				string colBindName = "c" + col;
				dgPlate.Columns.Add(new DataGridTextColumn
				{
					Header = (col + 1).ToString(),
					Width = 45D,
					ElementStyle = headerStyle,
					Binding = new Binding(colBindName)
				});
				dt.Columns.Add(colBindName);
			}
			for (int row = 0; row < Exper.Plate.PlateType.RowCount; row++)
			{
				DataRow newRow = dt.NewRow();
				for (int col = 0; col < Exper.Plate.PlateType.ColumnCount; col++)
				{
					// Wells are numbered row by row, so on a 12-column plate, row 1, column 0 is
					// well index 12.
					newRow[col] = Exper.Plate.GetWellName(row * Exper.Plate.PlateType.ColumnCount + col);
				}
				dt.Rows.Add(newRow);
			}
			dgPlate.ItemsSource = dt.DefaultView;

			// A name such as "B3" is read as row letter B (row 1) plus the 1-based column 3 (index
			// 2); it is only tried when it is at most three characters long and its letter is
			// within the plate's rows.
			if (SelectedWellName.Length <= 3)
			{
				if (SelectedWellName[0] >= 'A' && SelectedWellName[0] < 'A' + Exper.Plate.PlateType.RowCount) 
				{
					int row = SelectedWellName[0] - 'A';
					int col = int.Parse(SelectedWellName.Substring(1)) - 1;
					var cell = DataGridHelper.GetCell(dgPlate, row, col);

					dgPlate.SelectedCells.Add(new DataGridCellInfo(cell));
				}
			}

			btnOk.IsEnabled = false;
			// The localized auto-select text serves as SelectedWellName's marker value, so the
			// button is disabled when that option is already chosen.
			btnAutoSelectWell.IsEnabled = SelectedWellName != I18nHelper.GetMessage("Setup.AutoGain.AutoSelectWell");
			dgPlate.CurrentCellChanged += new System.EventHandler<System.EventArgs>(dgPlate_CurrentCellChanged);
		}

		void dgPlate_CurrentCellChanged(object sender, System.EventArgs e)
		{
			// OK stays disabled until the current cell changes after this handler is attached.
			btnOk.IsEnabled = dgPlate.CurrentCell != null;
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			var cell = dgPlate.SelectedCells[0];
			var row = cell.Item as DataRowView;
			if (row != null)
			{
				// Column headers are 1-based numbers, so header "5" maps to index 4, the "c4"
				// column of the row.
				SelectedWellName = row[int.Parse(cell.Column.Header.ToString()) - 1] as string;
			}
			DialogResult = true;
		}

		private void btnAutoSelectWell_Click(object sender, RoutedEventArgs e)
		{
			SelectedWellName = I18nHelper.GetMessage("Setup.AutoGain.AutoSelectWell");
			DialogResult = true;
		}

		/// <summary>
		/// Both explicit interface members forward to the Window's own Owner and ShowDialog.
		/// </summary>
		Window IMyWindow.Owner
		{
			get
			{
				return this.Owner;
			}
			set
			{
				this.Owner = value;
			}
		}

		bool? IMyWindow.ShowDialog()
		{
			return this.ShowDialog();
		}
	}
}
