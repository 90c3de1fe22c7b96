/*
 * Builds and parses the light and sampling request. When Experiment is set, WriteRequest first
 * refreshes SampledChannels and ChannelGains from it. It then writes the plate type, gain type,
 * gain zoom, a channel bit mask and a length-prefixed gain list. ReadRequest fills the same
 * properties back and creates a new GainSetting. The two arrays are filled by WriteRequest as well
 * as by ReadRequest, so they stay null until one of them runs with data.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 发光与采样设置: 采样哪些通道 (实验的采样通道)、各通道增益.
    /// 请求: 板类型 (3), 增益类型 (1: 0 参考增益, 1 各通道独立), 增益倍率 (2, 0.01),
    /// 采样通道位 (1, 第 i 位为通道 i), 增益个数 (1) + 各通道增益 (1).
    /// </summary>
    public class SendLightProtocol : BaseProtocol
    {
        public SendLightProtocol()
            : base(ProtocolTypes.SendLight)
        {
        }

        public PlateType PlateType { get; set; }

        public GainSetting GainSetting { get; set; }

        /// <summary>
        /// 要运行的实验; 采样通道与增益取自它.
        /// </summary>
        public Experiment Experiment { get; set; }

        public GainType RealGainType { get; set; }

        /// <summary>
        /// 采样的通道 (从 0 开始): 发送时由实验算出, 接收时从包里读出.
        /// </summary>
        public byte[] SampledChannels { get; private set; }

        /// <summary>
        /// 各通道增益: 发送时取自实验, 接收时从包里读出.
        /// </summary>
        public byte[] ChannelGains { get; private set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            if (Experiment != null)
            {
                // Experiment channels count from 1. Only 1 to 8 are kept, then shifted to count
                // from 0; for example, channels 1 and 3 become 0 and 2.
                SampledChannels = Experiment.GetSamplingChannels().Where(x => x >= 1 && x <= 8).Select(x => (byte)(x - 1)).ToArray();
                // Cloned, so later changes to the experiment's gain array do not change what this
                // protocol holds or sends.
                ChannelGains = (byte[])Experiment.Calibration.Gain.Gains.Clone();
            }
            // With no experiment and no earlier values, the empty arrays give mask 0 and gain
            // count 0.
            byte[] channels = SampledChannels ?? new byte[0];
            byte[] gains = ChannelGains ?? new byte[0];

            writer.WritePlateType(PlateType);
            writer.WriteByte(RealGainType == GainType.PerChannelIndepence ? (byte)1 : (byte)0);
            // The gain zoom is sent in hundredths, so 1.25 goes out as 125; a null GainSetting
            // sends 0.
            writer.WriteUInt16(GainSetting == null ? (ushort)0 : (ushort)System.Math.Round(GainSetting.GainZoom * 100));
            int mask = 0;
            foreach (byte channel in channels)
                mask |= 1 << channel;
            writer.WriteByte((byte)mask);
            writer.WriteByte((byte)gains.Length);
            foreach (byte gain in gains)
                writer.WriteByte(gain);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            PlateType = reader.ReadPlateType();
            // Any byte other than 1 reads as ReferenceGain.
            RealGainType = reader.ReadByte() == 1 ? GainType.PerChannelIndepence : GainType.ReferenceGain;
            GainSetting = new GainSetting();
            // Reverses the hundredths scaling, so 125 reads back as 1.25.
            GainSetting.GainZoom = reader.ReadUInt16() / 100.0;
            int mask = reader.ReadByte();
            List<byte> channels = new List<byte>();
            // Scans all eight bits, so channels come back in ascending order whatever order they
            // were written in.
            for (byte i = 0; i < 8; i++)
            {
                if ((mask & (1 << i)) != 0) channels.Add(i);
            }
            SampledChannels = channels.ToArray();
            ChannelGains = new byte[reader.ReadByte()];
            for (int i = 0; i < ChannelGains.Length; i++)
                ChannelGains[i] = reader.ReadByte();
        }

    }
}
