/*
 * Represents one detector's row in a target selection list. Each of the detector's assays is
 * wrapped in an AssaySelectViewModel that gets this row as its parent. The row also holds a
 * three-state check mark, a task type and a known quantity, and each setter raises a change notice
 * for bindings.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 靶标选择列表中的一个检测器: 它的各检测、选中状态 (部分选中时为 null)、任务类型与已知浓度.
    /// </summary>
    public class DetectorSelectViewModel : ViewModelBase
    {
        private bool? isChecked = false;

        private AssayTaskType taskType;

        private double quantity;

        /// <param name="assays">同一检测器的各检测.</param>
        public DetectorSelectViewModel(IEnumerable<DetectorDisplayViewModels> assays)
        {
            // ToList builds the assay wrappers once. Without it, each enumeration would create new
            // AssaySelectViewModel objects.
            this.AssayList = assays.Select(x => new AssaySelectViewModel(this, x)).ToList();
            // The detector comes only from the first wrapped assay. An empty assays sequence
            // therefore makes First throw InvalidOperationException, and the other assays are not
            // checked against it.
            this.Detector = this.AssayList.First().Assay.Detector;
        }

        public Detector Detector { get; private set; }

        public string DetectorName
        {
            get { return this.Detector.Name; }
        }

        public List<AssaySelectViewModel> AssayList { get; private set; }

        public bool? IsChecked
        {
            get { return this.isChecked; }
            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public AssayTaskType TaskType
        {
            get { return this.taskType; }
            set
            {
                this.taskType = value;
                this.OnPropertyChanged("TaskType");
            }
        }

        /// <summary>
        /// 已知浓度 (标准品).
        /// </summary>
        public double Quantity
        {
            get { return this.quantity; }
            set
            {
                this.quantity = value;
                this.OnPropertyChanged("Quantity");
            }
        }
    }
}
