/*
 * Lets the user pick a data file, fill in up to six filter conditions and see the matching records
 * in a grid. On load, the last file path saved in config is restored if that file still exists.
 * The condition controls then get their column and operator choices, and the grid columns and a
 * backing DataTable are built from the query column settings. A query checks the path, collects
 * the filled-in conditions and runs DataAccessor.Query on a background thread while a busy
 * indicator shows. It then returns to the dispatcher to refill the table. The table and column
 * list built at load are reused by every later display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.DataQuery;
using Qualero.LineGene.View.UI.Controls;
using System.Data;
using System.Windows.Controls;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
	/// <summary>
	/// 数据查询窗口
	/// </summary>
	public partial class DataQueryWindow : Window
	{
        /// <summary>
        /// Name of the DataTable column that holds the 1-based row number; the "#" grid column
        /// binds to the same name and ShowQueryResult fills it.
        /// </summary>
        private const string ColName_SeqNo = "_SeqNo";

        /// <summary>
        /// Columns shown in the result grid, set at load; ShowQueryResult walks them to copy values
        /// out of each result.
        /// </summary>
        private IEnumerable<ColumnDef> _columns;
        /// <summary>
        /// Backing table for the grid: an Int32 sequence column plus one column per entry of
        /// _columns, cleared and refilled on each display.
        /// </summary>
        private DataTable _sourceTable;
        /// <summary>
        /// The six condition rows; all get the same item list and are read in this order by
        /// GetQueryConds.
        /// </summary>
        private QueryCondControl[] _allCondCtrls;

		public DataQueryWindow()
		{
			this.InitializeComponent();

            _allCondCtrls = new QueryCondControl[]{qc1, qc2, qc3, qc4, qc5, qc6};
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		    var lastFilePath = AppHelper.Config.GetDataQueryFilePath();
		    if (File.Exists(lastFilePath))
		        this.txbDataFilePath.Text = lastFilePath;

		    this.InitializeQueryConds();
            this.InitializeQueryResultGrid2Table();
		}

		private void DataFilePathBrowser_Click(object sender, RoutedEventArgs e)
		{
		    var fileName = FileDlgHelper.Open(I18nHelper.GetMessage("DataQueryFileFilter")).GetFilename();
			if (string.IsNullOrEmpty(fileName))
				return;
			this.txbDataFilePath.Text = fileName;

            // A new file makes the old conditions and results stale, so both are reset;
            // ShowQueryResult(null) leaves an empty grid.
            this.ClearQueryConds();
            this.ShowQueryResult(null);
		}

		private void Query_Click(object sender, RoutedEventArgs e)
		{
            string dbPath = this.txbDataFilePath.Text.Trim();
            if (string.IsNullOrEmpty(dbPath))
            {
                MsgBoxHelper.MsgBox.ShowWarning(SR("PleaseInputDataFilePath"));
                this.txbDataFilePath.Focus();
                return;
            }
            if (!File.Exists(dbPath))
            {
                MsgBoxHelper.MsgBox.ShowWarning(SR("DataFilePathNotExists"));
                this.txbDataFilePath.Focus();
                return;
            }

            //get query conditions
		    var conds = new List<QueryCond>();
			// Rows left blank are dropped, so an empty list is passed on when no condition is
			// filled in.
			if (!this.GetQueryConds(conds))
				return;

            this.ThisBusyIndicator.BusyContent = I18nHelper.GetMessage("DataQueryWindow.Searching");
            this.ThisBusyIndicator.IsBusy = true;

            //async query
            IEnumerable<Dictionary<string, string>> queryResult = null;
            bool hasError = false;
            // BeginInvoke on a delegate runs it on a thread-pool thread; exceptions are caught
            // inside, so the callback always runs and can clear the busy indicator.
            new Action(() =>
                {
                    try
                    {
                        using (PerformanceHelper.Start(this, "Query"))
                        {
                            var data = new DataAccessor(dbPath);
                            queryResult = data.Query(conds);
                        }
                    }
                    catch (Exception ex)
                    {
                        hasError = true;
                        AppCommon.Logger.Error(ex);
                        // The error box must be shown on the UI thread; hasError then stops the
                        // callback from displaying a result.
                        this.Dispatcher.Invoke(new Action(() => MsgBoxHelper.MsgBox.ShowError(ex.Message)));
                    }
                }
                ).BeginInvoke(ar =>
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    if (!hasError)
                                        this.ShowQueryResult(queryResult);
                                }
                                finally
                                {
                                    // In finally so the busy indicator is cleared even if filling
                                    // the grid throws.
                                    this.ThisBusyIndicator.IsBusy = false;
                                }
                            }));
                    }
                , null);
		}

        /// <summary>
        /// 初始化查询条件
        /// </summary>
        private void InitializeQueryConds()
        {
            // Operators depend on type: Text offers "like" then "="; Float, Integer, Decimal and
            // Time offer "=", ">", ">=", "<", "<="; every other type offers only "=".
            var queryColumns = ColumnHelper.ColumnSetting.GetQueryCondColumns();
            var condItems = new List<QueryCondControl.QueryCondItem>();
            foreach (var colDef in queryColumns)
            {
                var operators = new List<string>();
                operators.Add("=");
                if (colDef.DataType == ColumnDataType.Text)
                {
                    operators.Insert(0, "like");
                }
                else if (colDef.DataType == ColumnDataType.Float || colDef.DataType == ColumnDataType.Integer || colDef.DataType == ColumnDataType.Decimal || colDef.DataType == ColumnDataType.Time)
                {
                    operators.Add(">");
                    operators.Add(">=");
                    operators.Add("<");
                    operators.Add("<=");
                }

                condItems.Add(new QueryCondControl.QueryCondItem(colDef, operators.ToArray()));
            }

            // Every condition control shares this one list instance.
            foreach (var ctrl in _allCondCtrls)
                ctrl.CondItems = condItems;
        }

        /// <summary>
        /// 初始化查询结果到表格
        /// </summary>
        private void InitializeQueryResultGrid2Table()
        {
            _columns = ColumnHelper.ColumnSetting.GetQueryColumns();
            _sourceTable = new DataTable();

            // Row-number column, right aligned, bound to "_SeqNo", which must match ColName_SeqNo.
            var colSeqNo = new ExtendedTextBoxColumn();
            colSeqNo.MinWidth = 20;
            colSeqNo.Width = Microsoft.Windows.Controls.DataGridLength.Auto;
            colSeqNo.Binding = new System.Windows.Data.Binding("_SeqNo");
            colSeqNo.Header = "#";
            colSeqNo.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            dgResult.Columns.Add(colSeqNo);

            _sourceTable.Columns.Add(ColName_SeqNo, typeof(Int32));

            foreach (var colDef in _columns)
            {
                var col = new ExtendedTextBoxColumn();
                col.MinWidth = 40;
                col.MaxWidth = 300;
                col.Width = Microsoft.Windows.Controls.DataGridLength.Auto;
                col.Binding = new System.Windows.Data.Binding(colDef.Name);
                col.Header = colDef.GetLocalizedName();

                // Only Float and Integer columns are right aligned; Decimal and Time keep the
                // default alignment.
                if (colDef.DataType == ColumnDataType.Float || colDef.DataType == ColumnDataType.Integer)
                    col.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                dgResult.Columns.Add(col);

                // Added without a type, so the column stores strings; its name matches the binding
                // path set above.
                System.Data.DataColumn dataColumn = _sourceTable.Columns.Add(colDef.Name);
            }
        }

		private bool GetQueryConds(IList<QueryCond> conds)
		{
		    foreach (var ctrl in _allCondCtrls)
		    {
		        var queryCond = ctrl.GetQueryCond();
                // A condition is kept only if it is non-null with a non-empty name and operator
                // and a value whose string form is not empty; for example, a row with an operator
                // picked but no value is skipped.
                if (queryCond != null && !string.IsNullOrEmpty(queryCond.Name) && !string.IsNullOrEmpty(queryCond.Operator) && queryCond.Value != null && queryCond.Value.ToString() != string.Empty)
                    conds.Add(queryCond);
		    }
		    return true;
		}

        private void ShowQueryResult(IEnumerable<Dictionary<string, string>> results)
        {
            using (PerformanceHelper.Start(this, "ShowQueryResult"))
            {
                // The grid is detached before the table is cleared and rebound to DefaultView at
                // the end so that it shows the refilled rows.
                dgResult.ItemsSource = null;
                this._sourceTable.Clear();

                if (results != null)
                {
                    var seqNo = 0;
                    foreach (var r in results)
                    {
                        DataRow newRow = _sourceTable.NewRow();
                        // Numbering starts at 1 and follows the order in which the results are
                        // enumerated.
                        newRow[ColName_SeqNo] = ++seqNo;
                        foreach (var colDef in _columns)
                        {
                            // A column missing from a result leaves that cell DBNull.
                            if (r.ContainsKey(colDef.Name))
                            {
                                // Dictionary-type values are treated as message keys and
                                // translated through SR; other types go through colDef.Format.
                                if (colDef.DataType == ColumnDataType.Dictionary)
                                    newRow[colDef.Name] = SR(r[colDef.Name]);
                                else
                                    newRow[colDef.Name] = colDef.Format(r[colDef.Name]);
                            }
                        }
                        this._sourceTable.Rows.Add(newRow);
                    }
                }
                dgResult.ItemsSource = this._sourceTable.DefaultView;
            }
        }

        private string SR(string name)
        {
            // Keys are prefixed with the runtime type name, so SR("PleaseInputDataFilePath") looks
            // up "DataQueryWindow.PleaseInputDataFilePath".
            return I18nHelper.GetMessage(this.GetType().Name + "." + name);
        }

        private void ClearQueryCond_Click(object sender, RoutedEventArgs e)
        {
            this.ClearQueryConds();
        }

        private void ClearQueryConds()
        {
            foreach (var ctrl in _allCondCtrls)
                ctrl.ClearQueryCond();
        }
    }
}
