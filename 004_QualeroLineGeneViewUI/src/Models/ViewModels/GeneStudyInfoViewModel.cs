/*
 * Tracks whether a gene expression study has unsaved edits. It keeps a snapshot of the study name
 * and a deep copy of the relative quantification setting, both taken at the last AcceptChange. A
 * separate flag records added or removed experiments. The constructor takes the first snapshot,
 * IsChanged compares the live study with it, and AcceptChange refreshes the snapshot and clears
 * the flag.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Commons;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 基因表达研究. 是否修改过: 增删过实验, 或名称、相对定量设置与上次 AcceptChange 时不同.
    /// </summary>
    public class GeneStudyInfoViewModel : ViewModelBase
    {
        private bool isStudyExperimentChanged;

        private string acceptedName;

        private RqAnalysisSetting acceptedRqSetting;

        public GeneStudyInfoViewModel(GeneStudyInfo studyInfo)
        {
            this.StudyInfo = studyInfo;
            this.AcceptChange();
        }

        public GeneStudyInfo StudyInfo { get; private set; }

        public string StudyName
        {
            get { return this.StudyInfo.StudyName; }
            set
            {
                this.StudyInfo.StudyName = value;
                this.OnPropertyChanged("StudyName");
            }
        }

        /// <summary>
        /// 研究的实验被增删过.
        /// </summary>
        public bool IsStudyExperimentChanged
        {
            get { return this.isStudyExperimentChanged; }
            set
            {
                this.isStudyExperimentChanged = value;
                this.OnPropertyChanged("IsStudyExperimentChanged");
            }
        }

        public bool IsChanged()
        {
            RqAnalysisSetting rq = this.StudyInfo.RqSetting;
            RqAnalysisSetting old = this.acceptedRqSetting;
            // If either setting is null, they differ only when exactly one is null. For example,
            // old null and new non-null gives true, and both null gives false. Otherwise five
            // fields are compared, with the endogenous control list going through
            // ArrayHelper.AreEqual.
            bool rqChanged = rq == null || old == null
                ? rq != old
                : rq.Algorithm != old.Algorithm || rq.ReferenceSampleId != old.ReferenceSampleId
                    || !ArrayHelper.AreEqual(rq.EndogenousControlDetectors, old.EndogenousControlDetectors)
                    || rq.ConfidenceLevel != old.ConfidenceLevel || rq.StandardDeviations != old.StandardDeviations;
            // Any one of three sources makes the study count as changed: the experiment flag, the
            // name, or the setting.
            return this.isStudyExperimentChanged || this.StudyInfo.StudyName != this.acceptedName || rqChanged;
        }

        /// <summary>
        /// 记下当前的内容 (保存后调用).
        /// </summary>
        public void AcceptChange()
        {
            // The flag is cleared through the property so bound views see the change notice.
            this.IsStudyExperimentChanged = false;
            this.acceptedName = this.StudyInfo.StudyName;
            // A deep copy is stored, not the reference, so edits made in place to the live setting
            // still show up as differences in IsChanged. A null setting is stored as null.
            this.acceptedRqSetting = this.StudyInfo.RqSetting == null ? null : this.StudyInfo.RqSetting.DeepClone();
        }
    }
}
