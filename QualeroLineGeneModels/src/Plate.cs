namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 板类型: 孔数与行数.
    /// </summary>
    [Serializable]
    public class PlateType
    {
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
            get { return WellCount / RowCount; }
        }

        public bool AreEqual(PlateType other)
        {
            return other != null && other.WellCount == WellCount && other.RowCount == RowCount;
        }
    }

    /// <summary>
    /// 反应板.
    /// </summary>
    [Serializable]
    public class Plate
    {
        public Plate(PlateType plateType)
        {
            PlateType = plateType;
            Wells = new WellCollection();
            for (short i = 0; i < plateType.WellCount; i++)
                Wells.Add(new Well(i));
        }

        public PlateType PlateType { get; private set; }

        public WellCollection Wells { get; private set; }

        /// <summary>
        /// 板上用到的全部检测 (按通道、名称去重, 保持出现顺序).
        /// </summary>
        public Assay[] GetUsedAssays()
        {
            return Wells.SelectMany(w => w.Tasks.SelectMany(t => t.Assays)).Distinct().ToArray();
        }

        public Detector[] GetUsedDetectors()
        {
            return Wells.SelectMany(w => w.Tasks.Select(t => t.Detector)).Where(d => d != null).Distinct().ToArray();
        }

        /// <summary>
        /// 孔名, 如 A1, B12 (按列排号: 孔序号 = 列 * 行数 + 行).
        /// </summary>
        public string GetWellName(int wellIndex)
        {
            int row = wellIndex % PlateType.RowCount;
            int col = wellIndex / PlateType.RowCount;
            return string.Format("{0}{1}", (char)('A' + row), col + 1);
        }
    }

    [Serializable]
    public class WellCollection : List<Well>
    {
    }

    /// <summary>
    /// 孔.
    /// </summary>
    [Serializable]
    public class Well
    {
        public Well(short wellIndex)
        {
            WellIndex = wellIndex;
            Tasks = new List<DetectorTask>();
        }

        public short WellIndex { get; private set; }

        public string SampleId { get; set; }

        public bool Omit { get; set; }

        public IList<DetectorTask> Tasks { get; private set; }

        public DetectorTask AddAssayTask(Assay assay, AssayTaskType taskType, double knownConcentration)
        {
            var task = Tasks.FirstOrDefault(t => t.Detector == assay.Detector);
            if (task == null)
            {
                task = new DetectorTask { Detector = assay.Detector };
                Tasks.Add(task);
            }
            task.AddAssayTask(assay, taskType, knownConcentration);
            return task;
        }

        public IEnumerable<AssayTask> FindAssayTasks(Func<AssayTask, bool> predicate)
        {
            return Tasks.SelectMany(t => t.AssayTasks).Where(predicate);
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

        public Detector Detector { get; set; }

        public IList<AssayTask> AssayTasks { get; private set; }

        public IEnumerable<Assay> Assays
        {
            get { return AssayTasks.Select(x => x.Assay); }
        }

        public AssayTask AddAssayTask(Assay assay, AssayTaskType taskType, double knownConcentration)
        {
            var task = new AssayTask { Assay = assay, TaskType = taskType, KnownConcentration = knownConcentration };
            AssayTasks.Add(task);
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

        public byte ChannelIndex
        {
            get { return Assay.ChannelIndex; }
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
            Assays = new List<Assay>();
        }

        public string Name { get; set; }

        public bool IsEndogenousControl { get; set; }

        public IList<Assay> Assays { get; private set; }

        public Assay AddAssay(string name, Dye dye)
        {
            var assay = new Assay { Name = name, Dye = dye, Detector = this };
            Assays.Add(assay);
            return assay;
        }
    }

    /// <summary>
    /// 检测: 检测器在一个染料通道上的目标.
    /// </summary>
    [Serializable]
    public class Assay
    {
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
            get { return (byte)(Dye.Channel - 1); }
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
            return other != null && other.Name == Name && other.Channel == Channel;
        }
    }

    [Serializable]
    public class DyeCollection : List<Dye>
    {
        /// <summary>
        /// 染料所在通道 (从 1 开始); 找不到时为 0.
        /// </summary>
        public int GetChannelByDye(string dyeName)
        {
            var dye = this.FirstOrDefault(x => x.Name == dyeName);
            return dye == null ? 0 : dye.Channel;
        }
    }
}
