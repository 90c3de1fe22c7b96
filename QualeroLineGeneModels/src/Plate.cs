/*
 * Models a reaction plate. A PlateType gives the well and row counts; a Plate creates one Well per
 * index in row-major order and then freezes its well list. Each Well holds DetectorTasks, which
 * group the AssayTasks that share a detector. A Detector owns its Assays through an
 * AssayCollection, which sets each assay's Detector back-reference when the assay is added, and an
 * Assay's zero-based channel comes from its Dye's one-based channel. The AreEqual methods compare
 * layouts by value and position, and the DeepClone methods rebuild the nested lists while some
 * references are still shared.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// 板类型: 孔数与行数.
    /// </summary>
    [Serializable]
    public class PlateType
    {
        /// <summary>
        /// Column counts follow from these pairs: 96/8 = 12, 48/6 = 8 and 16/2 = 8.
        /// </summary>
        public static readonly PlateType Pt96 = new PlateType(96, 8);
        public static readonly PlateType Pt48 = new PlateType(48, 6);
        public static readonly PlateType Pt16 = new PlateType(16, 2);

        public PlateType(int wellCount, int rowCount)
        {
            WellCount = wellCount;
            RowCount = rowCount;
        }

        public int WellCount { get; private set; }

        public int RowCount { get; private set; }

        public int ColumnCount
        {
            // This uses integer division, for example 96 / 8 = 12. A RowCount of 0 throws
            // DivideByZeroException.
            get { return WellCount / RowCount; }
        }

        /// <summary>
        /// Comparing counts instead of references means a PlateType built separately with the same
        /// counts matches one of the static instances.
        /// </summary>
        public bool AreEqual(PlateType other)
        {
            return other != null && other.WellCount == WellCount && other.RowCount == RowCount;
        }
    }

    /// <summary>
    /// 可冻结的列表: 冻结后不能增删.
    /// </summary>
    [Serializable]
    public class FreezableCollection<T> : Collection<T>
    {
        /// <summary>
        /// Because this field is [NonSerialized], a deserialized collection starts unfrozen
        /// (false). Constructors do not run during deserialization, so a loaded Plate's Wells are
        /// not frozen.
        /// </summary>
        [NonSerialized]
        private bool isFrozen;

        public bool IsFrozen
        {
            get { return isFrozen; }
        }

        public void Freeze()
        {
            isFrozen = true;
        }

        public void Unfreeze()
        {
            isFrozen = false;
        }

        /// <summary>
        /// Add and Insert come through here, and Remove, the indexer setter and Clear use the
        /// overrides below, so every change to membership throws once the collection is frozen. The
        /// items' own properties can still be edited.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            CheckFrozen();
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            CheckFrozen();
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            CheckFrozen();
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            CheckFrozen();
            base.ClearItems();
        }

        private void CheckFrozen()
        {
            if (isFrozen)
                throw new InvalidOperationException("The collection is frozen.");
        }
    }

    /// <summary>
    /// 反应板. 孔按行排号: 孔序号 = 行 * 列数 + 列.
    /// </summary>
    [Serializable]
    public class Plate
    {
        /// <summary>
        /// PlateType has to be assigned before the loop, because GetWellName reads it. The wells
        /// get indices 0 to WellCount - 1 and are then frozen, so wells can no longer be added or
        /// removed.
        /// </summary>
        public Plate(PlateType plateType)
        {
            PlateType = plateType;
            Wells = new WellCollection();
            for (short i = 0; i < plateType.WellCount; i++)
                Wells.Add(new Well(i) { Name = GetWellName(i), Plate = this });
            Wells.Freeze();
        }

        public PlateType PlateType { get; private set; }

        public WellCollection Wells { get; private set; }

        /// <summary>
        /// 板上用到的全部检测 (保持出现顺序).
        /// </summary>
        public Assay[] GetUsedAssays()
        {
            // Distinct works by reference here, because Assay does not override Equals. Two
            // separate Assay objects with the same name and dye are therefore both listed.
            return Wells.SelectMany(w => w.Tasks.SelectMany(t => t.Assays)).Distinct().ToArray();
        }

        public Detector[] GetUsedDetectors()
        {
            // A DetectorTask with no assay tasks has a null Detector; this filter drops it.
            return Wells.SelectMany(w => w.Tasks.Select(t => t.Detector)).Where(d => d != null).Distinct().ToArray();
        }

        /// <summary>
        /// 一行的孔.
        /// </summary>
        public Well[] GetRowWells(int row)
        {
            // The row is found with the same division as GetWellName. For example, row 1 of a
            // 96-well plate gives indices 12 to 23.
            return Wells.Where(w => w.WellIndex / PlateType.ColumnCount == row).ToArray();
        }

        /// <summary>
        /// 孔名, 如 A1, H12.
        /// </summary>
        public string GetWellName(int wellIndex)
        {
            // On a 96-well plate, index 13 gives row 1 and column 1, so the name is "B2"; index 95
            // gives row 7 and column 11, so the name is "H12".
            int row = wellIndex / PlateType.ColumnCount;
            int col = wellIndex % PlateType.ColumnCount;
            return string.Format("{0}{1}", (char)('A' + row), col + 1);
        }

        public bool AreEqual(Plate other)
        {
            // Wells are compared in order by position, so both plates must list them in the same
            // index order.
            return other != null && PlateType.AreEqual(other.PlateType)
                && Wells.Count == other.Wells.Count
                && Wells.Zip(other.Wells, (a, b) => a.AreEqual(b)).All(x => x);
        }
    }

    [Serializable]
    public class WellCollection : FreezableCollection<Well>
    {
    }

    /// <summary>
    /// 孔: 样本、是否掩蔽与检测任务.
    /// </summary>
    [Serializable]
    public class Well
    {
        public Well(short wellIndex)
        {
            WellIndex = wellIndex;
            Tasks = new DetectorTaskCollection();
        }

        public short WellIndex { get; private set; }

        /// <summary>
        /// 孔所在的板.
        /// </summary>
        public Plate Plate { get; set; }

        public string Name { get; set; }

        public string SampleId { get; set; }

        public bool Omit { get; set; }

        public DetectorTaskCollection Tasks { get; private set; }

        public bool IsOmitted()
        {
            return Omit;
        }

        public DetectorTask AddAssayTask(Assay assay, AssayTaskType taskType, double knownConcentration)
        {
            return Tasks.AddAssayTask(assay, taskType, knownConcentration);
        }

        public IEnumerable<AssayTask> FindAssayTasks(Func<AssayTask, bool> predicate)
        {
            return Tasks.SelectMany(t => t.AssayTasks).Where(predicate);
        }

        /// <summary>
        /// 孔号、样本、掩蔽与各任务 (检测器、检测、类型、浓度) 都相同.
        /// </summary>
        public bool AreEqual(Well other)
        {
            // Name and Plate are not compared.
            if (other == null || other.WellIndex != WellIndex || other.SampleId != SampleId || other.Omit != Omit)
                return false;
            // Assay tasks are flattened across the detector tasks in list order, so the same tasks
            // in a different order do not match.
            AssayTask[] mine = FindAssayTasks(x => true).ToArray();
            AssayTask[] theirs = other.FindAssayTasks(x => true).ToArray();
            return mine.Length == theirs.Length && mine.Zip(theirs, (a, b) => a.AreEqual(b)).All(x => x);
        }

        public Well DeepClone()
        {
            // MemberwiseClone keeps the same Plate, Name and SampleId. Tasks is replaced, so the
            // clone and the original do not share a task list.
            var well = (Well)MemberwiseClone();
            well.Tasks = new DetectorTaskCollection();
            foreach (var task in Tasks)
                well.Tasks.Add(task.DeepClone());
            return well;
        }
    }

    /// <summary>
    /// 孔内的检测器任务.
    /// </summary>
    [Serializable]
    public class DetectorTaskCollection : List<DetectorTask>
    {
        /// <summary>
        /// 加入检测任务; 同一检测器的任务放在一起.
        /// </summary>
        public DetectorTask AddAssayTask(Assay assay, AssayTaskType taskType, double knownConcentration)
        {
            // Tasks are grouped by Detector reference. assay must not be null, and an assay with
            // no Detector goes into a task whose Detector is null, such as a new, empty one.
            var task = this.FirstOrDefault(t => t.Detector == assay.Detector);
            if (task == null)
            {
                task = new DetectorTask();
                Add(task);
            }
            task.AddAssayTask(assay, taskType, knownConcentration);
            return task;
        }

        public AssayTask FindAssayTask(Assay assay)
        {
            // The match is by reference, and the first such task across all detector tasks is
            // returned.
            return this.SelectMany(t => t.AssayTasks).FirstOrDefault(x => x.Assay == assay);
        }
    }

    /// <summary>
    /// 孔内一个检测器的任务.
    /// </summary>
    [Serializable]
    public class DetectorTask
    {
        public DetectorTask()
        {
            AssayTasks = new List<AssayTask>();
        }

        public Detector Detector
        {
            // The detector comes from the first assay task; an empty task gives null.
            get { return AssayTasks.Select(x => x.Detector).FirstOrDefault(); }
        }

        public string DetectorName
        {
            get { return Detector == null ? null : Detector.Name; }
        }

        public IList<AssayTask> AssayTasks { get; private set; }

        public IList<Assay> Assays
        {
            // A new list is built on each call, so adding to it does not change the task.
            get { return AssayTasks.Select(x => x.Assay).ToList(); }
        }

        /// <summary>
        /// 任务类型 (第一个检测的).
        /// </summary>
        public AssayTaskType TaskType
        {
            // An empty task gives None here and 0 for KnownConcentration.
            get { return AssayTasks.Count == 0 ? AssayTaskType.None : AssayTasks[0].TaskType; }
        }

        public double KnownConcentration
        {
            get { return AssayTasks.Count == 0 ? 0 : AssayTasks[0].KnownConcentration; }
        }

        public AssayTask AddAssayTask(Assay assay, AssayTaskType taskType, double knownConcentration)
        {
            // There is no duplicate check, so adding the same assay twice creates two entries.
            var task = new AssayTask { Assay = assay, TaskType = taskType, KnownConcentration = knownConcentration };
            AssayTasks.Add(task);
            return task;
        }

        public DetectorTask DeepClone()
        {
            var task = new DetectorTask();
            foreach (var assayTask in AssayTasks)
                task.AssayTasks.Add(assayTask.DeepClone());
            return task;
        }
    }

    /// <summary>
    /// 孔内一个检测 (通道) 的任务: 类型与已知浓度.
    /// </summary>
    [Serializable]
    public class AssayTask
    {
        public Assay Assay { get; set; }

        public Detector Detector
        {
            get { return Assay == null ? null : Assay.Detector; }
        }

        public AssayTaskType TaskType { get; set; }

        public double KnownConcentration { get; set; }

        /// <summary>
        /// 标准品等需要已知浓度的任务.
        /// </summary>
        public bool IsNeedKnownConcentration
        {
            // Only Standard returns true.
            get { return TaskType == AssayTaskType.Standard; }
        }

        public byte ChannelIndex
        {
            // Assay must be set; a null Assay throws here.
            get { return Assay.ChannelIndex; }
        }

        public bool AreEqual(AssayTask other)
        {
            // Assays are matched by name, channel, detector name and RenderSetting, not by
            // reference. KnownConcentration uses exact double equality.
            return other != null && other.TaskType == TaskType && other.KnownConcentration == KnownConcentration
                && other.Assay != null && Assay != null && other.Assay.Name == Assay.Name
                && other.Assay.ChannelIndex == Assay.ChannelIndex && other.Detector.Name == Detector.Name
                && Assay.RenderSetting.AreEqual(other.Assay.RenderSetting);
        }

        public AssayTask DeepClone()
        {
            // This is a shallow copy: the copy shares the same Assay.
            return (AssayTask)MemberwiseClone();
        }
    }

    /// <summary>
    /// 检测器: 一组检测 (每个通道一个).
    /// </summary>
    [Serializable]
    public class Detector
    {
        public Detector()
        {
            // Passing this makes every assay added later point back to this detector.
            Assays = new AssayCollection(this);
        }

        public string Name { get; set; }

        public bool IsEndogenousControl { get; set; }

        /// <summary>
        /// 各检测在同一管中 (多重).
        /// </summary>
        public bool IsSameTube { get; set; }

        public AssayCollection Assays { get; private set; }

        /// <summary>
        /// 名称相同, 各检测 (名称与染料) 也相同.
        /// </summary>
        public bool AreEqual(Detector other)
        {
            // Assays are compared by position. IsEndogenousControl and IsSameTube are not
            // compared.
            return other != null && other.Name == Name && other.Assays.Count == Assays.Count
                && Assays.Zip(other.Assays, (a, b) => a.AreEqual(b)).All(x => x);
        }

        public Assay AddAssay(string name, Dye dye)
        {
            // Detector is set on the new assay by AssayCollection when it is added.
            var assay = new Assay { Name = name, Dye = dye };
            Assays.Add(assay);
            return assay;
        }

        public Detector DeepClone()
        {
            // The new AssayCollection is bound to the clone, so the cloned assays point to the
            // clone, not to the original detector.
            var detector = (Detector)MemberwiseClone();
            detector.Assays = new AssayCollection(detector);
            foreach (var assay in Assays)
                detector.Assays.Add(assay.DeepClone());
            return detector;
        }
    }

    /// <summary>
    /// 检测器的检测列表: 加入时设置检测所属的检测器.
    /// </summary>
    [Serializable]
    public class AssayCollection : Collection<Assay>
    {
        private readonly Detector owner;

        public AssayCollection(Detector owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Assay item)
        {
            // RemoveItem is not overridden, so an assay that has been removed keeps its Detector
            // reference.
            item.Detector = owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Assay item)
        {
            item.Detector = owner;
            base.SetItem(index, item);
        }
    }

    [Serializable]
    public class DetectorCollection : List<Detector>
    {
        public DetectorCollection()
        {
        }

        public DetectorCollection(IEnumerable<Detector> detectors) : base(detectors)
        {
        }
    }

    /// <summary>
    /// 检测: 检测器在一个染料通道上的目标.
    /// </summary>
    [Serializable]
    public class Assay
    {
        public Assay()
        {
            RenderSetting = new RenderSetting();
            Properties = new StringProperties();
        }

        public string Name { get; set; }

        public Dye Dye { get; set; }

        public string DyeName
        {
            get { return Dye == null ? null : Dye.Name; }
        }

        public Detector Detector { get; set; }

        /// <summary>
        /// 通道序号, 从 0 开始.
        /// </summary>
        public byte ChannelIndex
        {
            // Dye must not be null. Channel 3 gives 2, while a Channel of 0 wraps to 255 under the
            // default unchecked arithmetic.
            get { return (byte)(Dye.Channel - 1); }
        }

        public RenderSetting RenderSetting { get; set; }

        /// <summary>
        /// 阴性判定依据; Unknown 时用默认设置.
        /// </summary>
        public NegativeJudgementTargets Judgement { get; set; }

        public double? ReferenceCt { get; set; }

        public double? ReferenceConcentration { get; set; }

        public string PrintReferenceValue { get; set; }

        /// <summary>
        /// 质控熔解温度范围 "min,max".
        /// </summary>
        public string QualityTemp { get; set; }

        /// <summary>
        /// 阳性熔解温度范围 "名称-min,max;…".
        /// </summary>
        public string PositiveTemp { get; set; }

        /// <summary>
        /// 用户填写的描述列 (预混液、引物、探针…), 键为 AssayColumnHelper 的列名.
        /// </summary>
        public StringProperties Properties { get; private set; }

        /// <summary>
        /// 名称与染料 (名称、通道) 相同.
        /// </summary>
        public bool AreEqual(Assay other)
        {
            // Dye is compared in a null-safe way: two null dyes are equal. Detector and
            // RenderSetting are not compared.
            return other != null && other.Name == Name
                && (Dye == null ? other.Dye == null : Dye.AreEqual(other.Dye));
        }

        public Assay DeepClone()
        {
            var assay = (Assay)MemberwiseClone();
            // RenderSetting and Properties are replaced with the results of their DeepClone
            // methods, while Dye and Detector stay shared. The clone points to the original
            // detector until it is added to another AssayCollection.
            assay.RenderSetting = RenderSetting.DeepClone();
            assay.Properties = Properties.DeepClone();
            return assay;
        }
    }

    /// <summary>
    /// 染料.
    /// </summary>
    [Serializable]
    public class Dye
    {
        public Dye(string name, byte channel, bool isSystem)
        {
            Name = name;
            Channel = channel;
            IsSystem = isSystem;
        }

        public string Name { get; set; }

        /// <summary>
        /// 通道, 从 1 开始.
        /// </summary>
        public int Channel { get; set; }

        public bool IsSystem { get; set; }

        public bool AreEqual(Dye other)
        {
            // IsSystem is not compared.
            return other != null && other.Name == Name && other.Channel == Channel;
        }
    }

    [Serializable]
    public class DyeCollection : FreezableCollection<Dye>
    {
        /// <summary>
        /// Each dye goes through the normal Add, so a frozen target throws on the first one.
        /// </summary>
        public void Add(DyeCollection dyes)
        {
            foreach (var dye in dyes)
                Add(dye);
        }

        /// <summary>
        /// 染料所在通道 (从 1 开始); 找不到时为 0.
        /// </summary>
        public int GetChannelByDye(string dyeName)
        {
            // The first dye with exactly this name, compared case-sensitively, is used.
            var dye = this.FirstOrDefault(x => x.Name == dyeName);
            return dye == null ? 0 : dye.Channel;
        }
    }
}
