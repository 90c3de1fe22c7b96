/*
 * Dialog that turns its checkboxes into ImportFileSetupOptions flags and closes with DialogResult
 * true. Checking plate setting also checks target and sample, and unchecking either of them clears
 * plate setting, so the boxes stay consistent.
 */
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for ImportFileSetupWindow.xaml
    /// </summary>
    public partial class ImportFileSetupWindow : Window
    {
        /// <summary>
        /// Set only by the Import click; the caller reads it after the dialog returns true.
        /// </summary>
        public ImportFileSetupOptions ImportSetupOptions { get; private set; }

        public ImportFileSetupWindow()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
        }

        private void cbPlateSetting_Checked(object sender, RoutedEventArgs e)
        {
            // Plate setting implies both target and sample.
            cbTarget.IsChecked = true;
            cbSample.IsChecked = true;
        }

        private void ButtonImport_Click(object sender, RoutedEventArgs e)
        {
            //flag the import settings content
            if (cbPlateSetting.IsChecked == true)
                this.ImportSetupOptions = ImportFileSetupOptions.ImportTarget | ImportFileSetupOptions.ImportSample | ImportFileSetupOptions.ImportRow;
            else
            {
                // The target flag sets the property outright, while sample is OR-ed onto it; plate
                // setting also adds ImportRow, which no single box gives.
                if (this.cbTarget.IsChecked == true)
                    this.ImportSetupOptions = ImportFileSetupOptions.ImportTarget;

                if (this.cbSample.IsChecked == true)
                    this.ImportSetupOptions |= ImportFileSetupOptions.ImportSample;
            }

            // Run method is added whether or not plate setting is checked; for example, target
            // plus run method gives ImportTarget | ImportRunmethod.
            if (this.cbRunmethod.IsChecked == true)
                this.ImportSetupOptions |= ImportFileSetupOptions.ImportRunmethod;

            this.DialogResult = true;
        }

        private void cbSample_Unchecked(object sender, RoutedEventArgs e)
        {
            this.cbPlateSetting.IsChecked = false;
        }

        private void cbTarget_Unchecked(object sender, RoutedEventArgs e)
        {
            this.cbPlateSetting.IsChecked = false;
        }
    }
}
