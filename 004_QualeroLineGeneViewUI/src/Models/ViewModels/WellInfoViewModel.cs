/*
 * Represents one row of the well table: a well paired with one of its targets, or with null when
 * the well has none, plus result values that callers fill in after analysis. Well and target are
 * fixed at construction, and the name, number and task are read through from them. A known
 * concentration is copied from the target only for standard tasks. After editing the two melt-peak
 * lists, the caller must call FireValidPeakCountChanged so that the count bound to them refreshes.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;

    /// <summary>
    /// 孔表中的一行: 一个孔的一个靶标 (孔内没有靶标时靶标为 null) 及其结果.
    /// </summary>
    public class WellInfoViewModel : ViewModelBase
    {
        private string ctValue;

        private double? ctMean;

        private double? ctSD;

        private double? concentrationMean;

        private double? concentrationSD;

        private double? quantity;

        private string quantityAnalysis;

        private string conclusion;

        public WellInfoViewModel(WellViewModel well, TargetSelectViewModel target)
        {
            this.Well = well;
            this.Target = target;
            // Only standards carry a known concentration. For other task types, or with no target,
            // quantity stays null and StdConcentration is empty. The value is copied once, so a
            // later change to the target's Quantity is not seen by this row.
            if (target != null && target.TaskType == AssayTaskType.Standard)
            {
                this.quantity = target.Quantity;
            }
            // Both lists start empty, so ValidPeakCount starts at 0.
            this.TemperatureList = new ObservableCollection<string>();
            this.DerivativeList = new ObservableCollection<string>();
        }

        public WellViewModel Well { get; private set; }

        public TargetSelectViewModel Target { get; private set; }

        /// <summary>
        /// 孔名 (如 A1), 报告的孔表显示.
        /// </summary>
        public string WellInd
        {
            get { return this.Well.WellName; }
        }

        /// <summary>
        /// 靶标的检测; 孔内没有靶标时为 null.
        /// </summary>
        public DetectorDisplayViewModels DetectorViewModel
        {
            get { return this.Target == null ? null : this.Target.DetectorViewModel; }
        }

        /// <summary>
        /// 孔号 (从 1 开始).
        /// </summary>
        public int WellNum
        {
            // WellIndex is zero-based, so well index 0 shows as well 1.
            get { return this.Well.WellIndex + 1; }
        }

        public string TaskName
        {
            get { return this.Target == null ? null : this.Target.TaskName; }
        }

        public string CtValue
        {
            get { return this.ctValue; }
            set
            {
                this.ctValue = value;
                this.OnPropertyChanged("CtValue");
            }
        }

        public double? CtMean
        {
            get { return this.ctMean; }
            set
            {
                this.ctMean = value;
                this.OnPropertyChanged("CtMean");
            }
        }

        public double? CtSD
        {
            get { return this.ctSD; }
            set
            {
                this.ctSD = value;
                this.OnPropertyChanged("CtSD");
            }
        }

        public double? ConcentrationMean
        {
            get { return this.concentrationMean; }
            set
            {
                this.concentrationMean = value;
                this.OnPropertyChanged("ConcentrationMean");
            }
        }

        public double? ConcentrationSD
        {
            get { return this.concentrationSD; }
            set
            {
                this.concentrationSD = value;
                this.OnPropertyChanged("ConcentrationSD");
            }
        }

        /// <summary>
        /// 标准品的已知浓度.
        /// </summary>
        public double? Quantity
        {
            get { return this.quantity; }
            set
            {
                this.quantity = value;
                this.OnPropertyChanged("Quantity");
                // StdConcentration is computed from quantity, so it is announced together with
                // Quantity.
                this.OnPropertyChanged("StdConcentration");
            }
        }

        public string StdConcentration
        {
            // A null quantity gives an empty string, not null.
            get { return this.quantity.HasValue ? ConcentrationHelper.Format(this.quantity.Value) : string.Empty; }
        }

        /// <summary>
        /// 分析得出的浓度 (已格式化).
        /// </summary>
        public string QuantityAnalysis
        {
            get { return this.quantityAnalysis; }
            set
            {
                this.quantityAnalysis = value;
                this.OnPropertyChanged("QuantityAnalysis");
            }
        }

        public string Conclusion
        {
            get { return this.conclusion; }
            set
            {
                this.conclusion = value;
                this.OnPropertyChanged("Conclusion");
            }
        }

        /// <summary>
        /// 各熔解峰的温度.
        /// </summary>
        public ObservableCollection<string> TemperatureList { get; private set; }

        /// <summary>
        /// 各熔解峰的导数值.
        /// </summary>
        public ObservableCollection<string> DerivativeList { get; private set; }

        public int ValidPeakCount
        {
            // Counts TemperatureList only; DerivativeList is not consulted.
            get { return this.TemperatureList.Count; }
        }

        public void FireValidPeakCountChanged()
        {
            // Adding to or clearing TemperatureList raises nothing for ValidPeakCount by itself,
            // so callers call this after filling the list.
            this.OnPropertyChanged("ValidPeakCount");
        }
    }
}
