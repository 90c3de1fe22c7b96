/*
 * Dialog that offers the columns not yet chosen, each as an unchecked row, and returns the rows
 * the user checked in AddedItems when OK is pressed. The list is built only when SelectedItems is
 * assigned, so the caller must set it before showing the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Qualero.LineGene.Services;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows {
    /// <summary>
    /// SampleAutoCompleteColumnAddWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SampleAutoCompleteColumnAddWindow : Window {
        IEnumerable<SelectableColumn> selectdItems;
        List<SelectAbleColumnDefModel> sourceList;
        public IEnumerable<SelectableColumn> SelectedItems {
            get {
                return this.selectdItems;
            }
            set {
                this.selectdItems = value;
                // Each assignment rebuilds the whole list, so any checks made earlier are lost.
                this.initDataSource();
            }
        }
        public IEnumerable<SelectableColumn> AddedItems {
            get;
            private set;
        }

        

        public SampleAutoCompleteColumnAddWindow() {
            InitializeComponent();
        }

        private void initDataSource() {
            // SelectableColumnHelper decides the candidates from the current selection. Each
            // candidate is wrapped in a new SelectableColumn and a row model that starts
            // unchecked.
            var addAbleColumns = SelectableColumnHelper.GetAddableColumns(SelectedItems);
            this.sourceList = new List<SelectAbleColumnDefModel>();
            foreach (var item in addAbleColumns) {
                var sc = new SelectableColumn(item);
                SelectAbleColumnDefModel scg = new SelectAbleColumnDefModel(sc) { IsChecked = false };
                this.sourceList.Add(scg);

            }
            this.icCols.ItemsSource = sourceList;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e) {
            // When SelectedItems was never set there is no list. OK then closes with DialogResult
            // false and leaves AddedItems null.
            if (this.sourceList == null) {
                this.DialogResult = false;
                return;
            }
            // Takes a snapshot of the checked rows. With three rows and only the second checked,
            // AddedItems holds one column.
            this.AddedItems = this.sourceList.Where(s => s.IsChecked).Select(ss => ss.Column).ToList();
            this.DialogResult = true;
        }
    }

    /// <summary>
    /// Row model for the add dialog that carries the checkbox state.
    /// </summary>
    public class SelectAbleColumnDefModel : SelectableColumnModel {
        public bool IsChecked { get; set; }
        public SelectAbleColumnDefModel(SelectableColumn sc)
            : base(sc) {

        }
    }
}
