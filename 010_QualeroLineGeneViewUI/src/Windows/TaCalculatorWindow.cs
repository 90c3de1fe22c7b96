/*
 * Reads the forward and reverse primer text, removes spaces and passes both to
 * TaCalculator.Calculate. It then shows the forward, reverse, average and annealing temperatures,
 * each rounded to one decimal. Typing in either primer box clears all four results, so shown
 * values match the current primer text until Calculate is pressed again.
 */
namespace Qualero.LineGene.View.UI.Windows
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.View.UI.Controls;

    /// <summary>
    /// TaCalculatorWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TaCalculatorWindow : Window
    {
        /// <summary>
        /// 初始化 <see cref="TaCalculatorWindow"/> 类的新实例。
        /// </summary>
        public TaCalculatorWindow()
        {
            this.InitializeComponent();
            // Both primer boxes share one handler, and any edit blanks the results instead of
            // recalculating.
            this.iptForwardPrimer.TextChanged += this.iptPrimer_TextChanged;
            this.iptReversePrimer.TextChanged += this.iptPrimer_TextChanged;
        }

        /// <summary>
        /// 计算按钮的点击处理
        /// </summary>
        /// <param name="sender">按钮</param>
        /// <param name="e">事件绑定数据</param>
        private void CalculateButtonClick(object sender, RoutedEventArgs e)
        {
            string f = this.iptForwardPrimer.Text.Replace(" ", "");
            string r = this.iptReversePrimer.Text.Replace(" ", "");

            // Calculation runs when at least one primer is non-empty, so a single primer is
            // enough; with both blank nothing happens and the result fields are left as they are.
            if (!string.IsNullOrEmpty(f) || !string.IsNullOrEmpty(r))
            {
                TaCalculatedTemperature t = null;
                try
                {
                    t = TaCalculator.Calculate(f, r);
                }
                catch (ApplicationException ex)
                {
                    // Calculator input errors arrive as ApplicationException; the message is shown
                    // and the result fields keep their current text.
                    MsgBoxHelper.MsgBox.ShowWarning(ex.Message);
                    return;
                }

                this.tbForwardTemperature.Text = this.GetTemperatureText(t.Forward);
                this.tbReverseTemperature.Text = this.GetTemperatureText(t.Reverse);
                this.tbAverageTemperature.Text = this.GetTemperatureText(t.Average);
                this.tbAnnelingTemperature.Text = this.GetTemperatureText(t.Anneling);
            }
        }

        /// <summary>
        /// 取单个引物温度文本
        /// </summary>
        /// <param name="temperature">温度的数字值</param>
        /// <returns>返回四舍五入到小数点后一位的温度文本</returns>
        private string GetTemperatureText(double temperature)
        {
            // A NaN temperature is shown as a blank field rather than the text NaN.
            if (double.IsNaN(temperature))
            {
                return string.Empty;
            }

            // Rounds to one decimal before formatting, e.g. 61.257 becomes 61.3; ToString uses the
            // current culture's decimal separator.
            return Math.Round(temperature, 1).ToString();
        }

        /// <summary>
        /// 引物编辑框的文本变更事件处理
        /// </summary>
        /// <param name="sender">编辑框</param>
        /// <param name="e">事件绑定数据</param>
        private void iptPrimer_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tbForwardTemperature.Text = "";
            this.tbReverseTemperature.Text = "";
            this.tbAverageTemperature.Text = "";
            this.tbAnnelingTemperature.Text = "";
        }
    }
}
