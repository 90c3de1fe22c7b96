namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 读当前仪器的 X 轴校正结果 (在线模式下轮询). 回复: 结果矩阵 [通道, 点] (还没有结果时为空).
    /// </summary>
    public class ReadAdjustXAxisResultProtocol : BaseProtocol
    {
        public ReadAdjustXAxisResultProtocol()
            : base(ProtocolTypes.ReadAdjustXAxisResult)
        {
        }

        /// <summary>
        /// X 轴校正结果 (名字沿用调用者的写法); null 表示还没有校正完.
        /// </summary>
        public int[,] AdjustYAxisResult { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            UpperCodec.WriteMatrix(writer, AdjustYAxisResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            AdjustYAxisResult = UpperCodec.ReadMatrix(reader);
        }
    }
}
