/*
 * Declares the contracts for driving an instrument. IInstrument covers connection, identity, run
 * time, maintenance and calibration commands; IInstrumentEx adds packet handlers and protocol
 * creation on the connection. IExperimentRunContext and IExperimentRunController cover an
 * experiment in progress. A controller is obtained from CreateController for one experiment; the
 * controller reaches its context through Context, the context points back through Controller, and
 * the instrument also exposes a context through RunContext.
 */
namespace Qualero.LineGene.Services
{
    using System;
    using System.Collections.Generic;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 仪器 (串口直连或经上位机).
    /// </summary>
    public interface IInstrument
    {
        InstrumentAddress ConnectedAddress { get; }

        bool IsConnected { get; }

        bool IsKeepAlive { get; }

        bool IsGuardTaskStarted { get; }

        string SerialNo { get; }

        PlateType PlateType { get; }

        int ChannelCount { get; }

        InstrumentFeature InstFeature { get; }

        PMTInfoCollection PMT { get; }

        bool IsDrying { get; }

        bool IsBusy { get; }

        int HasRunMinutes { get; }

        IExperimentRunContext RunContext { get; }

        bool Connect(InstrumentAddress address);

        void Close();

        bool IsInstrumentConnected();

        void SetMustUpdateState();

        IExperimentRunController CreateController(Experiment exper);

        bool IsNeedDry();

        /// <summary>
        /// Drying is started with a callback argument rather than a return value.
        /// </summary>
        void SendDry(Action callback);

        string ReadSerialNo();

        void SetSerialNo(string serialNo);

        int ReadRunMinutes();

        void ClearRunTime();

        void ResetRunTime();

        void AdjustYAxis();

        /// <summary>
        /// The X-axis adjustment takes raw bytes and reports back through a callback with a
        /// two-dimensional int array rather than returning a value.
        /// </summary>
        void AdjustXAxis(byte[] data, Action<int[,]> callback);

        PMTInfoCollection ReadPMTInfo();

        void SetPMTInfo(PMTInfoCollection pmtInfo);

        void SetChannelGain(byte[] gains);

        void SetChannelCoff(ushort[] coffs);
    }

    /// <summary>
    /// 仪器的内部接口: 收到的包的处理器, 以及在连接上创建协议.
    /// </summary>
    public interface IInstrumentEx : IInstrument
    {
        /// <summary>
        /// The handlers are exposed as a mutable list, so callers can add or remove packet handlers
        /// on the instrument itself.
        /// </summary>
        IList<Action<HandlePacketContext>> PacketHandlers { get; }

        T CreateProtocol<T>() where T : IProtocol;
    }

    /// <summary>
    /// 运行中实验的上下文.
    /// </summary>
    public interface IExperimentRunContext
    {
        Experiment Experiment { get; }

        IInstrument Instrument { get; }

        IExperimentRunController Controller { get; }

        ExperimentStopReason StopReason { get; }

        InstrumentFaltType Falt { get; }

        bool IsRunning { get; }

        bool IsCoverTempControling { get; }
    }

    /// <summary>
    /// 运行控制: 运行、停止、增减循环、跳过阶段.
    /// </summary>
    public interface IExperimentRunController
    {
        IExperimentRunContext Context { get; }

        void Run();

        void SeeRunningExper();

        /// <summary>
        /// isWaitUntilStop is optional and defaults to true when omitted.
        /// </summary>
        void Stop(ExperimentStopReason reason, bool isWaitUntilStop = true);

        void PlusCycle();

        void MinusCycle();

        void SkipCurrentRunStage();

        bool CheckControlPermission();

        void SetExperimentStopReason(ExperimentStopReason reason);
    }
}
