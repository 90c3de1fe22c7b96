/*
 * Editor for the saved auto-complete column list. It loads the columns from SelectableColumnHelper
 * into an ObservableCollection that both the list box and the detail grid bind to. The user can
 * add columns through SampleAutoCompleteColumnAddWindow, remove the selected one, or save. Saving
 * writes the list back and tells the main window. Text edits made through SelectableColumnModel
 * change the wrapped SelectableColumn objects directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Qualero.LineGene.View.UI.Windows {
    /// <summary>
    /// SampleAutocompleteColumnDefWindow.xaml の相互作用ロジック
    /// </summary> 
    public partial class SampleAutoCompleteColumnDefWindow : Window {
        /// <summary>
        /// An ObservableCollection is used so that adds and removes show up in the bound controls
        /// without rebinding.
        /// </summary>
        ObservableCollection<SelectableColumnModel> sourceList = new ObservableCollection<SelectableColumnModel>();
        public SampleAutoCompleteColumnDefWindow() {
            InitializeComponent();
            this.initDataSource();
        }
        private void initDataSource() {
            var cols = SelectableColumnHelper.Load();
            sourceList.Clear();
            foreach (var item in cols) {
                SelectableColumnModel defModel = new SelectableColumnModel(item);
                sourceList.Add(defModel);
            }
            this.lbCols.ItemsSource = sourceList;
            this.gridSelect.DataContext = sourceList;

        }

        private void btnAdd_Click(object sender, RoutedEventArgs e) {
            var sGWin = new SampleAutoCompleteColumnAddWindow();
            sGWin.Owner = this;
            // The current columns are passed in so the add dialog offers only the columns not
            // already listed.
            sGWin.SelectedItems = sourceList.Select(s => s.Column).ToList();
            var ret = sGWin.ShowDialog();
            if (ret == true) {
                foreach (var item in sGWin.AddedItems) {
                    // A returned column whose name is already in the list is skipped, so each name
                    // appears at most once.
                    if (sourceList.Where(s => s.Name == item.ColumnName).Count() == 0) {
                        SelectableColumnModel defModel = new SelectableColumnModel(item);
                        sourceList.Add(defModel);
                    }
                }
            }
        }

        private void btnDel_Click(object sender, RoutedEventArgs e) {
            var selectedItem = this.lbCols.SelectedItem as SelectableColumnModel;
            if (selectedItem != null) {
                // Removal changes only the in-memory list. Nothing is persisted until Save is
                // pressed.
                sourceList.Remove(selectedItem);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e) {
            var targetCols = this.sourceList.Select(s => s.Column);
            // Saves every column in its current list order, then notifies the main window before
            // closing.
            SelectableColumnHelper.Save(targetCols);
            (App.Current.MainWindow as MainWindow).FireOnSampleAutoCompleteColumnChanged();
            this.Close();
        }
    }
}
