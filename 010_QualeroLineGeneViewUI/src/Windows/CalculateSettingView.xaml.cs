/*
 * Dialog that loads the static CalculateConfig calculation settings into radio buttons, check
 * boxes, text boxes and a two-item combo, then writes them back when Save is clicked. The static
 * experiment property has to be set before construction, because the constructor reads it once to
 * decide whether the fitting-parameter and peak-probability fields are shown. The combo's
 * selection controls whether the start/end difference box is visible. Keys are filtered for the
 * whole window, and SaveButtonClick sets DialogResult only if every text box parses.
 */
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for CalculateSettingView.xaml
    /// </summary>
    public partial class CalculateSettingView : Window
    {

        /// <summary>
        /// A null experiment, or any null link down to MeltAlgorithm, leaves the melt fields
        /// visible, because the lifted comparison with 0 is then false.
        /// </summary>
        public static Experiment experiment { get; set; }

        public CalculateSettingView()
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;

            // Attached before SelectedIndex is set below, so the initial selection already runs
            // the handler and sets the difference box's visibility.
            CombIsSD10.SelectionChanged += CombIsSD10_SelectionChanged;

            int ctAlg, quanAlg;

            // Values are read through ToString and Convert.ToInt32. Any value other than 1 or 2
            // falls back to linear regression for Ct and to absolute quantification.
            ctAlg = Convert.ToInt32(CalculateConfig.CtDefaultAlgorithm.ToString());
            quanAlg = Convert.ToInt32(CalculateConfig.QuanCurveAlgorithm.ToString());

            if (ctAlg == 1) radCtAlgLinreg.IsChecked = true;
            else if (ctAlg == 2) radCtAlgMaxDeri.IsChecked = true;
            else radCtAlgLinreg.IsChecked = true;

            if (quanAlg == 1) radAbsolute.IsChecked = true;
            else if (quanAlg == 2) radRelative.IsChecked = true;
            else radAbsolute.IsChecked = true;

            ckbIsPCJudge.IsChecked = CalculateConfig.IsPCJudge;
            ckbIsShowBelowThreshold.IsChecked = CalculateConfig.IsShowBelowThreshold;
            txbFlrStartEndDiff.Text = CalculateConfig.FlrStartEndDiff.ToString();

            // Order matters: index 0 ("sd*10") means IsSD10 is true and index 1 means false, both
            // here and in SaveButtonClick.
            ObservableCollection<CombIsSD10Cls> itemList = new ObservableCollection<CombIsSD10Cls>
            {
                new CombIsSD10Cls(0, "sd*10"),
                new CombIsSD10Cls(1, "Abs.Value")
            };
            CombIsSD10.ItemsSource = itemList;
            if (CalculateConfig.IsSD10)
                CombIsSD10.SelectedIndex = 0;
            else
                CombIsSD10.SelectedIndex = 1;

            txbFitting_Param.Text = CalculateConfig.FittingParam.ToString();
            txbMaxTmCount.Text = CalculateConfig.MaxTmCount.ToString();
            txbPeakJudgeProb.Text = CalculateConfig.PeakJudgeProb.ToString();

            if (experiment?.Analysis?.Setting?.MeltSetting?.MeltAlgorithm == (short?)0)
            {

                FittingParamLabel.Visibility = Visibility.Collapsed;
                PeakJudgeProbLabel.Visibility = Visibility.Collapsed;
                txbFitting_Param.Visibility = Visibility.Collapsed;
                txbPeakJudgeProb.Visibility = Visibility.Collapsed;
            }

            else
            {

                FittingParamLabel.Visibility = Visibility.Visible;
                PeakJudgeProbLabel.Visibility = Visibility.Visible;
                txbFitting_Param.Visibility = Visibility.Visible;
                txbPeakJudgeProb.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Index 0 hides the box with Hidden, which keeps its layout space. Any other index shows
        /// it.
        /// </summary>
        private void CombIsSD10_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CombIsSD10.SelectedIndex == 0)
                txbFlrStartEndDiff.Visibility = Visibility.Hidden;
            else
                txbFlrStartEndDiff.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only digits, the decimal point, Back, Delete, Left, Right, Escape and Return get through,
        /// and only with no modifier held. Tab and the minus sign are blocked too.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // A listed key is still swallowed when Shift, Ctrl or Alt is held, so Shift+D8 cannot
            // type '*' and Ctrl+V cannot paste.
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left 
                || e.Key == Key.Right || e.Key == Key.Escape || e.Key == Key.Return
                || e.Key == Key.OemPeriod || e.Key == Key.Decimal)
            {
                if (e.KeyboardDevice.Modifiers != 0)
                {
                    e.Handled = true;
                }
                return;
            }
            else
            {
                // Letters, space and every other key are consumed here, before any control in the
                // window receives them.
                e.Handled = true;
                return;
            }
        }

        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each radio pair is read separately, and whichever button of the pair is checked
                // sets the value.
                if (radCtAlgLinreg.IsChecked.Value) CalculateConfig.CtDefaultAlgorithm = 1;
                if (radCtAlgMaxDeri.IsChecked.Value) CalculateConfig.CtDefaultAlgorithm = 2;
                if (radAbsolute.IsChecked.Value) CalculateConfig.QuanCurveAlgorithm = 1;
                if (radRelative.IsChecked.Value) CalculateConfig.QuanCurveAlgorithm = 2;

                CalculateConfig.IsPCJudge = ckbIsPCJudge.IsChecked.Value;
                CalculateConfig.IsShowBelowThreshold = ckbIsShowBelowThreshold.IsChecked.Value;
                // Fields are written one at a time, so if a later box fails to parse, the earlier
                // settings are already changed while the dialog stays open. Parsing uses the
                // current culture.
                CalculateConfig.FlrStartEndDiff = Double.Parse(txbFlrStartEndDiff.Text);
                if (CombIsSD10.SelectedIndex == 0)
                    CalculateConfig.IsSD10 = true;
                else
                    CalculateConfig.IsSD10 = false;

                CalculateConfig.FittingParam = Double.Parse(txbFitting_Param.Text);
                CalculateConfig.MaxTmCount = Int32.Parse(txbMaxTmCount.Text);
                CalculateConfig.PeakJudgeProb = Double.Parse(txbPeakJudgeProb.Text);
                

                DialogResult = true;
            }
            catch (Exception err)
            {
                // DialogResult stays unset, so the window remains open for correction.
                MessageBox.Show("Data Error!");
            }
            finally
            {
            }
        }
        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The combo displays items through ToString, which returns name.
        /// </summary>
        private class CombIsSD10Cls
        {
            public int id;
            public String name;

            public CombIsSD10Cls(int id, String name)
            {
                this.id = id;
                this.name = name;
            }

            public override String ToString()
            {
                return this.name;
            }
        }
    }
}
