/*
 * Gathers what the UI shows for one well in an SNP genotyping analysis. Well number, name, sample
 * and allele dye names come from the WellViewModel. Call, method and the two allele values come
 * from the analysis result whose WellIndex matches this well. The constructor fills the well
 * fields first and then the analysis fields. UpdateAnalysisInfo swaps the analysis and refreshes
 * only the analysis fields. Every property setter raises OnPropertyChanged so bound controls
 * update.
 */
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls {
    public class SNPWellInfoViewModel : ViewModelBase {
        /// <summary>
        /// A public field rather than a property, so reassigning it raises no change notification
        /// and refreshes nothing.
        /// </summary>
        public WellViewModel WellViewModel;
        AnalysisInfo AnalysisInfo;

        public SNPWellInfoViewModel(WellViewModel wvm,AnalysisInfo analysisInfo) {
            WellViewModel = wvm;
            AnalysisInfo = analysisInfo;
            updataBaseValues();
            updateAnalysisInfoValue();
        }

        private void updataBaseValues() {
            // Shown number is the index plus one, so a well with index 0 displays as 1.
            WellNum = WellViewModel.WellIndex + 1;
            WellName = WellViewModel.WellName;
            // Targets, task and alleles are set only when the well has at least two targets.
            // Otherwise they stay null from construction.
            if (WellViewModel.Targets.Count>1) {
                    var target1 = WellViewModel.Targets.First();
                    var target2 = WellViewModel.Targets[1];

                    this.TargetName = target1.TargetName;
                    this.TaskName = target1.TaskName;

                    // Allele names are the dye names of the first two targets, while target name
                    // and task come from the first target alone.
                    this.Allele1 = target1.DyeName;
                    this.Allele2 = target2.DyeName;
                    //the targetname may be equals
            }

            SampleId = WellViewModel.SampleId;
        }

        private void updateAnalysisInfoValue() {
            var snpWdResult = this.SnpWdResult;
            // When no result matches this well, all analysis-derived properties keep their
            // previous values.
            if (snpWdResult != null) {
                // Method is an empty string for automatic calls and the localized "Yes" when the
                // call was made manually.
                var isManual = "";
                if (snpWdResult.IsManual) {
                    isManual = I18nHelper.GetMessage("Yes");
                }
                Method = isManual;
                // Data[0] feeds both the CT and fluorescence texts. "0.##" keeps at most two
                // decimals, so 1.5 gives "1.5" and 2.0 gives "2".
                Allele1CTValue = snpWdResult.Data[0].ToString("0.##");
                Allele1Fluorescence = snpWdResult.Data[0].ToString("0.##");
                Call = EnumHelper.GetLocalizationString(snpWdResult.Genotype);
                Allele2CTValue = snpWdResult.Data[1].ToString("0.##");
                Allele2Fluorescence = snpWdResult.Data[1].ToString("0.##");

            }
        }

        /// <summary>
        /// Well name, sample and targets are not re-read here; only the analysis-derived properties
        /// are refreshed.
        /// </summary>
        public void UpdateAnalysisInfo(AnalysisInfo analysisInfo) {
            this.AnalysisInfo = analysisInfo;
            updateAnalysisInfoValue();
        }
        private SnpWdResult SnpWdResult {
            get {
                // Looked up again on every access, not cached. Returns the first result for this
                // well's index, or null when none exists.
                var val = this.AnalysisInfo.Result.SnpResult.WdResults.FirstOrDefault(r => r.WellIndex == this.WellViewModel.WellIndex);
                return val;
            }
        }


        int _WellNum;
        /// <summary>
        /// Each setter stores the value and then raises the change event under a literal name,
        /// which must match the property name for bindings to update.
        /// </summary>
        public int WellNum {
            get { return _WellNum; }
            set { _WellNum = value; OnPropertyChanged("WellNum"); }
        }

        string _WellName;
        public string WellName {
            get { return _WellName; }
            set { _WellName = value; OnPropertyChanged("WellName"); }
        }

        string _TargetName;
        public string TargetName {
            get { return _TargetName; }
            set { _TargetName = value; OnPropertyChanged("TargetName"); }
        }

        string _TaskName;
        public string TaskName {
            get { return _TaskName; }
            set { _TaskName = value; OnPropertyChanged("TaskName"); }
        }

        string _Allele1;
        public string Allele1 {
            get { return _Allele1; }
            set { _Allele1 = value; OnPropertyChanged("Allele1"); }
        }

        string _Allele2;
        public string Allele2 {
            get { return _Allele2; }
            set { _Allele2 = value; OnPropertyChanged("Allele2"); }
        }

        string _SampleId;
        public string SampleId {
            get { return _SampleId; }
            set { _SampleId = value; OnPropertyChanged("SampleId"); }
        }

        string _Call;
        public string Call {
            get { return _Call; }
            set { _Call = value; OnPropertyChanged("Call"); }
        }

        string _Method;
        public string Method {
            get { return _Method; }
            set { _Method = value; OnPropertyChanged("Method"); }
        }

        string _Allele1CTValue;
        public string Allele1CTValue {
            get { return _Allele1CTValue; }
            set {
                // With FamNorm data, a value that formats to "0" is shown as "-". For example,
                // 0.004 formats to "0" and displays "-".
                if (WellViewModel.ExperimentViewModel.Experiment.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.FamNorm && value=="0") _Allele1CTValue = "-";
                else _Allele1CTValue = value;
                OnPropertyChanged("Allele1CTValue");
            }
        }

        string _Allele1Fluorescence;
        public string Allele1Fluorescence {
            get { return _Allele1Fluorescence; }
            set { _Allele1Fluorescence = value; OnPropertyChanged("Allele1Fluorescence"); }
        }

        string _Allele2CTValue;
        public string Allele2CTValue {
            get { return _Allele2CTValue; }
            set {
                // The check reads DetectorSettings[0] for allele 2 as well, so both alleles follow
                // the first detector's data kind.
                if (WellViewModel.ExperimentViewModel.Experiment.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.FamNorm && value == "0") _Allele2CTValue = "-";
                else _Allele2CTValue = value;
                OnPropertyChanged("Allele2CTValue");
            }
        }


        string _Allele2Fluorescence;
        public string Allele2Fluorescence {
            get { return _Allele2Fluorescence; }
            set { _Allele2Fluorescence = value; OnPropertyChanged("Allele2Fluorescence"); }
        }

    }
}
