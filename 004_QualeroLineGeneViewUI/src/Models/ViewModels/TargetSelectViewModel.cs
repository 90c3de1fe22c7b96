/*
 * Wraps one detector assay as a target. In a well it carries a task type and a known
 * concentration; in a selection list it carries a checked flag. The detector view model is fixed
 * at construction, and the assay, names, dye and channel are read through from it. Task type,
 * quantity, check state and owning well are settable and notify when set. Clone copies the
 * detector, task type and quantity onto another well and leaves IsChecked false.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个靶标 (检测器的一个检测): 在孔内时带任务类型与已知浓度, 在选择列表中时带选中状态.
    /// </summary>
    public class TargetSelectViewModel : ViewModelBase
    {
        private AssayTaskType taskType;

        private double quantity;

        private bool isChecked;

        private WellViewModel well;

        public TargetSelectViewModel(DetectorDisplayViewModels detectorViewModel)
        {
            this.DetectorViewModel = detectorViewModel;
        }

        public DetectorDisplayViewModels DetectorViewModel { get; private set; }

        public Assay Assay
        {
            get { return this.DetectorViewModel.Assay; }
        }

        /// <summary>
        /// 靶标名称 (检测器名称).
        /// </summary>
        public string TargetName
        {
            get { return this.DetectorViewModel.Detector.Name; }
        }

        public string AssayName
        {
            get { return this.Assay.Name; }
        }

        public string DyeName
        {
            get { return this.Assay.DyeName; }
        }

        /// <summary>
        /// 通道, 从 1 开始.
        /// </summary>
        public int Channel
        {
            // The assay stores a zero-based channel index. For example, ChannelIndex 2 is reported
            // as channel 3, the number that WellViewModel.GetTargetWithChannel matches against.
            get { return this.Assay.ChannelIndex + 1; }
        }

        public string DisplayName
        {
            // For a target named X on dye Y, this reads "X (Y)".
            get { return string.Format("{0} ({1})", this.TargetName, this.DyeName); }
        }

        public AssayTaskType TaskType
        {
            get { return this.taskType; }
            set
            {
                this.taskType = value;
                this.OnPropertyChanged("TaskType");
                // TaskName is derived from taskType, so it is announced in the same set to make
                // its bindings refresh.
                this.OnPropertyChanged("TaskName");
            }
        }

        public string TaskName
        {
            get { return this.taskType.GetEnumText(); }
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
                // A WellViewModel watching this target rewrites its well's tasks when this
                // notification or the TaskType one arrives.
                this.OnPropertyChanged("Quantity");
            }
        }

        public bool IsChecked
        {
            get { return this.isChecked; }
            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// 靶标所在的孔.
        /// </summary>
        public WellViewModel Well
        {
            get { return this.well; }
            set
            {
                // Only a back reference: setting it does not add the target to that well's Targets
                // collection.
                this.well = value;
                this.OnPropertyChanged("Well");
            }
        }

        /// <summary>
        /// 同一检测、任务与浓度的靶标, 放在另一个孔.
        /// </summary>
        public TargetSelectViewModel Clone(WellViewModel well)
        {
            // The initializer runs before the clone is in any collection, so its notifications
            // reach no well listener. Adding it to the new well is left to the caller.
            return new TargetSelectViewModel(this.DetectorViewModel)
            {
                TaskType = this.TaskType,
                Quantity = this.Quantity,
                Well = well,
            };
        }
    }
}
