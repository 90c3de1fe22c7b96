// Stand-in for the outside WPFToolkit library (DataGrid family): the DataGrid, built on WPF's own
// System.Windows.Controls.DataGrid. It makes rows, cells and column headers of this assembly's types,
// lists its columns as this assembly's DataGridColumn and raises the selection and sorting events with
// this assembly's argument types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Sys = System.Windows.Controls;

namespace Microsoft.Windows.Controls
{
    public delegate void SelectedCellsChangedEventHandler(object sender, SelectedCellsChangedEventArgs e);

    public delegate void DataGridSortingEventHandler(object sender, DataGridSortingEventArgs e);

    public class DataGrid : Sys.DataGrid
    {
        private static ResourceDictionary _templates;
        private DataGridColumnCollection _columns;

        public DataGrid()
        {
            Template = (Sys.ControlTemplate)Templates["DataGridTemplate"];
        }

        internal static ResourceDictionary Templates
        {
            get
            {
                return _templates ?? (_templates = (ResourceDictionary)Application.LoadComponent(
                    new Uri("/WPFToolkit;component/Themes/DataGridTemplates.xaml", UriKind.Relative)));
            }
        }

        /// <summary>The columns of the grid, as this assembly's column type.</summary>
        public new DataGridColumnCollection Columns
        {
            get { return _columns ?? (_columns = new DataGridColumnCollection(base.Columns)); }
        }

        public new event SelectedCellsChangedEventHandler SelectedCellsChanged;

        public new event DataGridSortingEventHandler Sorting;

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataGridRow();
        }

        protected override void OnSelectedCellsChanged(Sys.SelectedCellsChangedEventArgs e)
        {
            base.OnSelectedCellsChanged(e);
            SelectedCellsChangedEventHandler handler = SelectedCellsChanged;
            if (handler != null)
                handler(this, new SelectedCellsChangedEventArgs(e.AddedCells, e.RemovedCells));
        }

        protected override void OnSorting(Sys.DataGridSortingEventArgs eventArgs)
        {
            DataGridSortingEventHandler handler = Sorting;
            if (handler != null)
            {
                DataGridSortingEventArgs args = new DataGridSortingEventArgs(eventArgs.Column);
                handler(this, args);
                eventArgs.Handled = args.Handled;
            }
            base.OnSorting(eventArgs);
        }

        // Columns that the grid generates itself are made as this assembly's columns, so every
        // column of the grid is a Microsoft.Windows.Controls.DataGridColumn.
        protected override void OnAutoGeneratingColumn(Sys.DataGridAutoGeneratingColumnEventArgs e)
        {
            Sys.DataGridBoundColumn made = e.Column as Sys.DataGridBoundColumn;
            if (made != null)
            {
                DataGridBoundColumn column = made is Sys.DataGridCheckBoxColumn
                    ? (DataGridBoundColumn)new DataGridCheckBoxColumn()
                    : new DataGridTextColumn();
                column.Header = made.Header;
                column.SortMemberPath = made.SortMemberPath;
                column.IsReadOnly = made.IsReadOnly;
                column.Binding = made.Binding;
                e.Column = column;
            }
            base.OnAutoGeneratingColumn(e);
        }
    }

    /// <summary>The grid's column list, seen with this assembly's column type.</summary>
    public sealed class DataGridColumnCollection : IList<DataGridColumn>, IList
    {
        private readonly IList<Sys.DataGridColumn> _inner;

        internal DataGridColumnCollection(IList<Sys.DataGridColumn> inner)
        {
            _inner = inner;
        }

        public DataGridColumn this[int index]
        {
            get { return (DataGridColumn)_inner[index]; }
            set { _inner[index] = value; }
        }

        public int Count { get { return _inner.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(DataGridColumn item) { _inner.Add(item); }
        public void Clear() { _inner.Clear(); }
        public bool Contains(DataGridColumn item) { return _inner.Contains(item); }
        public void CopyTo(DataGridColumn[] array, int arrayIndex) { foreach (DataGridColumn c in this) array[arrayIndex++] = c; }
        public IEnumerator<DataGridColumn> GetEnumerator() { return _inner.Cast<DataGridColumn>().GetEnumerator(); }
        public int IndexOf(DataGridColumn item) { return _inner.IndexOf(item); }
        public void Insert(int index, DataGridColumn item) { _inner.Insert(index, item); }
        public bool Remove(DataGridColumn item) { return _inner.Remove(item); }
        public void RemoveAt(int index) { _inner.RemoveAt(index); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        object IList.this[int index] { get { return this[index]; } set { this[index] = (DataGridColumn)value; } }
        bool IList.IsFixedSize { get { return false; } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return _inner; } }
        int IList.Add(object value) { Add((DataGridColumn)value); return Count - 1; }
        bool IList.Contains(object value) { return Contains(value as DataGridColumn); }
        int IList.IndexOf(object value) { return IndexOf(value as DataGridColumn); }
        void IList.Insert(int index, object value) { Insert(index, (DataGridColumn)value); }
        void IList.Remove(object value) { Remove(value as DataGridColumn); }
        void ICollection.CopyTo(Array array, int index) { foreach (DataGridColumn c in this) array.SetValue(c, index++); }
    }

    public class SelectedCellsChangedEventArgs : EventArgs
    {
        public SelectedCellsChangedEventArgs(IEnumerable<Sys.DataGridCellInfo> addedCells, IEnumerable<Sys.DataGridCellInfo> removedCells)
        {
            AddedCells = addedCells.Select(c => (DataGridCellInfo)c).ToList().AsReadOnly();
            RemovedCells = removedCells.Select(c => (DataGridCellInfo)c).ToList().AsReadOnly();
        }

        public IList<DataGridCellInfo> AddedCells { get; private set; }

        public IList<DataGridCellInfo> RemovedCells { get; private set; }
    }

    public class DataGridSortingEventArgs : EventArgs
    {
        public DataGridSortingEventArgs(Sys.DataGridColumn column)
        {
            Column = column;
        }

        /// <summary>
        /// Column is WPF's column type here, unlike the toolkit, whose sorting arguments give the
        /// toolkit's own DataGridColumn.
        /// </summary>
        public Sys.DataGridColumn Column { get; private set; }

        public bool Handled { get; set; }
    }
}
