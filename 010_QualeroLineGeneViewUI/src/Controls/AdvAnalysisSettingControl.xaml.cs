/*
 * Keeps an editable copy of every well baseline setting of each target, keyed by the target's
 * setting model; the target list shows the keys and the grid shows the copies of the selected
 * target. Experiment and AssaySettingModels must be set before Initialize, since building the rows
 * reads the plate's wells. IsChanged and ValidateBeforeSave read the copies, and only AcceptChange
 * writes them into the live settings, so cancelling needs nothing to be undone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels.Analysis;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The advanced Ct setting tab: the baseline of single wells of each target (its own range,
    /// automatic, or the target's). Edits stay here until AcceptChange.
    /// </summary>
    public partial class AdvAnalysisSettingControl : UserControl, IAnalysisSettingControl
    {
        /// <summary>
        /// One list per target, ordered by well index. The grid binds to these lists directly, so
        /// grid edits land in the rows.
        /// </summary>
        private readonly Dictionary<DetectorCtAnalysisSettingViewModel, List<WellBaselineRow>> rows = new Dictionary<DetectorCtAnalysisSettingViewModel, List<WellBaselineRow>>();

        public AdvAnalysisSettingControl()
        {
            this.InitializeComponent();
        }

        public Experiment Experiment { get; set; }

        /// <summary>
        /// The target settings of the Ct tab, shared with it.
        /// </summary>
        public IEnumerable<DetectorCtAnalysisSettingViewModel> AssaySettingModels { get; set; }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.CT; }
        }

        public void Initialize()
        {
            // A second Initialize drops any unsaved edits and rebuilds the rows from the current
            // settings.
            this.rows.Clear();
            // With no models the list stays empty and nothing is selected. The same model given
            // twice makes Dictionary.Add throw.
            foreach (DetectorCtAnalysisSettingViewModel model in this.AssaySettingModels ?? Enumerable.Empty<DetectorCtAnalysisSettingViewModel>())
            {
                this.rows.Add(model, model.Setting.WellSettings
                    .OrderBy(x => x.WellIndex)
                    .Select(x => new WellBaselineRow(x, this.wellName(x.WellIndex)))
                    .ToList());
            }
            // ItemsSource is set first, so that selecting index 0 raises SelectionChanged and the
            // grid is filled with the first target's wells.
            this.lstTargets.ItemsSource = this.rows.Keys.ToList();
            if (this.rows.Count > 0)
                this.lstTargets.SelectedIndex = 0;
        }

        public bool IsChanged()
        {
            // Counts edits in every target, not only the one shown.
            return this.rows.Values.SelectMany(x => x).Any(x => x.HasChanged());
        }

        public void AcceptChange()
        {
            // Every row is written, unchanged ones included; those just write back their own
            // values.
            foreach (WellBaselineRow row in this.rows.Values.SelectMany(x => x))
                row.Save();
        }

        /// <summary>
        /// A well with its own manual baseline needs 1 &lt;= start &lt; end.
        /// </summary>
        public bool ValidateBeforeSave()
        {
            foreach (KeyValuePair<DetectorCtAnalysisSettingViewModel, List<WellBaselineRow>> target in this.rows)
            {
                // Wells that use the target's setting or an automatic baseline are not checked.
                // For example, start 3 and end 15 passes, start 3 and end 3 fails, and start 0
                // fails.
                WellBaselineRow wrong = target.Value.FirstOrDefault(x => !x.UseDetectorSetting && !x.AutomaticBaseline
                    && (x.BaselineStart < 1 || x.BaselineEnd <= x.BaselineStart));
                if (wrong != null)
                {
                    // Selecting the target shows its wells before the warning appears. Only the
                    // first wrong well of the first such target is reported.
                    this.lstTargets.SelectedItem = target.Key;
                    MsgBox.ShowWarning(I18nHelper.GetMessage("AdvAnalysisSettingControl.InvalidBaseline", target.Key.DisplayName, wrong.WellName));
                    return false;
                }
            }
            return true;
        }

        private string wellName(int wellIndex)
        {
            // A well index with no plate well falls back to a one-based number, so index 4 is
            // shown as "5".
            Well well = this.Experiment.Plate.Wells.FirstOrDefault(x => x.WellIndex == wellIndex);
            return well == null ? (wellIndex + 1).ToString() : well.Name;
        }

        private void lstTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DetectorCtAnalysisSettingViewModel model = this.lstTargets.SelectedItem as DetectorCtAnalysisSettingViewModel;
            // The selected item is always one of the dictionary keys, so the lookup finds its
            // list.
            this.dgWells.ItemsSource = model == null ? null : this.rows[model];
        }

        /// <summary>
        /// The edit copy of one well's baseline setting.
        /// </summary>
        public class WellBaselineRow
        {
            /// <summary>
            /// The live setting; the row holds its own four values until Save copies them here.
            /// </summary>
            private readonly WellBaselineSetting setting;

            public WellBaselineRow(WellBaselineSetting setting, string wellName)
            {
                this.setting = setting;
                this.WellName = wellName;
                this.UseDetectorSetting = setting.UseDetectorSetting;
                this.AutomaticBaseline = setting.AutomaticBaseline;
                this.BaselineStart = setting.BaselineStart;
                this.BaselineEnd = setting.BaselineEnd;
            }

            public string WellName { get; private set; }

            public bool UseDetectorSetting { get; set; }

            public bool AutomaticBaseline { get; set; }

            public int BaselineStart { get; set; }

            public int BaselineEnd { get; set; }

            public bool HasChanged()
            {
                // Compares with the live setting, so after Save every row reports no change.
                return this.UseDetectorSetting != this.setting.UseDetectorSetting || this.AutomaticBaseline != this.setting.AutomaticBaseline
                    || this.BaselineStart != this.setting.BaselineStart || this.BaselineEnd != this.setting.BaselineEnd;
            }

            public void Save()
            {
                this.setting.UseDetectorSetting = this.UseDetectorSetting;
                this.setting.AutomaticBaseline = this.AutomaticBaseline;
                this.setting.BaselineStart = this.BaselineStart;
                this.setting.BaselineEnd = this.BaselineEnd;
            }
        }
    }
}
