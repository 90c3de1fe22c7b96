/*
 * Dialog for one positive entry: an alias and a temperature range. The caller sets IsAdd, and when
 * editing also sets MeltAlias and PositiveTemp, before calling ShowDialog. Window_Loaded picks the
 * title and fills the inputs from those properties. OK writes the range back into PositiveTemp as
 * "low,high" and the alias into MeltAlias.
 */
using System;
using System.Windows;
using System.Linq;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// PositiveAddWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PositiveAddWindow : Window
    {
        #region 属性
        /// <summary>
        /// Alias in and out. It is only overwritten on OK when the alias box is not empty.
        /// </summary>
        public string MeltAlias { get; set; }
        /// <summary>
        /// Range text "low,high", or empty when either bound box is empty.
        /// </summary>
        public string PositiveTemp { get; set; }
        /// <summary>
        /// True chooses the add title and leaves the inputs blank. False chooses the update title
        /// and fills the inputs from MeltAlias and PositiveTemp.
        /// </summary>
        public bool IsAdd { get; set; }
        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public PositiveAddWindow()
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
            if (!string.IsNullOrEmpty(undPositiveTempStart.Text) && !string.IsNullOrEmpty(undPositiveTempEnd.Text) && Convert.ToDouble(undPositiveTempStart.Text) > Convert.ToDouble(undPositiveTempEnd.Text))
            {
                if (!string.IsNullOrEmpty(undPositiveTempStart.Text) && !string.IsNullOrEmpty(undPositiveTempEnd.Text))
                    PositiveTemp = undPositiveTempEnd.Text + "," + undPositiveTempStart.Text;
                else
                    PositiveTemp = string.Empty;
            }
            else
            {
                if (!string.IsNullOrEmpty(undPositiveTempStart.Text) && !string.IsNullOrEmpty(undPositiveTempEnd.Text))
                    PositiveTemp = undPositiveTempStart.Text + "," + undPositiveTempEnd.Text;
                else
                    PositiveTemp = string.Empty;
            }
            // The result is true only when the alias is non-empty. An empty alias returns false
            // even though PositiveTemp was already updated.
            if (!string.IsNullOrEmpty(txbMeltAlias.Text))
            {
                MeltAlias = txbMeltAlias.Text;
                DialogResult = true;
            }
            else { DialogResult = false; }
            
            Close();
        }

        #endregion

        #region Window_Loaded

        /// <summary>
        /// 加载事件
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsAdd)
            {
                Title = I18nHelper.GetMessage("PositiveAddWindow.AddPositive");
            }
            else
            {
                Title = I18nHelper.GetMessage("PositiveAddWindow.UpdatePositive");
                txbMeltAlias.Text = MeltAlias;
                // Splits at the comma, putting the first piece in start and the last piece in end.
                // A value without a comma puts the same text in both boxes.
                if (!string.IsNullOrEmpty(PositiveTemp))
                {
                    undPositiveTempStart.Text = PositiveTemp.Split(',').First();
                    undPositiveTempEnd.Text = PositiveTemp.Split(',').Last();
                }
            }
        }

        #endregion

        #endregion

    }
}
