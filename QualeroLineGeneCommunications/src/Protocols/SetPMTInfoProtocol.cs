/*
 * Writes PMT data. The request is a plate type, sent as zero wells when it is null, followed by
 * the same count-plus-sensitivities layout that ReadPMTInfoProtocol's reply uses. PMTInfoCodec
 * writes and reads both.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 写 PMT 信息. 请求: 板类型 (3, 可为空) + PMT 数 (1) + 各灵敏度 (2).
    /// </summary>
    public class SetPMTInfoProtocol : BaseProtocol
    {
        public SetPMTInfoProtocol()
            : base(ProtocolTypes.SetPMTInfo)
        {
        }

        public PlateType PlateType { get; set; }

        public PMTInfoCollection PMTInfo { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WritePlateType(PlateType);
            PMTInfoCodec.Write(writer, PMTInfo);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            PlateType = reader.ReadPlateType();
            PMTInfo = PMTInfoCodec.Read(reader);
        }
    }
}
