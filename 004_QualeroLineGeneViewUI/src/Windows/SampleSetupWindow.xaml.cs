/*
 * Dialog for ordering an experiment's samples and choosing a horizontal or vertical arrangement.
 * Assigning ExperimentViewModel fills the grid. Rows can be reordered by drag and drop through
 * SampleDraghandler. A header click sorts by SampleId, alternating direction, and that order is
 * copied into sampleSource rather than kept as a view sort. OK returns a SampleArrangeResult with
 * the chosen arrangement and the sample ids in the order of sampleSource.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Qualero.LineGene.View.Models.ViewModels;
using System.Collections.ObjectModel;
using Qualero.LineGene.Models;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Windows.Controls;
using System.Collections;
using Qualero.LineGene.View.Models.Models;


namespace Qualero.LineGene.View.UI.Windows {
    /// <summary>
    /// SampleSetupWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SampleSetupWindow : Window {

        /// <summary>
        /// Index of the grid column whose header shows the localized name of the display column.
        /// </summary>
        const int DisplaColumnIndex = 1;
        ExperimentViewModel _experimentViewModel;

        public SampleArrangeResult SampleSetupContext { get; private set; }
        /// <summary>
        /// Read only while the grid is being filled, so it must be set before ExperimentViewModel
        /// to affect the display names.
        /// </summary>
        private string displayColumn = KnownColumns.SampleName;
        public string DisplayColumn {
            get {
                return displayColumn;
            }
            set {
                this.displayColumn = value;
            }
        }

        public ExperimentViewModel ExperimentViewModel {
            get {
                return _experimentViewModel;
            }
            set {

                this._experimentViewModel = value;
                this.initSampleDataSource();
            }
        }


        ObservableCollection<SampleSelectViewModel> sampleSource = new ObservableCollection<SampleSelectViewModel>();
        /// <summary>
        /// Needs ExperimentViewModel to be set, otherwise the property access fails.
        /// </summary>
        private IEnumerable<ColumnDef> SampleColumns {
            get {
                return this.ExperimentViewModel.Experiment.ColumnSetting.GetSampleColumns();
            }
        }
        public SampleSetupWindow() {
            InitializeComponent();
            this.rdbHor.IsChecked = true;
        }

        private void initSampleDataSource() {
            // An unknown DisplayColumn falls back to SampleName. First throws if SampleName is
            // also missing.
            var currentColumn = this.SampleColumns.FirstOrDefault(s => s.Name == this.DisplayColumn);
            if (currentColumn == null) {
                this.DisplayColumn = KnownColumns.SampleName;
                currentColumn = this.SampleColumns.First(s => s.Name == KnownColumns.SampleName);
            }
            this.dgSamples.Columns[DisplaColumnIndex].Header =currentColumn.GetLocalizedName();
            foreach (var item in ExperimentViewModel.SampleInfoViewModel.Samples) {
                SampleSelectViewModel ssv = new SampleSelectViewModel(item);
                // Each row shows the sample's value in the chosen display column.
                ssv.DisplayName = item.Sample.Get(DisplayColumn);
                sampleSource.Add(ssv);
            }
            dgSamples.ItemsSource = sampleSource;
            // The default view is kept so header sorting can be applied to it and read back in
            // getResultList.
            view = System.Windows.Data.CollectionViewSource.GetDefaultView(dgSamples.ItemsSource);
            // The drop handler receives the grid so it can restore the selection after a drop.
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(dgSamples, new SampleDraghandler(dgSamples));

        }



        private void btnOk_Click(object sender, RoutedEventArgs e) {
            var arrngr = new SampleArrangeResult();
            if (this.rdbHor.IsChecked == true) {
                arrngr.ArrangeType = ArrangeType.Horizontal;
            }
            else {
                arrngr.ArrangeType = ArrangeType.Vertical;
            }
            // The order of sampleSource reflects the grid order after drags and sorts.
            arrngr.SampleList = this.sampleSource.Select(ss =>ss.SampleId).ToList();
            this.SampleSetupContext = arrngr;
            this.DialogResult = true;
        }
        /// <summary>
        /// Returns the rows in the view's current sorted order. For example, ids 3, 1, 2 under an
        /// ascending sort come back as 1, 2, 3.
        /// </summary>
        List<SampleSelectViewModel> getResultList() {
            var ret = new List<SampleSelectViewModel>();
            IEnumerator enumerator = view.GetEnumerator();
            enumerator.Reset();

            while (enumerator.MoveNext()) {
                ret.Add((enumerator.Current as SampleSelectViewModel));
            }
            return ret;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
        }
        /// <summary>
        /// Rewrites sampleSource in sorted order so the order survives after the sort descriptions
        /// are cleared.
        /// </summary>
        private void resetAsSortOrder() {
            var list = this.getResultList();
            this.sampleSource.Clear();
            foreach (var item in list) {
                sampleSource.Add(item);
            }
        }

        /// <summary>
        /// Starts at Ascending, so the first header click sorts Descending and the next one
        /// Ascending.
        /// </summary>
        ListSortDirection? currentListSortDirection = ListSortDirection.Ascending;
        ICollectionView view = null;
        private ListSortDirection? getNextListSortDirection() {
            if (this.currentListSortDirection == (ListSortDirection.Descending)) {
                this.currentListSortDirection = ListSortDirection.Ascending;
            }
            else {
                this.currentListSortDirection = ListSortDirection.Descending;
            }

            return this.currentListSortDirection;
        }

        /// <summary>
        /// Always sorts by SampleId, whichever header was clicked. The steps are: set the sort,
        /// copy the view order into the collection, then clear the sort so later drops are not
        /// re-sorted. Handled suppresses the DataGrid's own sorting.
        /// </summary>
        private void dgSamples_Sorting(object sender, Microsoft.Windows.Controls.DataGridSortingEventArgs e) {
            var direction = this.getNextListSortDirection();
            view.SortDescriptions.Clear();
            if (direction.HasValue) {
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription("SampleId", direction.Value));
            }
            this.resetAsSortOrder();

            view.SortDescriptions.Clear();
            e.Handled = true;
        }

    }


    /// <summary>
    /// Drop target that uses the library's default move behaviour but keeps the grid selection the
    /// same.
    /// </summary>
    public class SampleDraghandler :  IDropTarget {
        Microsoft.Windows.Controls.DataGrid dgSamples;
        ICollectionView view = null;
        private ICollectionView ViewToSet {
            get {
                // The view is looked up on first use from the grid's ItemsSource as it is at that
                // moment.
                if (view == null) {
                    view = System.Windows.Data.CollectionViewSource.GetDefaultView(dgSamples.ItemsSource);
                }
                return view;
            }
        }
        public SampleDraghandler(Microsoft.Windows.Controls.DataGrid sp) {
            this.dgSamples = sp;
        }

        #region IDropTarget メンバ

        public void DragOver(IDropInfo dropInfo) {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);
        }

        public void Drop(IDropInfo dropInfo) {
            // The selected items are copied before the default drop moves rows, so the same
            // objects can be selected again afterwards.
            var lastSelected= new List<object>();
            foreach (var item in dgSamples.SelectedItems) {
                lastSelected.Add(item);
            }
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.Drop(dropInfo);
            dgSamples.SelectedItems.Clear();
            foreach (var item in lastSelected) {
                dgSamples.SelectedItems.Add(item);
            }
            // Clearing the sort keeps any sort from overriding the position a row was dropped at.
            ViewToSet.SortDescriptions.Clear();
        }

        #endregion
    }
}
