/*
 * Keeps one standard of an imported standard curve ready for display, with its assay and the
 * results computed for it. The curve item, used assay and assay are fixed at construction. The
 * target name, dye and known concentration are read through from them, and the result fields are
 * strings that a caller sets from outside.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;

    /// <summary>
    /// 导入的标准曲线中的一个标准品 (伪孔) 及其结果.
    /// </summary>
    public class StdWellInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// Results are kept as already formatted strings. Each is null until its setter is called,
        /// and each setter notifies under its own property name, even when the value is unchanged.
        /// </summary>
        private string index;

        private string ct;

        private string calQuantity;

        private string ctMean;

        private string ctSD;

        private string concentrationMean;

        private string concentrationSD;

        /// <summary>
        /// None of the three arguments is checked here. A null curve or assay only shows up later,
        /// when KnownConcentration, TargetName or DyeName is read.
        /// </summary>
        public StdWellInfoViewModel(ImportedStdCurveItem curve, ImportedStdCurveUsedAssay usedAssay, Assay assay)
        {
            this.Curve = curve;
            this.UsedAssay = usedAssay;
            this.Assay = assay;
        }

        public ImportedStdCurveItem Curve { get; private set; }

        /// <summary>
        /// 本实验的检测所用的导入检测.
        /// </summary>
        public ImportedStdCurveUsedAssay UsedAssay { get; private set; }

        public Assay Assay { get; private set; }

        /// <summary>
        /// 伪孔的孔号 (排在板上的孔之后).
        /// </summary>
        public int WellIndex { get; set; }

        public string TargetName
        {
            // Read on every access, so it follows the assay's current detector name. No change
            // notification is ever raised for it.
            get { return this.Assay.Detector.Name; }
        }

        public string DyeName
        {
            get { return this.Assay.DyeName; }
        }

        public string KnownConcentration
        {
            // Formatted again from the curve item's concentration on each read, not cached.
            get { return ConcentrationHelper.Format(this.Curve.Concentration); }
        }

        /// <summary>
        /// 序号 (从 1 开始).
        /// </summary>
        public string Index
        {
            get { return this.index; }
            set { this.index = value; this.OnPropertyChanged("Index"); }
        }

        public string Ct
        {
            get { return this.ct; }
            set { this.ct = value; this.OnPropertyChanged("Ct"); }
        }

        /// <summary>
        /// 按标准曲线算出的浓度.
        /// </summary>
        public string CalQuantity
        {
            get { return this.calQuantity; }
            set { this.calQuantity = value; this.OnPropertyChanged("CalQuantity"); }
        }

        public string CtMean
        {
            get { return this.ctMean; }
            set { this.ctMean = value; this.OnPropertyChanged("CtMean"); }
        }

        public string CtSD
        {
            get { return this.ctSD; }
            set { this.ctSD = value; this.OnPropertyChanged("CtSD"); }
        }

        public string ConcentrationMean
        {
            get { return this.concentrationMean; }
            set { this.concentrationMean = value; this.OnPropertyChanged("ConcentrationMean"); }
        }

        public string ConcentrationSD
        {
            get { return this.concentrationSD; }
            set { this.concentrationSD = value; this.OnPropertyChanged("ConcentrationSD"); }
        }
    }
}
