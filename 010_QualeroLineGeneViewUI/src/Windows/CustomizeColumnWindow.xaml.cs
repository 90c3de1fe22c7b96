/*
 * Editor for custom column names. On load it collects the localized names of custom columns from
 * ColumnHelper.AllColumns into an observable list bound to the grid, and it snapshots those names.
 * Add appends a unique "Item N" row, Delete removes the selected rows, and OK saves the whole
 * ordered list through ColumnHelper and the column setting file. Closing with changes and no
 * DialogResult asks for confirmation through DialogInputHelper, with Save as its callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.ViewModels;
using System.Windows.Interop;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for CustomizeColumnWindow.xaml
    /// </summary>
    public partial class CustomizeColumnWindow : Window
    {
        /// <summary>
        /// The names as loaded; IsChanged compares the current names against this snapshot.
        /// </summary>
        private string[] _initialItems;

        private ObservableCollection<CustomizeColumnViewModel> colList = new ObservableCollection<CustomizeColumnViewModel>();
        private string newItemPerfix = "Item ";

        public CustomizeColumnWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            createDataSource();
        }

        private void createDataSource()
        {
            foreach (var col in ColumnHelper.AllColumns)
            {
                if (col.IsCustom())
                {
                    CustomizeColumnViewModel model = new CustomizeColumnViewModel(col.GetLocalizedName());
                    colList.Add(model);
                }
            }
            dgCols.ItemsSource = colList;
            //record original names
            _initialItems = colList.Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// Check whether the columns can be saved
        /// </summary>
        private bool checkCanSave()
        {
            // Rows are checked in order, and the first repeated name is selected and reported. For
            // the names "A", "B", "A", the third row is the one selected.
            List<string> nameList = new List<string>();
            foreach (var col in colList)
            {
                //Check duplicated name
                if (nameList.Contains(col.Name))
                {
                    MsgBoxHelper.MsgBox.ShowError(I18nHelper.GetMessage("CustomizeColumnWindow.NameCannotBeSame"));
                    dgCols.SelectedItem = col;
                    return false;
                }
                nameList.Add(col.Name);
            }

            return true;
        }

        private bool Save()
        {
            try
            {
                var finalNames = colList.Select(c => c.Name).ToArray();
                //always save, sequence also save.
                ColumnHelper.SetCustomColumns(finalNames);
                // ColumnHelper is updated before the file is written. Only ApplicationException is
                // caught, so any other exception propagates to the caller.
                AppHelper.ConfigFile.GetColumnSettingFile().Save(ColumnHelper.ColumnSetting);
            }
            catch (ApplicationException ex)
            {
                MsgBoxHelper.MsgBox.ShowError(ex.Message);
                return false;
            }
            return true;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // If Save fails, it has already shown the error, and the dialog stays open.
            if (Save()) {
                DialogResult = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private bool IsChanged()
        {
            var values = colList.Select(x => x.Name).ToArray();
            return !ArrayHelper.AreEqual(values, _initialItems);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A non-null DialogResult, such as after a successful OK, or an unchanged list closes
            // without a prompt. Cancel leaves DialogResult null, so edits made before it trigger
            // the prompt.
            if (this.DialogResult != null || !IsChanged()) return;
            DialogInputHelper.ConfirmBeforeClose(this, e, () => Save());
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            string itemName;
            // The counter rises from 1 until no row has that name. With "Item 1" and "Item 3"
            // present, it tries "Item 1", then settles on "Item 2".
            int i = 1;
            do
            {
                itemName = newItemPerfix + (i++);
            }
            while(colList.Where(c => c.Name == itemName).Count() > 0);

            CustomizeColumnViewModel model = new CustomizeColumnViewModel(itemName);
            colList.Add(model);
        }

        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            // Removing a row from colList also drops it from the grid's SelectedItems, and i--
            // keeps the loop reading index 0 until the selection is empty.
            for (int i = 0; i < dgCols.SelectedItems.Count; i++)
            {
                CustomizeColumnViewModel dr = dgCols.SelectedItems[i] as CustomizeColumnViewModel;
                colList.Remove(dr);
                i--;
            }
        }


    }
}
