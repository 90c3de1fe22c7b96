/*
 * Holds two relative-quantification chart settings: graph type, defaulting to Linear, and plot
 * type, defaulting to Log. Each has an integer mirror for an integer spin control in XAML. Each
 * integer setter casts the value and passes it through the enum setter. The enum setter stores it
 * and notifies the integer property.
 */
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /*
     * RQ曲线（相对定量曲线）绘图设置
     */
    public class RqCurveSettingViewModel : ViewModelBase
    {
        /*
       * 曲线类型
       */
        private RqGraphType _graphType = RqGraphType.Linear;
        public RqGraphType GraphType
        {
            get { return _graphType; }
            set
            {
                _graphType = value;
                this.OnPropertyChanged("GraphTypeAsInt");
            }
        }

        /*
         * 便于XAML使用IntegerUpDown控件
         */
        public int GraphTypeAsInt
        {
            get { return (int)_graphType; }
            set { this.GraphType = (RqGraphType)value; }
        }


        /*
         * 标准曲线的表达值位置：线性或对数（相对定量结果值要求为对数）
         */
        private RqPlotType _plotType = RqPlotType.Log;
        public RqPlotType PlotType
        {
            get { return _plotType; }
            set
            {
                _plotType = value;
                // Only the PlotTypeAsInt change is announced, as with GraphType above.
                this.OnPropertyChanged("PlotTypeAsInt");
            }
        }

        /*
         * 便于XAML使用IntegerUpDown控件
         */
        public int PlotTypeAsInt
        {
            get { return (int)_plotType; }
            set { this.PlotType = (RqPlotType)value; }
        }


    }
}
