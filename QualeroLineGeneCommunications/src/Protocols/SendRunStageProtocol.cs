/*
 * Serializes one instrument stage for download and parses it back into a RunStageData. The header
 * is the stage index, run mode, cycle count, fast-mode flag and step count. Each step then takes a
 * fixed 15-byte record: flags, target temperature, holding seconds, ramp rate and three optional
 * fields. The optional fields are always written, as zero when absent, and only the flag bits say
 * which hold real values. Reader and writer must therefore keep the same field order.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 下发一个仪器阶段. 请求: 阶段序号 (1), 运行模式 (1), 循环数 (2), 快速模式 (1), 步骤数 (1),
    /// 每步: 标志 (1: 位0 采样, 位1 解链步, 位2 有步进温度, 位3 有起始温度, 位4 有延伸起始循环),
    /// 目标温度 (2), 保持秒数 (4, int.MaxValue 为无限), 速率 (2, 0.01 °C/s, 0 为最快),
    /// 步进温度 (2), 起始温度 (2), 延伸起始循环 (2).
    /// </summary>
    public class SendRunStageProtocol : BaseProtocol
    {
        /// <summary>
        /// Bit values in each step's flag byte, shared by WriteRequest and ReadRequest so both
        /// decode the same layout.
        /// </summary>
        private const byte FlagScan = 0x01;
        private const byte FlagDissociation = 0x02;
        private const byte FlagStepTemp = 0x04;
        private const byte FlagExtionTargetTemp = 0x08;
        private const byte FlagExtionBeginCycle = 0x10;

        public SendRunStageProtocol()
            : base(ProtocolTypes.SendRunStage)
        {
        }

        public IRunStage01 RunStage { get; set; }

        /// <summary>
        /// 快速升降温.
        /// </summary>
        public bool IsFastMode { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // These checks run before anything is written, so a stage they reject adds nothing to
            // the writer. The step count must fit its one-byte field.
            if (RunStage == null) throw new InvalidOperationException("RunStage is not set.");
            if (RunStage.CycleCount < 0 || RunStage.CycleCount > ushort.MaxValue) throw new InvalidOperationException("Cycle count out of range: " + RunStage.CycleCount);
            if (RunStage.Steps.Count > byte.MaxValue) throw new InvalidOperationException("Too many steps in a stage.");
            writer.WriteByte(RunStage.StageIndex);
            writer.WriteByte((byte)RunStage.RunMode);
            writer.WriteUInt16((ushort)RunStage.CycleCount);
            writer.WriteBool(IsFastMode);
            writer.WriteByte((byte)RunStage.Steps.Count);
            foreach (RunStep step in RunStage.Steps)
            {
                byte flags = 0;
                if (step.IsScan) flags |= FlagScan;
                if (step.IsDissociation) flags |= FlagDissociation;
                // Presence comes from HasValue alone, so a step temperature of 0 still sets the
                // flag.
                if (step.StepTemp.HasValue) flags |= FlagStepTemp;
                if (step.ExtionTargetTemp.HasValue) flags |= FlagExtionTargetTemp;
                if (step.ExtionBeginCycle.HasValue) flags |= FlagExtionBeginCycle;
                writer.WriteByte(flags);
                writer.WriteTemp(step.TargetTemp);
                writer.WriteInt32(step.HoldingSeconds);
                // The rate is sent in hundredths, clamped to 0 through 65535 and then rounded.
                // Example: 1.5 °C/s goes out as 150, and a negative rate goes out as 0.
                writer.WriteUInt16((ushort)Math.Round(Math.Max(0, Math.Min(step.RampRate * 100, ushort.MaxValue))));
                // An absent value still takes its two bytes, written as 0, so every step record
                // keeps the same length.
                writer.WriteTemp(step.StepTemp.HasValue ? step.StepTemp.Value : 0);
                writer.WriteTemp(step.ExtionTargetTemp.HasValue ? step.ExtionTargetTemp.Value : 0);
                writer.WriteUInt16(step.ExtionBeginCycle.HasValue ? (ushort)step.ExtionBeginCycle.Value : (ushort)0);
            }
        }

        protected override void ReadRequest(PacketReader reader)
        {
            RunStageData stage = new RunStageData();
            stage.StageIndex = reader.ReadByte();
            stage.RunMode = (RunMode)reader.ReadByte();
            stage.CycleCount = reader.ReadUInt16();
            // The fast-mode flag belongs to this protocol, not to the stage object, so it is read
            // into the property here.
            IsFastMode = reader.ReadBool();
            int stepCount = reader.ReadByte();
            for (int i = 0; i < stepCount; i++)
            {
                byte flags = reader.ReadByte();
                RunStep step = new RunStep();
                step.IsScan = (flags & FlagScan) != 0;
                step.IsDissociation = (flags & FlagDissociation) != 0;
                step.TargetTemp = reader.ReadTemp();
                step.HoldingSeconds = reader.ReadInt32();
                step.RampRate = reader.ReadUInt16() / 100.0;
                // All three optional fields are read whatever the flags say, because the writer
                // always sends them. Only after that do the flags decide which values are kept.
                double stepTemp = reader.ReadTemp();
                double extionTargetTemp = reader.ReadTemp();
                int extionBeginCycle = reader.ReadUInt16();
                if ((flags & FlagStepTemp) != 0) step.StepTemp = stepTemp;
                if ((flags & FlagExtionTargetTemp) != 0) step.ExtionTargetTemp = extionTargetTemp;
                // Example: flags 0x05 mark a scanned step with a step temperature. The extension
                // values that were read are dropped and stay unset.
                if ((flags & FlagExtionBeginCycle) != 0) step.ExtionBeginCycle = extionBeginCycle;
                stage.Steps.Add(step);
            }
            RunStage = stage;
        }
    }
}
