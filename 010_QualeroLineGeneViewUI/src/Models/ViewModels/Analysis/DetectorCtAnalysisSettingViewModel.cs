/*
 * Holds an edit copy of one assay's threshold and baseline setting. The constructor copies five
 * values into private fields, the notifying properties change only those fields, HasChanged
 * compares them with the wrapped setting and Save writes all five back, so the setting itself is
 * not touched before Save. Setting and SDThreshold read straight from the wrapped setting.
 */
namespace Qualero.LineGene.View.Models.ViewModels.Analysis
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个检测的 Ct 分析设置 (阈值与基线) 的编辑副本: Save 时写回设置.
    /// </summary>
    public class DetectorCtAnalysisSettingViewModel : ViewModelBase
    {
        private readonly CtAssayAnalysisSetting setting;

        private bool automaticThreshold;

        private double threshold;

        private bool automaticBaseline;

        private int baselineStart;

        private int baselineEnd;

        public DetectorCtAnalysisSettingViewModel(CtAssayAnalysisSetting setting)
        {
            this.setting = setting;
            this.automaticThreshold = setting.AutomaticThreshold;
            this.threshold = setting.Threshold;
            this.automaticBaseline = setting.AutomaticBaseline;
            this.baselineStart = setting.BaselineStart;
            this.baselineEnd = setting.BaselineEnd;
        }

        /// <summary>
        /// 检测器名称与染料, 如 "HBV (FAM)".
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Uses the assay's dye when there is an assay, otherwise the setting's AssayName;
                // for example a null assay with an empty AssayName gives just the detector name,
                // such as "HBV".
                string dye = this.setting.Assay != null ? this.setting.Assay.DyeName : this.setting.AssayName;
                return string.IsNullOrEmpty(dye) ? this.setting.DetectorName : string.Format("{0} ({1})", this.setting.DetectorName, dye);
            }
        }

        public bool AutomaticThreshold
        {
            get { return this.automaticThreshold; }
            set
            {
                this.automaticThreshold = value;
                // Each setter calls OnPropertyChanged with the property's name even when the value
                // is unchanged.
                this.OnPropertyChanged("AutomaticThreshold");
            }
        }

        public double Threshold
        {
            get { return this.threshold; }
            set
            {
                this.threshold = value;
                this.OnPropertyChanged("Threshold");
            }
        }

        public bool AutomaticBaseline
        {
            get { return this.automaticBaseline; }
            set
            {
                this.automaticBaseline = value;
                this.OnPropertyChanged("AutomaticBaseline");
            }
        }

        /// <summary>
        /// 基线起始循环 (从 1 开始).
        /// </summary>
        public int BaselineStart
        {
            get { return this.baselineStart; }
            set
            {
                this.baselineStart = value;
                this.OnPropertyChanged("BaselineStart");
            }
        }

        public int BaselineEnd
        {
            get { return this.baselineEnd; }
            set
            {
                this.baselineEnd = value;
                this.OnPropertyChanged("BaselineEnd");
            }
        }

        /// <summary>
        /// 编辑的检测设置.
        /// </summary>
        public CtAssayAnalysisSetting Setting
        {
            get { return this.setting; }
        }

        /// <summary>
        /// 分析得出的噪声 (SD) 阈值.
        /// </summary>
        public double SDThreshold
        {
            // Read from the setting on each call rather than copied, so it shows the value the
            // latest analysis left there and takes no part in HasChanged or Save.
            get { return this.setting.SDThreshold; }
        }

        public bool HasChanged()
        {
            // Threshold is compared as an exact double, so any difference counts as a change.
            return this.automaticThreshold != this.setting.AutomaticThreshold || this.threshold != this.setting.Threshold
                || this.automaticBaseline != this.setting.AutomaticBaseline || this.baselineStart != this.setting.BaselineStart
                || this.baselineEnd != this.setting.BaselineEnd;
        }

        public void Save()
        {
            // All five values are written, changed or not.
            this.setting.AutomaticThreshold = this.automaticThreshold;
            this.setting.Threshold = this.threshold;
            this.setting.AutomaticBaseline = this.automaticBaseline;
            this.setting.BaselineStart = this.baselineStart;
            this.setting.BaselineEnd = this.baselineEnd;
        }
    }
}
