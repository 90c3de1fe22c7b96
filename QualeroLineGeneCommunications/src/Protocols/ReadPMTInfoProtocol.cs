/*
 * Reads PMT data. The request carries a plate type, sent as zero wells when it is null. The reply
 * carries a count byte followed by one two-byte sensitivity per PMT. PMTInfoCodec holds that reply
 * layout, so SetPMTInfoProtocol's request writes the same bytes.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读 PMT 信息. 请求: 板类型 (3, 可为空). 回复: PMT 数 (1) + 各灵敏度 (2).
    /// </summary>
    public class ReadPMTInfoProtocol : BaseProtocol
    {
        public ReadPMTInfoProtocol()
            : base(ProtocolTypes.ReadPMTInfo)
        {
        }

        /// <summary>
        /// 板类型 (经上层服务时要给出).
        /// </summary>
        public PlateType PlateType { get; set; }

        public PMTInfoCollection PMTInfo { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WritePlateType(PlateType);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            PlateType = reader.ReadPlateType();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            PMTInfoCodec.Write(writer, PMTInfo);
        }

        protected override void ReadReply(PacketReader reader)
        {
            PMTInfo = PMTInfoCodec.Read(reader);
        }
    }

    /// <summary>
    /// PMT 信息的包体格式: 个数 (1) + 各灵敏度 (2).
    /// </summary>
    internal static class PMTInfoCodec
    {
        public static void Write(PacketWriter writer, PMTInfoCollection pmtInfo)
        {
            // A null collection goes out as count 0 with no entries, and reading that back yields
            // an empty collection, not null.
            int count = pmtInfo == null ? 0 : pmtInfo.Count;
            writer.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                int sensitivity = pmtInfo[i].Sensitivity;
                // Each entry is checked just before it is written. Example: if the third
                // sensitivity is 70000 it throws, and the count and the first two entries are
                // already in the writer.
                if (sensitivity < 0 || sensitivity > ushort.MaxValue) throw new System.ArgumentOutOfRangeException("pmtInfo", sensitivity, "PMT sensitivity out of range.");
                writer.WriteUInt16((ushort)sensitivity);
            }
        }

        public static PMTInfoCollection Read(PacketReader reader)
        {
            int count = reader.ReadByte();
            PMTInfoCollection pmtInfo = new PMTInfoCollection();
            // Reads exactly as many entries as the count byte says, in order. Each read value lies
            // in 0 to 65535, the same range the writer accepts.
            for (int i = 0; i < count; i++)
                pmtInfo.Add(new PMTInfo { Sensitivity = reader.ReadUInt16() });
            return pmtInfo;
        }
    }
}
