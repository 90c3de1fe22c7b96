/*
 * Holds an edit copy of one detector's SNP setting: the data kind and the two Ct thresholds are
 * copied into fields, changed through notifying properties, compared by HasChanged and written
 * back by Save.
 */
namespace Qualero.LineGene.View.Models.ViewModels.Analysis
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个检测器的 SNP 分析设置的编辑副本: Save 时写回设置.
    /// </summary>
    public class SnpDetectorAnalysisSettingViewModel : ViewModelBase
    {
        private readonly SnpDetectorAnalysisSetting setting;

        private SnpAnalysisDataKind dataKind;

        private double xCtThreshold;

        private double yCtThreshold;

        public SnpDetectorAnalysisSettingViewModel(SnpDetectorAnalysisSetting setting)
        {
            this.setting = setting;
            this.dataKind = setting.DataKind;
            this.xCtThreshold = setting.XCtThreshold;
            this.yCtThreshold = setting.YCtThreshold;
        }

        public string DetectorName
        {
            // Read straight from the wrapped setting, with no copy and no setter.
            get { return this.setting.DetectorName; }
        }

        public SnpAnalysisDataKind DataKind
        {
            get { return this.dataKind; }
            set
            {
                // Each setter notifies even when the value is unchanged; only Save changes the
                // setting.
                this.dataKind = value;
                this.OnPropertyChanged("DataKind");
            }
        }

        /// <summary>
        /// 等位基因 1 的 Ct 阈值.
        /// </summary>
        public double XCtThreshold
        {
            get { return this.xCtThreshold; }
            set
            {
                this.xCtThreshold = value;
                this.OnPropertyChanged("XCtThreshold");
            }
        }

        /// <summary>
        /// 等位基因 2 的 Ct 阈值.
        /// </summary>
        public double YCtThreshold
        {
            get { return this.yCtThreshold; }
            set
            {
                this.yCtThreshold = value;
                this.OnPropertyChanged("YCtThreshold");
            }
        }

        public bool HasChanged()
        {
            // Exact comparison of the three copied values, the two thresholds as doubles.
            return this.dataKind != this.setting.DataKind || this.xCtThreshold != this.setting.XCtThreshold
                || this.yCtThreshold != this.setting.YCtThreshold;
        }

        public void Save()
        {
            // Writes all three values back, changed or not.
            this.setting.DataKind = this.dataKind;
            this.setting.XCtThreshold = this.xCtThreshold;
            this.setting.YCtThreshold = this.yCtThreshold;
        }
    }
}
