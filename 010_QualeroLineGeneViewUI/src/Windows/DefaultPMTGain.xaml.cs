/*
 * A dialog for editing eight unsigned 16-bit values, labelled F1 to F8, in a one-row grid. The
 * constructor fills DefaultCoff with defaults, and a caller may replace it before the window is
 * shown. On Loaded, the grid columns and a one-row DataTable are built from DefaultCoff and bound
 * to dgGain. OK parses each cell back into DefaultCoff and closes with a true DialogResult.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
	/// <summary>
	/// Interaction logic for DefaultPMTGain.xaml
	/// </summary>
	public partial class DefaultPMTGain : System.Windows.Window
	{
		private DataTable customDataTable = null;

		public DefaultPMTGain()
		{
			this.InitializeComponent();

			// Holds one value per column, F1 to F8, each defaulting to 100; the array needs at
			// least eight entries because later code reads and writes indexes 0 to 7.
			DefaultCoff = new ushort[] { 100, 100, 100, 100, 100, 100, 100, 100 };

			this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
		}

		private ushort tryParseUInt16(string s)
		{
			// If TryParse fails (empty, non-numeric, negative or above 65535 text), r is left at
			// 0, so invalid input becomes 0.
			ushort r = 0; UInt16.TryParse(s, out r);
			return r;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		public ushort[] DefaultCoff
		{
			get;
			set;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// Writes into the existing DefaultCoff array in place, so a caller holding the same
			// array sees the new values; for example, cell text "250" becomes 250.
			for (int i = 0; i < 8; ++i)
				DefaultCoff[i] = tryParseUInt16(customDataTable.Rows[0][i].ToString());

			this.DialogResult = true;
		}

		private Microsoft.Windows.Controls.DataGridTextColumn createIntColumn(string header)
		{
			IntTextBoxColumn column = new IntTextBoxColumn();

			column.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
			column.MinValue = 1;
			column.MaxValue = 999;
			column.MinWidth = 60;
			column.Width = new Microsoft.Windows.Controls.DataGridLength(60);

			System.Windows.Data.Binding binding = new System.Windows.Data.Binding();
			// The binding path is the header text, so it must match the DataTable column name that
			// getTitle also produces.
			binding.Path = new PropertyPath(header);
			column.Binding = binding;

			column.Header = header;

			return column;
		}

		private void createCols()
		{
			for (int i = 0; i < 8; ++i)
			{
				var column = createIntColumn(getTitle(i));
				dgGain.Columns.Add(column);
			}
		}

		private string getTitle(int idx)
		{
			// idx 0 gives F1 and idx 7 gives F8.
			return "F" + (idx + 1).ToString();
		}

		private DataTable createCustomDataTable()
		{
			// Grid columns are added to dgGain on every call, so this is run once, from
			// This_Loaded.
			this.createCols();

			DataTable dt = new DataTable();
			for (int i = 0; i < 8; ++i)
			{
				dt.Columns.Add(getTitle(i));
			}

			DataRow dr = dt.NewRow();
			for (int i = 0; i < 8; ++i)
			{
				dr[getTitle(i)] = DefaultCoff[i];
			}

			dt.Rows.Add(dr);

			return dt;
		}

		private void This_Loaded(object sender, RoutedEventArgs e)
		{
			// The table is built at load time rather than in the constructor, so DefaultCoff
			// values set by the caller after construction appear in the grid.
			customDataTable = createCustomDataTable();
			dgGain.ItemsSource = customDataTable.DefaultView;
		}
	}
}
