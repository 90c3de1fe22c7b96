/*
 * Modal picker for an experiment type. Each of the four buttons stores its code (Relative 0, Abs
 * 1, Snp 2, HighResolution 3), sets DialogResult to true and closes the window. The constructor
 * makes the application's main window the owner, so this window should be created only after the
 * main window exists. On load, experimentName is pre-filled with the current local time in
 * yyyyMMdd_HHmmss form.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Wizard.Winows {
    /// <summary>
    /// WizardBasicWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class WizardBasicWindow : Window {

        public int ExperimentType { get; set; }

        public WizardBasicWindow() {
            InitializeComponent();
            this.Owner = App.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }

        private void btnSnp_Click(object sender, RoutedEventArgs e) {
            this.ExperimentType = 2;
            this.DialogResult = true;
            this.Close();

        }

        private void btnHighResolution_Click(object sender, RoutedEventArgs e) {
            this.ExperimentType = 3;
            this.DialogResult = true;
            this.Close();

        }

        private void btnRelative_Click(object sender, RoutedEventArgs e) {
            this.ExperimentType = 0;
            this.DialogResult = true;
            this.Close();

        }

        private void btnAbs_Click(object sender, RoutedEventArgs e) {
            this.ExperimentType = 1;
            this.DialogResult = true;
            this.Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.experimentName.Text = string.Format("{0:yyyyMMdd_HHmmss}", System.DateTime.Now);
        }
    }
}
