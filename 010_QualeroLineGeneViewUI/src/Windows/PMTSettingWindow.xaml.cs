/*
 * Shows a PMT info collection in a data grid through a PMTInfosViewModel, with optional editing.
 * The caller sets PMTInfoCollection and CanEdit before showing the window. The view model is built
 * only once the content has rendered, and both button handlers depend on it. OK saves any edits;
 * Cancel asks whether to save pending changes first.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Controllers;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Windows.Templates;
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.UI.ViewHelper;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for PMTSettingWindow.xaml
    /// </summary>
    public partial class PMTSettingWindow : Window
    {
        public Qualero.LineGene.Models.PMTInfoCollection _pMTInfoCollection;
        public Qualero.LineGene.Models.PMTInfoCollection PMTInfoCollection
        {
            get
            {
                return _pMTInfoCollection;
            }

            set
            {
                _pMTInfoCollection = value;
            }
        }
        public bool CanEdit { get; set; }

        private PMTInfosViewModel PMTInfosViewModel;

        public PMTSettingWindow()
        {
            InitializeComponent();

            // Binding waits until rendering so that properties the caller sets after the
            // constructor are already in place.
            this.ContentRendered += new EventHandler(PMTSettingWindow_ContentRendered);

            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }

        private void PMTSettingWindow_ContentRendered(object sender, EventArgs e)
        {
            setDataContext();

            // Read-only mode also hides Cancel, leaving OK as the only way out.
            dgPmt.IsReadOnly = !CanEdit;

            if (!CanEdit)
            {
                btnCancel.Visibility = Visibility.Hidden;
            }

        }

        private void setDataContext()
        {
            PMTInfosViewModel = new PMTInfosViewModel(PMTInfoCollection); 
            this.dgPmt.ItemsSource = PMTInfosViewModel;

        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Yes saves and closes with true. No falls through and closes with false, discarding
            // the edits. Cancel returns and leaves the window open.
            if (PMTInfosViewModel.HasChanged())
            {

                var msgboxResult = MsgBox.ShowYesNoCancel(I18nHelper.GetMessage("SaveItBeforeClose"));
                if (msgboxResult == MsgBoxResult.Yes)
                {
                    PMTInfosViewModel.Save();
                    this.DialogResult = true;
                    this.Close();
                    return;
                }
                else if (msgboxResult == MsgBoxResult.Cancel)
                {
                    return;
                }

            }
            // On a window opened with ShowDialog, setting DialogResult also closes it.
            this.DialogResult = false;
            return;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Without CanEdit, nothing is saved even if HasChanged reports edits.
            if (CanEdit && PMTInfosViewModel.HasChanged())
            {
                PMTInfosViewModel.Save();
            }

            this.DialogResult = true;
        }
    }
}
