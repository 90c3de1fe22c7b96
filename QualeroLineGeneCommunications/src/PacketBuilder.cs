/*
 * Builds the notification packets an instrument side sends, each laid out field by field in the
 * order the matching PacketParser method reads it back. The fluorescence layout also depends on
 * the instrument feature, so the builder and the parser must be given features of the same machine
 * type.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 组成仪器的通知包 (仪器一方或上层服务用); 格式见 <see cref="PacketParser"/> 的各解析方法.
    /// </summary>
    public static class PacketBuilder
    {
        public static Packet BuildOriginInfo(int[,] origin)
        {
            if (origin == null) throw new ArgumentNullException("origin");
            PacketWriter writer = new PacketWriter();
            // Each dimension goes out as a single byte, so the layout holds at most 255 channels
            // and 255 points.
            writer.WriteByte((byte)origin.GetLength(0));
            writer.WriteByte((byte)origin.GetLength(1));
            for (int c = 0; c < origin.GetLength(0); c++)
                for (int p = 0; p < origin.GetLength(1); p++)
                    writer.WriteInt32(origin[c, p]);
            return new Packet(ProtocolTypes.ResultOfAdjustmentXAxis, writer.ToArray());
        }

        public static Packet BuildInstrumentFalt(InstrumentFaltType falt)
        {
            return new Packet(ProtocolTypes.HealthInstrument, new byte[] { (byte)falt });
        }

        /// <summary>
        /// kind: '0' 运行结束, '1' 烘干结束.
        /// </summary>
        public static Packet BuildDryOrRunEnd(char kind)
        {
            // The leading 0 is the result code that ParseDryOrRunEnd skips, and the kind char is
            // sent as its byte value.
            return new Packet(ProtocolTypes.TestFinishedNotify, new byte[] { 0, (byte)kind });
        }

        public static Packet BuildRuntimeInfo(RuntimeInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");
            PacketWriter writer = new PacketWriter();
            writer.WriteByte((byte)info.RunStage);
            writer.WriteByte((byte)info.RunStep);
            writer.WriteUInt16((ushort)info.RunCycle);
            writer.WriteUInt16((ushort)info.CycleCount);
            // ParseRuntimeInfo reads each temperature back with ReadTemp, as a signed 16-bit count
            // divided by 100.
            writer.WriteTemp(info.TargetTemp);
            writer.WriteTemp(info.RealTemp);
            writer.WriteTemp(info.CoverTemp);
            writer.WriteByte((byte)info.CoverState);
            writer.WriteInt32(info.RunStepLeaveSeconds);
            return new Packet(ProtocolTypes.ControlState, writer.ToArray());
        }

        /// <summary>
        /// feature 决定是否写系数 k (2014 款机型).
        /// </summary>
        public static Packet BuildFluorescence(FluorescenceInfo info, InstrumentFeature feature)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (info.Flrs == null) throw new ArgumentException("Flrs is null.", "info");
            PacketWriter writer = new PacketWriter();
            writer.WriteByte(info.Stage);
            writer.WriteUInt16((ushort)info.Cycle);
            writer.WriteByte((byte)info.Channel);
            writer.WriteByte(info.Gain);
            writer.WriteTemp(info.Temp);
            writer.WriteTemp(info.ChannelTemp);
            // The sample count comes from the first well, and every other well must match it; with
            // no wells it is 0.
            int sampleCount = info.Flrs.Length == 0 ? 0 : info.Flrs[0].Length;
            writer.WriteUInt16((ushort)info.Flrs.Length);
            writer.WriteByte((byte)sampleCount);
            foreach (double[] well in info.Flrs)
            {
                if (well.Length != sampleCount) throw new ArgumentException("Every well needs the same number of samples.", "info");
                foreach (double value in well)
                    writer.WriteUInt16((ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(value))));
            }
            if (InstrumentFeatureHelper.Is2014MachineType(feature))
                writer.WriteInt32((int)Math.Round(info.k * 10000));
            return new Packet(ProtocolTypes.Fluorescence, writer.ToArray());
        }
    }
}
