/*
 * Shows the configured experiment archive directory and lets the user browse for another folder.
 * On OK, a non-empty choice is written to the user config under "experiment_archived_directory".
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;
using AppCommon;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for ExperimentArchivedDirectoryWindow.xaml
    /// </summary>
    public partial class ExperimentArchivedDirectoryWindow : Window
    {
        public ExperimentArchivedDirectoryWindow()
        {
            InitializeComponent();

            // A freshly constructed window has no owner, so it takes the main window; CenterOwner
            // needs an owner to center on.
            if (this.Owner == null) this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            txtArchivedDirectory.Text = AppHelper.UserConfig.ExperimentArchivedDirectory;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Code after setting DialogResult still runs, so the choice is saved before the method
            // returns.
            DialogResult = true;

            // Empty text is not saved, so the earlier configured value stays.
            if (!string.IsNullOrEmpty(txtArchivedDirectory.Text))
                AppHelper.UserConfig.Set("experiment_archived_directory", txtArchivedDirectory.Text);

            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnChangeArchivedDirectory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // Browsing starts at the directory currently shown.
            dialog.SelectedPath = txtArchivedDirectory.Text;
            dialog.ShowNewFolderButton = true;
            dialog.Description = I18nHelper.GetMessage("ExperimentArchivedDirectoryWindow.BrowserDialogDescription");
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtArchivedDirectory.Text = dialog.SelectedPath;
            }
        }
    }
}
