/*
 * Mirrors one plate well for editing: a sample and a collection of targets whose changes are
 * written back into the model Well as assay tasks. The public constructor loads the sample and
 * targets from the model, with isLoading holding back write-back while it does so. Any change to
 * Targets re-subscribes to every target, and a collection change or a target's TaskType or
 * Quantity change clears and rebuilds Well.Tasks. Clone builds a detached copy at another plate
 * position that never writes sample or tasks.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Media;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.View.Commons.Util;
    using Qualero.LineGene.View.Models.Models;

    /// <summary>
    /// 板上的一个孔: 样本与检测任务 (靶标). 样本、靶标及其任务类型和浓度的修改直接写入孔;
    /// 拖动时的副本 (<see cref="Clone"/>) 不写入.
    /// </summary>
    public class WellViewModel : ViewModelBase
    {
        /// <summary>
        /// The targets currently subscribed to. Keeping them lets each collection change
        /// unsubscribe exactly these before subscribing the new contents, so removed targets stop
        /// triggering writes.
        /// </summary>
        private readonly List<TargetSelectViewModel> watchedTargets = new List<TargetSelectViewModel>();

        /// <summary>
        /// True only for wells made by Clone. A detached well never writes its sample or tasks into
        /// Well.
        /// </summary>
        private readonly bool isDetached;

        private readonly int row;

        private readonly int column;

        private SampleViewModel sample;

        private bool isInclude;

        private bool isReadonly;

        /// <summary>
        /// Without this flag, each Add during loading would clear Well.Tasks and rebuild it from
        /// only the targets added so far, rewriting the model while it is being read.
        /// </summary>
        private bool isLoading;

        /// <summary>
        /// Row and column come from the plate type's location for the well index, with Y as the row
        /// and X as the column.
        /// </summary>
        public WellViewModel(ExperimentViewModel experimentViewModel, Well well)
            : this(experimentViewModel, well, false, well.Plate.PlateType.GetWellLocation(well.WellIndex).Y, well.Plate.PlateType.GetWellLocation(well.WellIndex).X)
        {
            if (!string.IsNullOrEmpty(well.SampleId))
            {
                // The sample is looked up by ID among the experiment's samples. An ID with no
                // match leaves sample null, and SampleId then still reports the model's ID.
                this.sample = experimentViewModel.SampleInfoViewModel.Samples.FirstOrDefault(x => x.SampleId == well.SampleId);
            }
            this.isLoading = true;
            foreach (AssayTask task in well.FindAssayTasks(x => x.Assay != null).ToList())
            {
                // findDisplayViewModel may return an entry whose Assay is a different object that
                // matches only by detector name and channel.
                var target = new TargetSelectViewModel(this.findDisplayViewModel(task.Assay))
                {
                    TaskType = task.TaskType,
                    Quantity = task.KnownConcentration,
                    Well = this,
                };
                this.Targets.Add(target);
            }
            this.isLoading = false;
        }

        private WellViewModel(ExperimentViewModel experimentViewModel, Well well, bool isDetached, int row, int column)
        {
            this.ExperimentViewModel = experimentViewModel;
            this.Well = well;
            this.isDetached = isDetached;
            this.row = row;
            this.column = column;
            this.Targets = new ObservableCollection<TargetSelectViewModel>();
            // Hooked before any target is added, so loading and clone population both pass through
            // the listener. isLoading and isDetached decide whether it writes.
            this.Targets.CollectionChanged += this.Targets_CollectionChanged;
        }

        public ExperimentViewModel ExperimentViewModel { get; private set; }

        public Well Well { get; private set; }

        public int WellIndex
        {
            get { return this.Well.WellIndex; }
        }

        public string WellName
        {
            get { return this.Well.Name; }
        }

        /// <summary>
        /// 孔所在的行 (从 0 开始), 按模型的孔号规则 (PlateType.GetWellLocation).
        /// </summary>
        public int RowCount
        {
            get { return this.row; }
        }

        /// <summary>
        /// 孔所在的列 (从 0 开始).
        /// </summary>
        public int ColCount
        {
            get { return this.column; }
        }

        public SampleViewModel Sample
        {
            get { return this.sample; }
            set
            {
                this.sample = value;
                if (!this.isDetached)
                {
                    // Only the sample ID is stored in the model; a null sample clears it.
                    this.Well.SampleId = value == null ? null : value.SampleId;
                }
                this.OnPropertyChanged("Sample");
                this.OnPropertyChanged("SampleId");
                this.OnPropertyChanged("SampleName");
                this.OnPropertyChanged("SampleDisplayName");
                // WellColor depends on the sample's render setting, so it is announced as well.
                this.OnPropertyChanged("WellColor");
            }
        }

        public string SampleId
        {
            get { return this.sample != null ? this.sample.SampleId : this.Well.SampleId; }
        }

        public string SampleName
        {
            get { return this.sample == null ? null : this.sample.SampleName; }
        }

        /// <summary>
        /// 板上显示的样本: 名称, 没有名称时为样本 ID.
        /// </summary>
        public string SampleDisplayName
        {
            get { return string.IsNullOrEmpty(this.SampleName) ? this.SampleId : this.SampleName; }
        }

        /// <summary>
        /// 孔内的靶标, 每个检测 (通道) 一个.
        /// </summary>
        public ObservableCollection<TargetSelectViewModel> Targets { get; private set; }

        /// <summary>
        /// 孔的颜色: 样本设置了颜色时为样本的颜色, 否则按孔号取孔颜色表中的颜色.
        /// </summary>
        public Color WellColor
        {
            get
            {
                System.Drawing.Color color = System.Drawing.Color.Empty;
                if (this.sample != null && this.sample.Sample.RenderSetting != null)
                {
                    color = this.sample.Sample.RenderSetting.BackColor;
                }
                // A colour with alpha 0 counts as unset, including Color.Empty when there is no
                // sample or setting. The table is then used cyclically: with 8 colours, well index
                // 10 takes entry 2.
                if (color.A == 0)
                {
                    color = ColorTables.WellColors[this.WellIndex % ColorTables.WellColors.Length];
                }
                return ColorHelper.DrawingColor2MediaColor(color);
            }
        }

        /// <summary>
        /// 孔被掩蔽 (不参与分析).
        /// </summary>
        public bool IsOmit
        {
            get { return this.Well.Omit; }
            set
            {
                // Writes straight to Well even when detached. For a clone that is the clone's own
                // new Well object.
                this.Well.Omit = value;
                this.OnPropertyChanged("IsOmit");
            }
        }

        public bool IsInclude
        {
            get { return this.isInclude; }
            set
            {
                this.isInclude = value;
                this.OnPropertyChanged("IsInclude");
            }
        }

        public bool IsReadonly
        {
            get { return this.isReadonly; }
            set
            {
                this.isReadonly = value;
                this.OnPropertyChanged("IsReadonly");
            }
        }

        /// <summary>
        /// 通道 (从 1 开始) 上的靶标; 没有时为 null.
        /// </summary>
        public TargetSelectViewModel GetTargetWithChannel(int channel)
        {
            // With more than one target on a channel, the first in collection order is returned.
            return this.Targets.FirstOrDefault(x => x.Channel == channel);
        }

        /// <summary>
        /// 清除靶标与样本.
        /// </summary>
        public void Clear()
        {
            // Clearing Targets goes through the collection listener, so the model's tasks are
            // emptied too unless the well is detached.
            this.Targets.Clear();
            this.Sample = null;
        }

        /// <summary>
        /// 孔内容 (样本与靶标) 放到另一个位置的副本, 不写入实验.
        /// </summary>
        /// <param name="position">新位置按行排的序号: 行 * 列数 + 列; 在板外时副本的孔号为 -1.</param>
        public WellViewModel Clone(int position)
        {
            PlateType plateType = this.Well.Plate.PlateType;
            // Positions are row-major. With 12 columns, position 26 gives row 2, column 2.
            int newRow = position / plateType.ColumnCount;
            int newColumn = position % plateType.ColumnCount;
            // Linear search over every well index, comparing the plate type's location with the
            // point (column, row) as X, Y.
            int wellIndex = Enumerable.Range(0, plateType.WellCount)
                .Where(i => plateType.GetWellLocation(i) == new System.Drawing.Point(newColumn, newRow))
                .DefaultIfEmpty(-1).First();
            // The new Well shares the plate reference but is not added to the plate's wells here.
            var well = new Well((short)wellIndex)
            {
                Name = this.Well.Plate.GetWellName(wellIndex),
                SampleId = this.SampleId,
                Omit = this.Well.Omit,
                Plate = this.Well.Plate,
            };
            var clone = new WellViewModel(this.ExperimentViewModel, well, true, newRow, newColumn);
            // Set on the field so the Sample setter and its notifications are skipped.
            clone.sample = this.sample;
            foreach (TargetSelectViewModel target in this.Targets)
            {
                // Each target is copied onto the clone, so the original targets keep pointing at
                // this well.
                clone.Targets.Add(target.Clone(clone));
            }
            return clone;
        }

        private DetectorDisplayViewModels findDisplayViewModel(Assay assay)
        {
            DetectorViewModels detectors = this.ExperimentViewModel.BaseInfoViewModel.Detectors;
            // Tries the same Assay object first, then a detector with the same name on the same
            // channel. If neither is in the experiment's detector list, a new display view model
            // is built, indexed by the assay's position in its detector's assays.
            DetectorDisplayViewModels result = detectors.FirstOrDefault(x => x.Assay == assay)
                ?? detectors.FirstOrDefault(x => x.Detector.Name == assay.Detector.Name && x.Assay.ChannelIndex == assay.ChannelIndex);
            if (result == null)
            {
                var usedDyes = this.ExperimentViewModel.Experiment.GetPlateUsedDyes().ToList();
                result = new DetectorDisplayViewModels(usedDyes, new DetectorViewModel(assay.Detector), assay)
                {
                    Index = assay.Detector.Assays.IndexOf(assay),
                };
            }
            return result;
        }

        private void Targets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Re-subscribes from scratch on every change, so Add, Remove, Replace and Reset need
            // no separate handling.
            foreach (TargetSelectViewModel target in this.watchedTargets)
            {
                target.PropertyChanged -= this.target_PropertyChanged;
            }
            this.watchedTargets.Clear();
            foreach (TargetSelectViewModel target in this.Targets)
            {
                target.PropertyChanged += this.target_PropertyChanged;
                this.watchedTargets.Add(target);
            }
            // Any collection change, including Clear and Move, rewrites the tasks.
            this.writeTasks();
        }

        private void target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only task type and quantity go into the model. Other notifications, such as
            // IsChecked or Well, are ignored.
            if (e.PropertyName == "TaskType" || e.PropertyName == "Quantity")
            {
                this.writeTasks();
            }
        }

        /// <summary>
        /// 孔的检测任务与靶标一致.
        /// </summary>
        private void writeTasks()
        {
            if (this.isDetached || this.isLoading)
            {
                return;
            }
            // Tasks are rebuilt from scratch in Targets order, one per target, so a task not
            // represented by a target does not survive a rewrite.
            this.Well.Tasks.Clear();
            foreach (TargetSelectViewModel target in this.Targets)
            {
                this.Well.AddAssayTask(target.Assay, target.TaskType, target.Quantity);
            }
        }
    }
}
