using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// One condition of the data query: a column, an operator and a value.
    /// </summary>
    public partial class QueryCondControl : UserControl
    {
        private List<QueryCondItem> condItems = new List<QueryCondItem>();

        public QueryCondControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The columns that can be queried, each with its operators.
        /// </summary>
        public List<QueryCondItem> CondItems
        {
            get { return condItems; }
            set
            {
                condItems = value ?? new List<QueryCondItem>();
                cmbColumn.ItemsSource = condItems;
                ClearQueryCond();
            }
        }

        /// <summary>
        /// The condition entered; null while no column is chosen. The value is a number or a date
        /// for number and date columns, so that the query compares it as one.
        /// </summary>
        public QueryCond GetQueryCond()
        {
            QueryCondItem item = cmbColumn.SelectedItem as QueryCondItem;
            if (item == null)
                return null;
            QueryCond cond = new QueryCond();
            cond.Name = item.Column.Name;
            cond.Operator = cmbOperator.SelectedItem as string;
            cond.Value = getValue(item.Column);
            return cond;
        }

        public void ClearQueryCond()
        {
            cmbColumn.SelectedIndex = -1;
            cmbOperator.ItemsSource = null;
            txtValue.Text = string.Empty;
            dpValue.SelectedDate = null;
            showValueEditor(null);
        }

        private object getValue(ColumnDef column)
        {
            if (column.IsDateOrTime())
            {
                return dpValue.SelectedDate;
            }
            string text = txtValue.Text.Trim();
            if (column.DataType == ColumnDataType.Integer)
            {
                int i;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out i))
                    return i;
            }
            else if (column.DataType == ColumnDataType.Float || column.DataType == ColumnDataType.Decimal)
            {
                double d;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                    return d;
            }
            return text;
        }

        private void showValueEditor(ColumnDef column)
        {
            bool isDate = column != null && column.IsDateOrTime();
            dpValue.Visibility = isDate ? Visibility.Visible : Visibility.Collapsed;
            txtValue.Visibility = isDate ? Visibility.Collapsed : Visibility.Visible;
        }

        private void cmbColumn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            QueryCondItem item = cmbColumn.SelectedItem as QueryCondItem;
            if (item == null)
                return;
            cmbOperator.ItemsSource = item.Operators;
            cmbOperator.SelectedIndex = item.Operators.Length > 0 ? 0 : -1;
            showValueEditor(item.Column);
        }

        /// <summary>
        /// A column that can be queried and the operators it takes.
        /// </summary>
        public class QueryCondItem
        {
            public QueryCondItem(ColumnDef column, string[] operators)
            {
                Column = column;
                Operators = operators ?? new string[0];
            }

            public ColumnDef Column { get; private set; }

            public string[] Operators { get; private set; }

            public string DisplayName
            {
                get { return Column.GetLocalizedName(); }
            }
        }
    }
}
