/*
 * Plain serializable models for talking to an instrument: where it is reached (a serial port or a
 * TCP address), what it offers (version, plate type, channel count), its connection state, its
 * live run progress, one channel's fluorescence sample, and the enums for faults and stop reasons.
 * InstrumentAddress can only be built through its two factory methods. InstrumentFeature takes all
 * its values in the constructor and has no public setters. RuntimeInfo is kept as one instance and
 * refreshed in place from newer readings through UpdateFrom. InstrumentFeatureHelper reads a
 * feature record to decide whether the version-2 fluorescence coefficient applies.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// 仪器地址: 串口名或 TCP 地址 (主机:端口).
    /// </summary>
    [Serializable]
    public class InstrumentAddress
    {
        /// <summary>
        /// The constructor is private, so CreateSerialAddress and CreateTcpAddress are the only
        /// ways in, and IsSerial always matches the factory that was used.
        /// </summary>
        private InstrumentAddress(string address, bool isSerial)
        {
            Address = address;
            IsSerial = isSerial;
        }

        public string Address { get; private set; }

        public bool IsSerial { get; private set; }

        public static InstrumentAddress CreateSerialAddress(string portName)
        {
            return new InstrumentAddress(portName, true);
        }

        /// <summary>
        /// The text is stored as given; nothing here splits or checks the host and port.
        /// </summary>
        public static InstrumentAddress CreateTcpAddress(string address)
        {
            return new InstrumentAddress(address, false);
        }

        /// <summary>
        /// Only the raw text is returned, so a serial and a TCP address with the same text print
        /// alike; use IsSerial to tell them apart.
        /// </summary>
        public override string ToString()
        {
            return Address;
        }
    }

    /// <summary>
    /// 仪器特性: 版本、板类型与通道数.
    /// </summary>
    [Serializable]
    public class InstrumentFeature
    {
        /// <summary>
        /// ChannelCount is a byte, so it holds 0 to 255.
        /// </summary>
        public InstrumentFeature(int version, PlateType plateType, byte channelCount)
        {
            Version = version;
            PlateType = plateType;
            ChannelCount = channelCount;
        }

        public int Version { get; private set; }

        public PlateType PlateType { get; private set; }

        public byte ChannelCount { get; private set; }
    }

    /// <summary>
    /// 仪器特性判断.
    /// </summary>
    public static class InstrumentFeatureHelper
    {
        /// <summary>
        /// 2014 年机型 (版本 2): 荧光要乘以每包的系数.
        /// </summary>
        public static bool Is2014MachineType(InstrumentFeature feature)
        {
            // A null feature gives false instead of throwing, and only a Version of exactly 2
            // counts; for example, 1 and 3 both give false.
            return feature != null && feature.Version == 2;
        }
    }

    /// <summary>
    /// 光电倍增管的灵敏度 (100 表示 1 倍).
    /// </summary>
    [Serializable]
    public class PMTInfo
    {
        public int Sensitivity { get; set; }
    }

    [Serializable]
    public class PMTInfoCollection : List<PMTInfo>
    {
    }

    /// <summary>
    /// 仪器故障类型.
    /// </summary>
    [Serializable]
    public enum InstrumentFaltType
    {
        /// <summary>
        /// None is 0, so a field of this type that was never set reads as None.
        /// </summary>
        None = 0,
        HeatLidHighTempProtection = 1,
        HeatModuleHighTempProtection = 2,
        HeatModuleLowTempProtection = 3,
        ThermlConduction = 4,
        InstrumentTempSensor = 5,
        LightPathTempSensor = 6,
        MachineCabinetRise = 7,
    }

    /// <summary>
    /// 仪器状态 (联机模式下由上位机提供).
    /// </summary>
    [Serializable]
    public class InstrumentState
    {
        public string SerialNo { get; set; }

        public InstrumentAddress ConnectedAddress { get; set; }

        public bool IsConnected { get; set; }

        public bool IsKeepAlive { get; set; }

        public bool IsBusy { get; set; }

        public bool IsDrying { get; set; }

        public bool IsNeedDry { get; set; }

        /// <summary>
        /// 仪器特性 (板类型、通道数), 连接前据此选仪器.
        /// </summary>
        public InstrumentFeature InstFeature { get; set; }
    }

    /// <summary>
    /// 运行时信息: 温度、热盖、运行位置与时间.
    /// </summary>
    [Serializable]
    public class RuntimeInfo
    {
        public double TargetTemp { get; set; }

        public double RealTemp { get; set; }

        public double CoverTemp { get; set; }

        public int CoverState { get; set; }

        public int RunStage { get; set; }

        public int RunStep { get; set; }

        public int RunCycle { get; set; }

        public int CycleCount { get; set; }

        /// <summary>
        /// 已运行的秒数.
        /// </summary>
        public int RunSeconds { get; set; }

        /// <summary>
        /// 当前步骤剩余的秒数.
        /// </summary>
        public int RunStepLeaveSeconds { get; set; }

        /// <summary>
        /// 整个运行剩余的秒数.
        /// </summary>
        public int LeaveRunSeconds { get; set; }

        public bool IsAutoGaining { get; set; }

        /// <summary>
        /// Every field is copied except IsAutoGaining, which keeps its current value. info must not
        /// be null.
        /// </summary>
        public void UpdateFrom(RuntimeInfo info)
        {
            TargetTemp = info.TargetTemp;
            RealTemp = info.RealTemp;
            CoverTemp = info.CoverTemp;
            CoverState = info.CoverState;
            RunStage = info.RunStage;
            RunStep = info.RunStep;
            RunCycle = info.RunCycle;
            CycleCount = info.CycleCount;
            RunSeconds = info.RunSeconds;
            RunStepLeaveSeconds = info.RunStepLeaveSeconds;
            LeaveRunSeconds = info.LeaveRunSeconds;
        }

        public override string ToString()
        {
            var s = new StringBuilder();
            // The output is one line such as "Stage=1,Step=2,Cycle=5/40,…". The doubles are
            // formatted with the current culture, so the decimal separator can differ between
            // machines.
            s.AppendFormat("Stage={0},Step={1},Cycle={2}/{3},", RunStage, RunStep, RunCycle, CycleCount);
            s.AppendFormat("TargetTemp={0},RealTemp={1},CoverTemp={2},", TargetTemp, RealTemp, CoverTemp);
            s.AppendFormat("RunSeconds={0},StepLeave={1},Leave={2}", RunSeconds, RunStepLeaveSeconds, LeaveRunSeconds);
            return s.ToString();
        }
    }

    /// <summary>
    /// 仪器送来的一个通道的一次采样: 每孔若干原始荧光值 [孔][采样].
    /// </summary>
    [Serializable]
    public class FluorescenceInfo
    {
        public int Channel { get; set; }

        public byte Gain { get; set; }

        public byte Stage { get; set; }

        public byte Step { get; set; }

        public int Cycle { get; set; }

        public double Temp { get; set; }

        public double ChannelTemp { get; set; }

        /// <summary>
        /// The array is jagged, so each well can hold a different number of samples.
        /// </summary>
        public double[][] Flrs { get; set; }

        /// <summary>
        /// 荧光系数 (2014 年机型).
        /// </summary>
        public double k { get; set; }
    }
}

namespace Qualero.LineGene.Models
{
    using System;

    /// <summary>
    /// 运行停止的原因. 名字是消息 "ExperimentStopReason.名字" 的键; 同一原因的别名取同一值.
    /// </summary>
    [Serializable]
    public enum ExperimentStopReason
    {
        /// <summary>
        /// Unknown is 0, the value of a field that was never set.
        /// </summary>
        Unknown = 0,

        /// <summary>与仪器或上位机的通讯中断.</summary>
        Communication = 1,
        /// <summary>
        /// This alias has the same value as Communication, so once the value is stored the two
        /// causes cannot be told apart.
        /// </summary>
        UpperDisconnected = Communication,

        StartRunException = 2,

        /// <summary>用户停止.</summary>
        UserStop = 3,

        /// <summary>正常结束.</summary>
        Completed = 4,

        InstrumentFalt = 5,

        /// <summary>运行被取消: 不分析, 不保存.</summary>
        Canceled = 6,

        /// <summary>在线模式下关闭运行中的文档而强制结束; 不算完成.</summary>
        ExpEnded = 7,
    }
}
