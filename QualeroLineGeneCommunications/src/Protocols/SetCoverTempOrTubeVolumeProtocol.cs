/*
 * Sends the heated-cover setting and reaction volume as five bytes: the enable flag, the cover
 * temperature in hundredths of a degree through WriteTemp, and the volume in tenths of a
 * microlitre. The reader takes the fields back in the same order.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using System;

    /// <summary>
    /// 设置热盖与反应体积. 请求: 热盖启用 (1), 热盖温度 (2), 反应体积 (2, 0.1 µL).
    /// </summary>
    public class SetCoverTempOrTubeVolumeProtocol : BaseProtocol
    {
        public SetCoverTempOrTubeVolumeProtocol()
            : base(ProtocolTypes.SetCoverTempOrTubeVolume)
        {
        }

        public bool IsCoverEnabled { get; set; }

        /// <summary>
        /// 热盖温度 (°C).
        /// </summary>
        public double CoverTemp { get; set; }

        /// <summary>
        /// 反应体积 (µL).
        /// </summary>
        public double TubeVolume { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(IsCoverEnabled);
            writer.WriteTemp(CoverTemp);
            // Example: 25.04 µL becomes 250.4, rounds to 250 and reads back as 25.0. The accepted
            // range is 0 to 6553.5 µL, and this check runs after the flag and temperature are
            // already written.
            double volume = Math.Round(TubeVolume * 10);
            if (volume < 0 || volume > ushort.MaxValue) throw new ArgumentOutOfRangeException("TubeVolume", TubeVolume, "Tube volume out of range.");
            writer.WriteUInt16((ushort)volume);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            IsCoverEnabled = reader.ReadBool();
            CoverTemp = reader.ReadTemp();
            TubeVolume = reader.ReadUInt16() / 10.0;
        }
    }
}
