/*
 * Wraps a plate's row and well view models for display and builds one well's SNP result row.
 * MyPlateViewModel wraps each row of a PlateViewModel in a MyRowWellViewModel, which wraps each of
 * the row's wells in an AnalysisResultWellViewModel; both lists are filled only in the
 * constructors. SNPWellInfoViewModel first copies well number, name, targets and sample from a
 * WellViewModel, then finds that well's SnpWdResult in an AnalysisInfo to fill the call, method
 * and allele columns. UpdateAnalysisInfo repeats only that second step, and every property setter
 * raises a change notification.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Views;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The plate wrapper is itself the list of row wrappers, kept in the order the PlateViewModel
    /// enumerates its rows.
    /// </summary>
    public class MyPlateViewModel : List<MyRowWellViewModel>
    {
        public PlateViewModel PlateViewModel { get; private set; }

        public MyPlateViewModel(PlateViewModel pv)
        {
            PlateViewModel = pv;
            foreach (var rowWellViewModel in pv)
            {
                Add(new MyRowWellViewModel(rowWellViewModel));
            }
        }

        public ExperimentViewModel ExperimentViewModel
        {
            get { return PlateViewModel.ExperimentViewModel; }
        }

    }

    public class MyRowWellViewModel
    {
        /// <summary>
        /// RowWells returns this same list instance, so callers that change it change the wrapper's
        /// contents.
        /// </summary>
        private List<AnalysisResultWellViewModel> _rowWells = new List<AnalysisResultWellViewModel>();

        public List<AnalysisResultWellViewModel> RowWells
        {
            get { return _rowWells; }
        } 

        public int RowNumber
        {
            get
            {
                return RowWellViewModel.RowNumber;
            }
        }

        public RowWellViewModel RowWellViewModel { get; set; }

        public MyRowWellViewModel(RowWellViewModel rwvm)
        {
            RowWellViewModel = rwvm;
            // One AnalysisResultWellViewModel is added per well, in the order of the row's
            // RowWells.
            foreach (WellViewModel rowWell in rwvm.RowWells)
            {
                RowWells.Add(new AnalysisResultWellViewModel(rowWell));
            }
        }

    }

    public class SNPWellInfoViewModel : ViewModelBase
    {
        public WellViewModel WellViewModel;
        private AnalysisInfo AnalysisInfo;

        private int _WellNum;
        private string _WellName;
        private string _TargetName;
        private string _TaskName;
        private string _Allele1;
        private string _Allele2;
        private string _SampleId;
        private string _Call;
        private string _Method;
        private string _Allele1CTValue;
        private string _Allele1Fluorescence;
        private string _Allele2CTValue;
        private string _Allele2Fluorescence;

        public SNPWellInfoViewModel(WellViewModel wvm,AnalysisInfo analysisInfo)
        {
            this.WellViewModel = wvm;
            this.AnalysisInfo = analysisInfo;

            // Base values come first; the analysis step then reads Targets, and the allele setters
            // read the experiment's SNP settings through WellViewModel.
            this.updataBaseValues();
            this.updateAnalysisInfoValue();
        }

        private void updataBaseValues()
        {
            // WellIndex is zero-based, so index 0 is shown as well 1.
            this.WellNum = this.WellViewModel.WellIndex + 1;
            this.WellName = this.WellViewModel.WellName;

            // With at least two targets, the first gives target name, task and Allele1 dye and the
            // second gives the Allele2 dye; with fewer, these fields keep their earlier values.
            if(this.WellViewModel.Targets.Count > 1) {

                var targetTarget = WellViewModel.Targets.First();
                var targetCT = WellViewModel.Targets[1];
                this.TargetName = targetTarget.TargetName;
                this.TaskName = targetTarget.TaskName;
                this.Allele1 = targetTarget.DyeName;
                this.Allele2 = targetCT.DyeName;
            }

            this.SampleId = this.WellViewModel.SampleId;
        }               

        /// <summary>
        /// If no result matches this well, every analysis-derived field keeps whatever value it
        /// held before.
        /// </summary>
        private void updateAnalysisInfoValue() { 
            SnpWdResult snpResult = this.SnpWdResult;
            if (snpResult != null) {

                // Method shows the localized "Yes" for manual calls and an empty string otherwise.
                var isManualStr = "";
                if (snpResult.IsManual) {
                    isManualStr = I18nHelper.GetMessage("Yes");
                }
                this.Method = isManualStr;

                // Data[0] fills both allele 1 columns; "0.##" keeps at most two decimals, e.g.
                // 23.456 becomes "23.46" and 0 becomes "0", which the CT setter may then replace.
                Allele1CTValue = snpResult.Data[0].ToString("0.##");
                Allele1Fluorescence = snpResult.Data[0].ToString("0.##");
                // Assay names are used only when there are at least two targets and at least two
                // of them have a non-empty AssayName; e.g. names "A" and "G" give CC "A/A", TT
                // "G/G", CT "A/G", while any other genotype falls back to its localized enum text.
                if (WellViewModel.Targets.Count >= 2 && WellViewModel.Targets.Count(x => !string.IsNullOrEmpty(x.AssayName)) >= 2) {
                    if (snpResult.Genotype == SnpGenotype.CC) Call = WellViewModel.Targets[0].AssayName + "/" + WellViewModel.Targets[0].AssayName;
                    else if (snpResult.Genotype == SnpGenotype.TT) Call = WellViewModel.Targets[1].AssayName + "/" + WellViewModel.Targets[1].AssayName;
                    else if (snpResult.Genotype == SnpGenotype.CT) Call = WellViewModel.Targets[0].AssayName + "/" + WellViewModel.Targets[1].AssayName;
                    else Call = EnumHelper.GetLocalizationString(snpResult.Genotype);
                }
                else {
                    Call = EnumHelper.GetLocalizationString(snpResult.Genotype);
                }

                // Data[1] fills both allele 2 columns with the same formatting.
                Allele2CTValue = snpResult.Data[1].ToString("0.##");
                Allele2Fluorescence = snpResult.Data[1].ToString("0.##");


            }
        }
        /// <summary>
        /// Only the analysis-derived fields are recomputed; well number, name, targets and sample
        /// stay as set at construction.
        /// </summary>
        public void UpdateAnalysisInfo(AnalysisInfo analysisInfo)
        {
            this.AnalysisInfo = analysisInfo;

            updateAnalysisInfoValue();
        }

        /// <summary>
        /// Looks up the result by WellIndex, takes the first match, and returns null when none
        /// exists.
        /// </summary>
        private SnpWdResult SnpWdResult
        {
            get
            {
                return AnalysisInfo.Result.SnpResult.WdResults.FirstOrDefault(r => r.WellIndex == WellViewModel.WellIndex);
            }
        }

        public int WellNum
        {
            get { return this._WellNum; }
            set { this._WellNum = value; OnPropertyChanged("WellNum"); }

        }


        public string WellName
        {
            get { return this._WellName; }
            set { this._WellName = value; OnPropertyChanged("WellName"); }

        }

        public string TargetName
        {
            get { return this._TargetName; }
            set { this._TargetName = value; OnPropertyChanged("TargetName"); }

        }

        public string TaskName
        {
            get { return this._TaskName; }
            set { this._TaskName = value; OnPropertyChanged("TaskName"); }

        }

        public string Allele1
        {
            get { return this._Allele1; }
            set { this._Allele1 = value; OnPropertyChanged("Allele1"); }

        }

        public string Allele2
        {
            get { return this._Allele2; }
            set { this._Allele2 = value; OnPropertyChanged("Allele2"); }

        }

        public string SampleId
        {
            get { return this._SampleId; }
            set { this._SampleId = value; OnPropertyChanged("SampleId"); }

        }

        public string Call
        {
            get { return this._Call; }
            set { this._Call = value; OnPropertyChanged("Call"); }

        }

        public string Method
        {
            get { return this._Method; }
            set { this._Method = value; OnPropertyChanged("Method"); }

        }

        public string Allele1CTValue
        {
            get { return this._Allele1CTValue; }
            set {
                // When the first detector's data kind is CT, a formatted "0" is shown as "-", e.g.
                // Data[0] = 0 displays "-" instead of "0".
                if (
                    this.WellViewModel.ExperimentViewModel.Experiment.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.CT
                    && value == "0"
                ) 
                this._Allele1CTValue = "-";
                else 
                this._Allele1CTValue = value; 
                OnPropertyChanged("Allele1CTValue"); 
            }

        }

        public string Allele1Fluorescence
        {
            get { return this._Allele1Fluorescence; }
            set { this._Allele1Fluorescence = value; OnPropertyChanged("Allele1Fluorescence"); }

        }

        public string Allele2CTValue
        {
            get { return this._Allele2CTValue; }
            set {
                // This also checks DetectorSettings[0], so both alleles follow the first
                // detector's data kind.
                if (
                      this.WellViewModel.ExperimentViewModel.Experiment.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.CT
                      && value == "0"
                  ) this._Allele2CTValue = "-";
                else
                    this._Allele2CTValue = value;
                OnPropertyChanged("Allele2CTValue"); 
            }

        }

        /// <summary>
        /// Fluorescence values get no dash rule, so a zero is shown as "0".
        /// </summary>
        public string Allele2Fluorescence
        {
            get { return this._Allele2Fluorescence; }
            set { this._Allele2Fluorescence = value; OnPropertyChanged("Allele2Fluorescence"); }

        }
    }
}
