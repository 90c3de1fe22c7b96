/*
 * Tracks whether an experiment's current result still matches its settings. It keeps string
 * signatures of the plate layout, the analysis setting and the passive dye taken when an analysis
 * was accepted, and compares fresh signatures against them. A separate last-seen plate signature
 * drives a version counter that rises whenever CheckPlateVersion, the PlateVersion getter or
 * FireSettingChanged notices a different plate. AcceptAnalysis resets the baseline after an
 * analysis, while FireSettingChanged notifies listeners and, when a result exists, asks the main
 * window to show the re-analysis message.
 */
namespace Qualero.LineGene.View.Models.Models
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.View.UI;

    /// <summary>
    /// 分析设置信息: 记下得出当前结果时的板设置、分析设置与被动参考染料, 判断之后是否改过 (需要重新分析).
    /// 板设置每改变一次, 版本号加一.
    /// </summary>
    public class AnalysisSettingInfoModel
    {
        private readonly Experiment experiment;

        private string analyzedPlate;

        private string analyzedSetting;

        private string analyzedPassiveDye;

        /// <summary>
        /// Plate signature as of the last version check; it is kept apart from analyzedPlate so
        /// that the version counts edits, not analyses.
        /// </summary>
        private string lastPlate;

        private int plateVersion;

        public AnalysisSettingInfoModel(Experiment experiment)
        {
            this.experiment = experiment;
            // Seeded before AcceptAnalysis so the version starts at zero and the first check finds
            // no change.
            this.lastPlate = this.getPlateSignature();
            this.AcceptAnalysis();
        }

        /// <summary>
        /// 分析设置或板设置被改过.
        /// </summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// 板设置的版本: 每次发现板设置与上次不同时加一.
        /// </summary>
        public int PlateVersion
        {
            get
            {
                // Reading the version refreshes it first, so a plain getter call can raise the
                // counter.
                this.CheckPlateVersion();
                return this.plateVersion;
            }
        }

        /// <summary>
        /// 当前的结果已不对应当前的设置: 标记为需要重新分析, 或板设置、分析设置、被动参考染料与分析时不同.
        /// </summary>
        public bool IsSettingChanged()
        {
            return this.experiment.Analysis.IsNeedAnalyzeAgain || this.IsPlateSettingChanged()
                || this.getSettingSignature() != this.analyzedSetting || this.IsPassiveChanged();
        }

        /// <summary>
        /// 板设置 (样本、掩蔽与检测任务) 与分析时不同.
        /// </summary>
        public bool IsPlateSettingChanged()
        {
            return this.getPlateSignature() != this.analyzedPlate;
        }

        /// <summary>
        /// 板设置是否不再是 version 那一版; version 为 -1 时与分析时的板设置比较.
        /// </summary>
        public bool IsPlateSettingChanged(int version)
        {
            // Minus one asks for a comparison with the analysed plate instead of a version number.
            if (version == -1)
            {
                return this.IsPlateSettingChanged();
            }
            // Example: a caller saved version 3; after one plate edit the getter returns 4, so
            // this answers true.
            return version != this.PlateVersion;
        }

        /// <summary>
        /// 被动参考染料与分析时不同.
        /// </summary>
        public bool IsPassiveChanged()
        {
            return this.experiment.Properties.PassiveReferenceDyeName != this.analyzedPassiveDye;
        }

        /// <summary>
        /// 设置被改过: 登记板设置的版本, 通知监听者; 设置与结果不符时主窗口提示重新分析.
        /// </summary>
        public void FireSettingChanged()
        {
            this.CheckPlateVersion();
            if (this.SettingChanged != null)
            {
                this.SettingChanged(this, EventArgs.Empty);
            }
            // Application.Current is null outside a running WPF application, and the main window
            // may not implement IMainWindow; either case skips the message.
            var mainWindow = System.Windows.Application.Current == null ? null : System.Windows.Application.Current.MainWindow as IMainWindow;
            // Without a result there is nothing out of date to warn about.
            if (mainWindow != null && this.experiment.HasResult() && this.IsSettingChanged())
            {
                mainWindow.SetAnalysisSettingChangedMsg();
            }
        }

        /// <summary>
        /// 板设置与上次登记的不同时, 版本加一.
        /// </summary>
        internal void CheckPlateVersion()
        {
            string plate = this.getPlateSignature();
            if (plate != this.lastPlate)
            {
                this.lastPlate = plate;
                this.plateVersion++;
            }
        }

        /// <summary>
        /// 分析完成: 当前的设置就是结果所用的设置.
        /// </summary>
        internal void AcceptAnalysis()
        {
            this.analyzedPlate = this.getPlateSignature();
            this.analyzedSetting = this.getSettingSignature();
            this.analyzedPassiveDye = this.experiment.Properties.PassiveReferenceDyeName;
            var mainWindow = System.Windows.Application.Current == null ? null : System.Windows.Application.Current.MainWindow as IMainWindow;
            // The message stays up while IsNeedAnalyzeAgain is still set on the analysis.
            if (mainWindow != null && !this.IsSettingChanged())
            {
                mainWindow.ClearAnalysisSettingChangedMsg();
            }
        }

        /// <summary>
        /// Example: well 0 with sample id S1, not omitted and without tasks that have an assay,
        /// adds 0|S1|False; each task with an assay appends its detector, assay, dye, task type and
        /// known concentration.
        /// </summary>
        private string getPlateSignature()
        {
            var s = new StringBuilder();
            foreach (Well well in this.experiment.Plate.Wells)
            {
                s.Append(well.WellIndex).Append('|').Append(well.SampleId).Append('|').Append(well.Omit);
                foreach (AssayTask task in well.FindAssayTasks(x => x.Assay != null))
                {
                    s.Append('|').Append(task.Detector.Name).Append('/').Append(task.Assay.Name).Append('/')
                        .Append(task.Assay.DyeName).Append('/').Append(task.TaskType).Append('/').Append(task.KnownConcentration);
                }
                s.Append(';');
            }
            return s.ToString();
        }

        private string getSettingSignature()
        {
            using (var stream = new MemoryStream())
            {
                // Two settings count as equal only when their serialized bytes match; the setting
                // object must be serializable by BinaryFormatter, or this throws.
                new BinaryFormatter().Serialize(stream, this.experiment.Analysis.Setting);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
