/*
 * Holds an edit copy of one assay's melt-peak setting: the constructor copies eight values,
 * IsChanged compares them with the setting and AcceptChange writes all eight back. The properties
 * are plain and raise no change notifications, while DetectorName and AssayName read straight from
 * the setting.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个检测的熔解峰设置的编辑副本: AcceptChange 时写回设置.
    /// </summary>
    public class MeltAssayAnalysisSettingViewModel : ViewModelBase
    {
        private readonly MeltAssayAnalysisSetting setting;

        public MeltAssayAnalysisSettingViewModel(MeltAssayAnalysisSetting setting)
        {
            this.setting = setting;
            this.Used = setting.Used;
            this.MinTm = setting.MinTm;
            this.MinWidth = setting.MinWidth;
            this.MaxWidth = setting.MaxWidth;
            this.PeakSpace = setting.PeakSpace;
            this.PeakCloseFactor = setting.PeakCloseFactor;
            this.MinTem = setting.MinTem;
            this.MaxTem = setting.MaxTem;
        }

        public string DetectorName
        {
            get { return this.setting.DetectorName; }
        }

        public string AssayName
        {
            get { return this.setting.AssayName; }
        }

        /// <summary>
        /// Copied from the setting's Used flag and written back only by AcceptChange.
        /// </summary>
        public bool Used { get; set; }

        /// <summary>
        /// 峰高下限; 小于 0 时由分析算出.
        /// </summary>
        public double MinTm { get; set; }

        public double MinWidth { get; set; }

        public double MaxWidth { get; set; }

        public double PeakSpace { get; set; }

        public double PeakCloseFactor { get; set; }

        public double MinTem { get; set; }

        public double MaxTem { get; set; }

        public bool IsChanged()
        {
            // Any one of the eight values differing counts; the doubles are compared exactly, so a
            // value typed back to its original reads as unchanged.
            return this.Used != this.setting.Used || this.MinTm != this.setting.MinTm || this.MinWidth != this.setting.MinWidth
                || this.MaxWidth != this.setting.MaxWidth || this.PeakSpace != this.setting.PeakSpace
                || this.PeakCloseFactor != this.setting.PeakCloseFactor || this.MinTem != this.setting.MinTem
                || this.MaxTem != this.setting.MaxTem;
        }

        /// <summary>
        /// Writes every value, changed or not; before this call the setting is left as it was.
        /// </summary>
        public void AcceptChange()
        {
            this.setting.Used = this.Used;
            this.setting.MinTm = this.MinTm;
            this.setting.MinWidth = this.MinWidth;
            this.setting.MaxWidth = this.MaxWidth;
            this.setting.PeakSpace = this.PeakSpace;
            this.setting.PeakCloseFactor = this.PeakCloseFactor;
            this.setting.MinTem = this.MinTem;
            this.setting.MaxTem = this.MaxTem;
        }
    }
}
