/*
 * Edits the HRM part of the analysis setting: the melt stage used, the reference well and, per
 * target, the pre-melt and post-melt temperature regions. Initialize fills the stage and well
 * combos from the experiment and wraps each HRMAssayAnalysisSetting in a RegionRow edit copy bound
 * to the grid. IsChanged and AcceptChange compare and write the combo values and only those rows
 * whose bounds differ from their setting. ValidateBeforeSave checks region order on every row that
 * is not all zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.HRM
{
    /// <summary>
    /// The HRM setting tab: the melt stage analysed, the reference well of the difference curves
    /// and the pre-melt and post-melt regions of each target.
    /// </summary>
    public partial class HRMAnalysisSettingControl : UserControl, IAnalysisSettingControl
    {
        /// <summary>
        /// Starts empty so IsChanged and ValidateBeforeSave find no rows before Initialize replaces
        /// it.
        /// </summary>
        private List<RegionRow> regions = new List<RegionRow>();

        public HRMAnalysisSettingControl()
        {
            this.InitializeComponent();
        }

        public Experiment Experiment { get; set; }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.Melt; }
        }

        private HRMAnalysisSetting Setting
        {
            get { return this.Experiment.Analysis.Setting.HRMSetting; }
        }

        public void Initialize()
        {
            HRMAnalysisSetting setting = this.Setting;
            // Keys are stage indexes from 0 and labels count from 1; for example index 2 is shown
            // as the run stage label followed by 3.
            List<KeyValuePair<int, string>> stages = this.Experiment.GetCanAnalyzedMeltStageIndexes()
                .Select(i => new KeyValuePair<int, string>(i, I18nHelper.GetMessage("AnalysisSettingWindow.RunStage") + " " + (i + 1)))
                .ToList();
            this.cmbStage.ItemsSource = stages;
            // Keeps the stored stage when it can still be analysed, otherwise takes the first
            // listed one, or -1 when none is listed; for example analysable stages 1 and 3 with
            // stored stage 2 select stage 1.
            this.cmbStage.SelectedValue = stages.Any(x => x.Key == setting.HRMUsedStageIndex) ? setting.HRMUsedStageIndex : stages.Select(x => x.Key).DefaultIfEmpty(-1).First();

            List<KeyValuePair<int, string>> wells = new List<KeyValuePair<int, string>>();
            // Key -1 is the automatic reference well entry and the fallback selection below.
            wells.Add(new KeyValuePair<int, string>(-1, I18nHelper.GetMessage("HRMAnalysisSettingControl.AutoReferenceWell")));
            // Only wells that are not omitted and have at least one task can be chosen as the
            // reference.
            wells.AddRange(this.Experiment.Plate.Wells.Where(w => !w.Omit && w.Tasks.Count > 0).Select(w => new KeyValuePair<int, string>(w.WellIndex, w.Name)));
            this.cmbReferenceWell.ItemsSource = wells;
            // A stored well that is no longer listed falls back to the automatic entry.
            this.cmbReferenceWell.SelectedValue = wells.Any(x => x.Key == setting.ReferenceWellIndex) ? setting.ReferenceWellIndex : -1;

            this.regions = setting.HRMAssaySettings.Select(x => new RegionRow(x)).ToList();
            this.dgRegions.ItemsSource = this.regions;
        }

        public bool IsChanged()
        {
            return this.stageIndex() != this.Setting.HRMUsedStageIndex
                || this.referenceWellIndex() != this.Setting.ReferenceWellIndex
                || this.regions.Any(x => x.HasChanged());
        }

        /// <summary>
        /// A changed region is marked not yet used, so the analysis computes the curves again.
        /// </summary>
        public void AcceptChange()
        {
            this.Setting.HRMUsedStageIndex = this.stageIndex();
            this.Setting.ReferenceWellIndex = this.referenceWellIndex();
            foreach (RegionRow row in this.regions.Where(x => x.HasChanged()))
                row.Save();
        }

        /// <summary>
        /// A region set by hand runs pre-melt start &lt; stop &lt;= post-melt start &lt; stop.
        /// </summary>
        public bool ValidateBeforeSave()
        {
            // Example: bounds 60, 65, 85, 90 pass; 60, 70, 70, 80 pass since the pre-melt stop may
            // equal the post-melt start; 60, 70, 68, 80 fail and the warning names that row's
            // target.
            RegionRow wrong = this.regions.FirstOrDefault(x => !x.IsUnset && !(x.PreMeltStart < x.PreMeltStop
                && x.PreMeltStop <= x.PostMeltStart && x.PostMeltStart < x.PostMeltStop));
            if (wrong != null)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("HRMAnalysisSettingControl.InvalidRegion", wrong.TargetName));
                return false;
            }
            return true;
        }

        private int stageIndex()
        {
            // With nothing selected, as when no stage can be analysed and -1 matched no item, the
            // stored index is returned, so IsChanged sees no stage change.
            return this.cmbStage.SelectedValue == null ? this.Setting.HRMUsedStageIndex : (int)this.cmbStage.SelectedValue;
        }

        private int referenceWellIndex()
        {
            // No selection is treated as the automatic entry.
            return this.cmbReferenceWell.SelectedValue == null ? -1 : (int)this.cmbReferenceWell.SelectedValue;
        }

        /// <summary>
        /// The edit copy of one target's regions.
        /// </summary>
        public class RegionRow
        {
            private readonly HRMAssayAnalysisSetting setting;

            public RegionRow(HRMAssayAnalysisSetting setting)
            {
                this.setting = setting;
                // Shows "detector (dye)" when the setting has an assay, else just the detector
                // name.
                this.TargetName = setting.Assay != null ? string.Format("{0} ({1})", setting.DetectorName, setting.Assay.DyeName) : setting.DetectorName;
                this.PreMeltStart = setting.PreMeltStart;
                this.PreMeltStop = setting.PreMeltStop;
                this.PostMeltStart = setting.PostMeltStart;
                this.PostMeltStop = setting.PostMeltStop;
            }

            public string TargetName { get; private set; }

            public double PreMeltStart { get; set; }

            public double PreMeltStop { get; set; }

            public double PostMeltStart { get; set; }

            public double PostMeltStop { get; set; }

            /// <summary>
            /// All four bounds at 0 means the region is left unset, and ValidateBeforeSave skips
            /// it.
            /// </summary>
            public bool IsUnset
            {
                get { return this.PreMeltStart == 0 && this.PreMeltStop == 0 && this.PostMeltStart == 0 && this.PostMeltStop == 0; }
            }

            public bool HasChanged()
            {
                // Exact double comparison against the wrapped setting, which only Save updates.
                return this.PreMeltStart != this.setting.PreMeltStart || this.PreMeltStop != this.setting.PreMeltStop
                    || this.PostMeltStart != this.setting.PostMeltStart || this.PostMeltStop != this.setting.PostMeltStop;
            }

            public void Save()
            {
                this.setting.PreMeltStart = this.PreMeltStart;
                this.setting.PreMeltStop = this.PreMeltStop;
                this.setting.PostMeltStart = this.PostMeltStart;
                this.setting.PostMeltStop = this.PostMeltStop;
                this.setting.Used = false;
            }
        }
    }
}
