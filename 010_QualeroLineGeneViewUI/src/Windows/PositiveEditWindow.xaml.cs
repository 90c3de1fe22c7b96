/*
 * Dialog that edits a quality temperature range and a list of positive entries, each entry being
 * an alias plus a range. Both values move in and out as strings: QualityTemp is "low,high", and
 * PositiveTemp holds entries of "alias-range" joined by ';'. Window_Loaded parses these into the
 * range boxes and a list bound to dgPositive. Add, Edit and Delete each build a new list and
 * reassign ItemsSource, and Add and Edit open PositiveAddWindow to get the entry. OK serializes
 * the grid back into PositiveTemp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// PositiveEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PositiveEditWindow : Window
    {
        #region 属性
        /// <summary>
        /// Quality range "low,high", or empty when a bound is missing.
        /// </summary>
        public string QualityTemp { get; set; }
        /// <summary>
        /// Serialized positive list, for example "A-80,85;B-70,75".
        /// </summary>
        public string PositiveTemp { get; set; }
        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public PositiveEditWindow()
        {
            InitializeComponent();
            Owner = System.Windows.Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        #endregion

        #region 控件事件

        #region btnOk_Click

        /// <summary>
        /// 确定按钮事件
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Same ordering rule as PositiveAddWindow: the lower value is written first, so start
            // 90 and end 60 give "60,90".
            if (!string.IsNullOrEmpty(undQualityTempStart.Text) && !string.IsNullOrEmpty(undQualityTempTempEnd.Text) && Convert.ToDouble(undQualityTempStart.Text) > Convert.ToDouble(undQualityTempTempEnd.Text))
            {
                if (!string.IsNullOrEmpty(undQualityTempStart.Text) && !string.IsNullOrEmpty(undQualityTempTempEnd.Text))
                    QualityTemp = undQualityTempTempEnd.Text + "," + undQualityTempStart.Text;
                else
                    QualityTemp = string.Empty;
            }
            else
            {
                if (!string.IsNullOrEmpty(undQualityTempStart.Text) && !string.IsNullOrEmpty(undQualityTempTempEnd.Text))
                    QualityTemp = undQualityTempStart.Text + "," + undQualityTempTempEnd.Text;
                else
                    QualityTemp = string.Empty;
            }


            // Joins the rows as MeltAlias + "-" + PositiveTemp with ';' between rows but not after
            // the last one. Two rows give "A-80,85;B-70,75", and an empty grid gives an empty
            // string.
            var i = 0;
            PositiveTemp = string.Empty;
            foreach (var item in dgPositive.Items)
            {
                var obj = item as Positive;
                if (i == dgPositive.Items.Count - 1)
                    PositiveTemp = PositiveTemp + obj.MeltAlias + "-" + obj.PositiveTemp;
                else
                    PositiveTemp = PositiveTemp + obj.MeltAlias + "-" + obj.PositiveTemp + ";";
                i++;
            }
            DialogResult = true;
            Close();
        }

        #endregion

        #region Window_Loaded

        /// <summary>
        /// 加载事件
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any non-null value is split at the comma. An empty string puts empty text in both
            // boxes.
            if (QualityTemp != null)
            {
                undQualityTempStart.Text = QualityTemp.Split(',').First();
                undQualityTempTempEnd.Text = QualityTemp.Split(',').Last();
            }
            var items = new List<Positive>();
            // Reverses the OK format: split at ';' into entries, then take the text before the
            // first '-' as the alias and the text after the last '-' as the range.
            if (!string.IsNullOrEmpty(PositiveTemp))
            {
                var pMelt = PositiveTemp.Split(';').ToList();
                foreach (var item in pMelt)
                {
                    items.Add(new Positive() { MeltAlias = item.Split('-').First(), PositiveTemp = item.Split('-').Last() });
                }
            }
            dgPositive.ItemsSource = items;
        }

        #endregion

        #region Add_Click

        /// <summary>
        /// The grid source is a plain List, which raises no change notifications. So a new list
        /// made of the old rows plus the new entry is assigned instead of adding to the old one.
        /// Nothing changes unless the dialog returns true, which PositiveAddWindow does only for a
        /// non-empty alias.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var positiveAddWin = new PositiveAddWindow();
            positiveAddWin.IsAdd = true;
            if (positiveAddWin.ShowDialog() == true)
            {
                var oldItems = new List<Positive>();
                foreach (var item in dgPositive.Items)
                {
                    oldItems.Add(item as Positive);
                }
                if (!string.IsNullOrEmpty(positiveAddWin.MeltAlias) && positiveAddWin.PositiveTemp != ";")
                {
                    oldItems.Add(new Positive() { MeltAlias = positiveAddWin.MeltAlias, PositiveTemp = positiveAddWin.PositiveTemp });
                }
                dgPositive.ItemsSource = oldItems;
            }

        }
        #endregion

        #region Delete_Click

        /// <summary>
        /// Builds a list without the selected row, comparing by reference, and reassigns it. With
        /// no selection it shows a localized warning and leaves the grid as it is.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var items = new List<Positive>();
            var selectedItem = dgPositive.SelectedItem as Positive;
            if (selectedItem != null)
            {
                foreach (var i in dgPositive.Items)
                {
                    if (selectedItem != i)
                        items.Add(i as Positive);
                }
                dgPositive.ItemsSource = items;
            }
            else
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectLine"));
            }
        }
        #endregion

        #region Edit_Click

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            DataGridEdit();
        }
        private void dgPositive_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGridEdit();
        }
        /// <summary>
        /// Shared by the Edit button and a double-click. The selected row is replaced in place by a
        /// new Positive carrying the dialog's values, so row order is kept. With no selection it
        /// warns, and when the dialog returns false nothing changes.
        /// </summary>
        private void DataGridEdit()
        {
            var positiveAddWin = new PositiveAddWindow();
            positiveAddWin.IsAdd = false;
            var selectedItem = dgPositive.SelectedItem as Positive;
            if (selectedItem != null)
            {
                positiveAddWin.MeltAlias = selectedItem.MeltAlias;
                positiveAddWin.PositiveTemp = selectedItem.PositiveTemp;
                if (positiveAddWin.ShowDialog() == true)
                {
                    var items = new List<Positive>();
                    foreach (var i in dgPositive.Items)
                    {
                        if (selectedItem != i)
                        {
                            items.Add(i as Positive);
                        }
                        else
                        {
                            items.Add(new Positive() { MeltAlias = positiveAddWin.MeltAlias, PositiveTemp = positiveAddWin.PositiveTemp });
                        }
                    }
                    dgPositive.ItemsSource = items;
                }
            }
            else
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectLine"));
            }
        }
        #endregion

        #endregion
    }
}
