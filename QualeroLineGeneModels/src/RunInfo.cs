/*
 * Records a run's status and history: the instrument's serial number and version, start and end
 * times, a message, the program actually run, and temperature samples taken during the run.
 * RunStatus gives several names to one value, so callers cannot tell those names apart by value.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 运行状态. 同一状态的不同名字是同一个值的别名.
    /// </summary>
    [Serializable]
    public enum RunStatus
    {
        /// <summary>未运行.</summary>
        None = 0,
        /// <summary>
        /// Stopped, RunFinished and AnalysisCompleted below are likewise the same value as
        /// Finished.
        /// </summary>
        CreatedExpriement = None,

        Running = 1,

        /// <summary>运行结束 (已分析).</summary>
        Finished = 2,
        Stopped = Finished,
        RunFinished = Finished,
        AnalysisCompleted = Finished,

        /// <summary>热盖控温中.</summary>
        CoverTempControling = 3,

        /// <summary>
        /// 未开始: 不同于新建实验的 None (ExperimentEditor 的被动参考染料按二者区分, 新建实验可选所有染料).
        /// </summary>
        NotStarted = 4,
    }

    /// <summary>
    /// 运行信息: 仪器、时间、实际运行的程序与温度记录.
    /// </summary>
    [Serializable]
    public class RunInfo
    {
        public RunInfo()
        {
            // Starts empty, and the setter is private, so records are appended to this same list.
            Temps = new List<RunTemp>();
        }

        public string SerialNo { get; set; }

        public int InstrumentVersion { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// 实际运行的程序.
        /// </summary>
        public RunProgram Program { get; set; }

        public List<RunTemp> Temps { get; private set; }
    }

    /// <summary>
    /// 运行中的一个温度记录 (温度单位 0.1 °C).
    /// </summary>
    [Serializable]
    public class RunTemp
    {
        public int Seconds { get; set; }

        /// <summary>
        /// In tenths of a degree, for example 1050 is 105.0 °C.
        /// </summary>
        public short CoverTemp { get; set; }

        public short TargetTemp { get; set; }

        public short RealTemp { get; set; }
    }
}
