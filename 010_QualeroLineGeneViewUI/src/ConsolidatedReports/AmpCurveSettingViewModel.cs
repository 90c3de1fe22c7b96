/*
 * Holds the amplification-curve plot type for consolidated reports, defaulting to Linear.
 * GraphType and GraphTypeAsInt share one backing field, so the enum and an integer spin control in
 * XAML stay in step. Either setter stores the value and raises change notification under the name
 * GraphTypeAsInt.
 */
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /*
     * 扩增曲线绘图设置
     */
    public class AmpCurveSettingViewModel : ViewModelBase
    {
        /*
       * 曲线类型
       */
        private AmpGraphType _graphType = AmpGraphType.Linear;
        public AmpGraphType GraphType
        {
            get { return _graphType; }
            set
            {
                _graphType = value;
                // The notification is raised on every assignment, even when the value is
                // unchanged, because the setter does not compare old and new values.
                this.OnPropertyChanged("GraphTypeAsInt");
            }
        }

        /*
         * 便于XAML使用IntegerUpDown控件
         */
        public int GraphTypeAsInt
        {
            get { return (int)_graphType; }
            set { this.GraphType = (AmpGraphType)value; }
        }
    }
}
