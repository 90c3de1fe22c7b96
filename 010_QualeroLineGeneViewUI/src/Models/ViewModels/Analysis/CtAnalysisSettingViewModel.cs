/*
 * Holds an edit copy of a Ct analysis setting: the constructor copies the setting's values and
 * wraps assay settings in DetectorCtAnalysisSettingViewModel rows, HasChanged compares the copies
 * with the setting, and Save writes them back. The top-level properties here raise no change
 * notifications, unlike the detector rows.
 */
namespace Qualero.LineGene.View.Models.ViewModels.Analysis
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Commons;
    using Qualero.LineGene.Models;

    /// <summary>
    /// Ct 分析设置的编辑副本: 算法、参与分析的阶段与各检测 (板上用到的) 的阈值基线设置. Save 时写回设置.
    /// </summary>
    public class CtAnalysisSettingViewModel : ViewModelBase
    {
        private readonly CtAnalysisSetting setting;

        public CtAnalysisSettingViewModel(Experiment experiment, CtAnalysisSetting setting)
        {
            this.setting = setting;
            this.AlgorithmName = setting.AlgorithmName;
            this.QuanCurveAlgorithmName = setting.QuanCurveAlgorithmName;
            this.IsSCurveFittingEnabled = setting.IsSCurveFittingEnabled;
            // The setting's own array is taken, not a copy; HasChanged compares the two through
            // ArrayHelper.AreEqual.
            this.UsedStages = setting.UsedStages;
            this.IsPCJudge = setting.IsPCJudge;
            this.IsShowBelowThreshold = setting.IsShowBelowThreshold;
            // Assay settings whose assay is not used on the plate get no row, so Save leaves them
            // untouched; settings with a null assay always get a row.
            var usedAssays = experiment.GetPlateUsedAssays().ToList();
            this.DetectorCtSettings = setting.AssaySettings
                .Where(x => x.Assay == null || usedAssays.Contains(x.Assay))
                .Select(x => new DetectorCtAnalysisSettingViewModel(x))
                .ToList();
        }

        public string AlgorithmName { get; set; }

        public string QuanCurveAlgorithmName { get; set; }

        public bool IsSCurveFittingEnabled { get; set; }

        /// <summary>
        /// 参与 Ct 分析的阶段序号.
        /// </summary>
        public int[] UsedStages { get; set; }

        public bool IsPCJudge { get; set; }

        public bool IsShowBelowThreshold { get; set; }

        public List<DetectorCtAnalysisSettingViewModel> DetectorCtSettings { get; private set; }

        /// <summary>
        /// True as soon as any top-level value or any detector row differs from the setting.
        /// </summary>
        public bool HasChanged()
        {
            return this.AlgorithmName != this.setting.AlgorithmName || this.QuanCurveAlgorithmName != this.setting.QuanCurveAlgorithmName
                || this.IsSCurveFittingEnabled != this.setting.IsSCurveFittingEnabled || !ArrayHelper.AreEqual(this.UsedStages, this.setting.UsedStages)
                || this.IsPCJudge != this.setting.IsPCJudge || this.IsShowBelowThreshold != this.setting.IsShowBelowThreshold
                || this.DetectorCtSettings.Any(x => x.HasChanged());
        }

        public void Save()
        {
            this.setting.AlgorithmName = this.AlgorithmName;
            this.setting.QuanCurveAlgorithmName = this.QuanCurveAlgorithmName;
            this.setting.IsSCurveFittingEnabled = this.IsSCurveFittingEnabled;
            this.setting.UsedStages = this.UsedStages;
            this.setting.IsPCJudge = this.IsPCJudge;
            this.setting.IsShowBelowThreshold = this.IsShowBelowThreshold;
            // Every row is saved, unchanged ones too, which writes back the same values.
            foreach (DetectorCtAnalysisSettingViewModel detectorSetting in this.DetectorCtSettings)
            {
                detectorSetting.Save();
            }
        }
    }
}
