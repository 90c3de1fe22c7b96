/*
 * Window_Loaded copies each entry of DyeColumns into a private list, so DyeColumns must be set
 * before the window loads. The add and delete buttons change only that copy. OK clears DyeColumns
 * and refills it from the copy in channel order, so a window closed without OK leaves DyeColumns
 * as it was.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The dyes that experiments can use: the system dyes stay, user dyes are added to a channel or
    /// deleted. DyeColumns is rewritten on OK.
    /// </summary>
    public partial class CustomizeDyeWindow : Window
    {
        private ObservableCollection<Dye> dyes = new ObservableCollection<Dye>();

        public CustomizeDyeWindow()
        {
            InitializeComponent();
        }

        public DyeCollection DyeColumns { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (Dye dye in DyeColumns)
            {
                dyes.Add(new Dye(dye.Name, (byte)dye.Channel, dye.IsSystem));
            }
            lvDyes.ItemsSource = dyes;
            int channelCount = AppHelper.Config.Setting.Channel.ValidChannelCount;
            // The channels offered are 1 to ValidChannelCount; Math.Max keeps channel 1 when the
            // count is zero or negative, e.g. a count of 0 gives the single choice 1.
            cmbChannel.ItemsSource = Enumerable.Range(1, Math.Max(1, channelCount)).ToList();
            cmbChannel.SelectedIndex = 0;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = txtName.Text.Trim();
            if (name.Length == 0)
            {
                txtName.Focus();
                return;
            }
            // Names are compared ignoring case, so "Dye1" is refused when "dye1" is listed.
            if (dyes.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MsgBoxHelper.MsgBox.ShowWarning(string.Format("The dye {0} exists already.", name));
                return;
            }
            // SelectedItem is a boxed int from the channel list, so it is unboxed before it is
            // narrowed to byte.
            dyes.Add(new Dye(name, (byte)(int)cmbChannel.SelectedItem, false));
            txtName.Clear();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            Dye dye = lvDyes.SelectedItem as Dye;
            if (dye == null)
                return;
            if (dye.IsSystem)
            {
                MsgBoxHelper.MsgBox.ShowWarning("A system dye cannot be deleted.");
                return;
            }
            dyes.Remove(dye);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The collection is unfrozen so it can be cleared and refilled, and frozen again only
            // if it was frozen before.
            bool frozen = DyeColumns.IsFrozen;
            DyeColumns.Unfreeze();
            DyeColumns.Clear();
            // OrderBy is stable, so dyes of the same channel keep their list order.
            foreach (Dye dye in dyes.OrderBy(d => d.Channel))
            {
                DyeColumns.Add(dye);
            }
            if (frozen)
                DyeColumns.Freeze();
            DialogResult = true;
        }
    }
}
