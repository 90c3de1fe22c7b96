/*
 * Asks the upper service to connect one instrument, named by its port name as text, and reads back
 * an optional ConnectedInstrumentInfo. The reply starts with a presence flag, then the connect
 * flag, serial number, run minutes, PMT data and instrument features. The last two each carry
 * their own presence flag inside UpperCodec. WriteReply and ReadReply must keep this field order
 * in step.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 经上层服务连接它的一台仪器. 请求: 仪器的端口名 (文本).
    /// 回复: 有无 (1) + 是否连上 (1), 序列号 (文本), 已运行分钟数 (4), PMT 信息, 仪器特性.
    /// </summary>
    public class ConnectUpperInstrumentProtocol : BaseProtocol
    {
        public ConnectUpperInstrumentProtocol()
            : base(ProtocolTypes.ConnectUpperInstrument)
        {
        }

        /// <summary>
        /// 仪器在上层服务上的端口名 (可用仪器表的键).
        /// </summary>
        public string PortName { get; set; }

        public ConnectedInstrumentInfo InsInfo { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            UpperCodec.WriteText(writer, PortName);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            PortName = UpperCodec.ReadText(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // When the flag is false nothing else follows, and ReadReply sets InsInfo to null
            // without touching further bytes.
            writer.WriteBool(InsInfo != null);
            if (InsInfo == null) return;
            writer.WriteBool(InsInfo.IsConnected);
            UpperCodec.WriteText(writer, InsInfo.SerialNo);
            writer.WriteInt32(InsInfo.HasRunMinutes);
            // The PMT body is delegated to PMTInfoCodec behind its own flag, so a null PMT here
            // does not stop the feature field from being written.
            UpperCodec.WritePMTInfo(writer, InsInfo.PMT);
            UpperCodec.WriteInstrumentFeature(writer, InsInfo.InstFeature);
        }

        protected override void ReadReply(PacketReader reader)
        {
            if (!reader.ReadBool())
            {
                InsInfo = null;
                return;
            }
            // A fresh object is built for every reply, so no state is kept from earlier calls.
            InsInfo = new ConnectedInstrumentInfo();
            InsInfo.IsConnected = reader.ReadBool();
            InsInfo.SerialNo = UpperCodec.ReadText(reader);
            InsInfo.HasRunMinutes = reader.ReadInt32();
            InsInfo.PMT = UpperCodec.ReadPMTInfo(reader);
            InsInfo.InstFeature = UpperCodec.ReadInstrumentFeature(reader);
        }
    }

    /// <summary>
    /// 经上层服务连上的仪器的信息.
    /// </summary>
    [Serializable]
    public class ConnectedInstrumentInfo
    {
        public bool IsConnected { get; set; }

        public string SerialNo { get; set; }

        /// <summary>
        /// Sent as a 4-byte signed integer.
        /// </summary>
        public int HasRunMinutes { get; set; }

        /// <summary>
        /// May be null; it then reads back as null because UpperCodec writes its own presence flag.
        /// </summary>
        public PMTInfoCollection PMT { get; set; }

        public InstrumentFeature InstFeature { get; set; }
    }
}
