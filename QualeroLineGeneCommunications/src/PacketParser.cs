/*
 * Rebuilds packets from a byte stream and decodes the instrument's notification packets. Append
 * puts new bytes after any leftover ones, then repeatedly finds the two-byte header, reads the
 * length, checks the checksum and cuts out a frame. Whatever cannot yet be completed moves to the
 * front and waits for the next call. A bad length or checksum moves the search on by one byte so
 * the stream finds the next header, while a valid frame with an unknown command is skipped whole.
 * The static Parse methods check the command and read the body fields in order with PacketReader.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 从字节流中拼出完整的包 (一次读到半个包或几个包都可以), 并解析仪器的通知包.
    /// 校验和不对的包与不认识的命令丢弃并计数; 一个实例只给一个读线程用.
    /// </summary>
    public class PacketParser
    {
        /// <summary>
        /// Holds the unconsumed bytes from index 0 up to _count; the buffer grows but is never
        /// shrunk.
        /// </summary>
        private byte[] _buffer = new byte[4096];
        private int _count;

        /// <summary>
        /// 校验和不对 (或长度不合理) 而丢弃的包数.
        /// </summary>
        public long BadPacketCount { get; private set; }

        /// <summary>
        /// 命令不认识而丢弃的包数.
        /// </summary>
        public long UnknownCommandCount { get; private set; }

        /// <summary>
        /// 加入读到的字节, 返回由此拼成的完整包 (按到达顺序).
        /// </summary>
        public IList<Packet> Append(byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0 || count < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException("count");

            if (_count + count > _buffer.Length)
            {
                // Growth doubles the buffer, or takes the exact size needed when one read is
                // larger: 100 bytes held plus 10000 new in a 4096-byte buffer gives max(8192,
                // 10100) = 10100.
                byte[] larger = new byte[Math.Max(_buffer.Length * 2, _count + count)];
                Array.Copy(_buffer, larger, _count);
                _buffer = larger;
            }
            Array.Copy(data, offset, _buffer, _count, count);
            _count += count;

            List<Packet> packets = new List<Packet>();
            int position = 0;
            while (true)
            {
                int start = FindHeader(position);
                if (start < 0)
                {
                    // 末尾一个起始字节可能是下一个包的开头, 留着.
                    position = (_count > 0 && _buffer[_count - 1] == Packet.Header1) ? _count - 1 : _count;
                    break;
                }
                position = start;
                // A header was seen but not all 7 header bytes have arrived yet, so parsing stops
                // and keeps them from the start byte.
                if (_count - position < Packet.HeaderLength)
                    break;

                // The length is little-endian; a top byte of 0x80 or more makes it negative, which
                // the check below catches along with oversize lengths.
                int length = _buffer[position + 3] | (_buffer[position + 4] << 8) | (_buffer[position + 5] << 16) | (_buffer[position + 6] << 24);
                if (length < 0 || length > Packet.MaxBodyLength)
                {
                    BadPacketCount++;
                    // A false header could claim a huge length and stall the parser waiting for
                    // bytes, so the search moves on by one byte.
                    position++;
                    continue;
                }
                int frameLength = Packet.HeaderLength + length + 1;
                // An incomplete frame stays in the buffer; with a 10-byte body the frame is 7 + 10
                // + 1 = 18 bytes.
                if (_count - position < frameLength)
                    break;

                // Sums the command, the four length bytes and the body, the same span that
                // Packet.ToBytes covers.
                byte checksum = Packet.Checksum(_buffer, position + 2, Packet.HeaderLength - 2 + length);
                if (checksum != _buffer[position + frameLength - 1])
                {
                    // 从下一个字节重新找包头.
                    BadPacketCount++;
                    position++;
                    continue;
                }

                byte command = _buffer[position + 2];
                if (!ProtocolTypesHelper.IsDefined(command))
                {
                    UnknownCommandCount++;
                    // The checksum passed, so the frame boundary is trusted and the whole frame is
                    // skipped rather than one byte.
                    position += frameLength;
                    continue;
                }

                // The body is copied out because the buffer is reused and shifted on later calls.
                byte[] body = new byte[length];
                Array.Copy(_buffer, position + Packet.HeaderLength, body, 0, length);
                packets.Add(new Packet(command, body));
                position += frameLength;
            }

            // Compaction moves the unconsumed tail to the front. For example, with 50 bytes held
            // and position 30, the last 20 bytes move to index 0 and _count becomes 20.
            if (position > 0)
            {
                Array.Copy(_buffer, position, _buffer, 0, _count - position);
                _count -= position;
            }
            return packets;
        }

        /// <summary>
        /// 丢弃还没拼完的字节.
        /// </summary>
        public void Reset()
        {
            _count = 0;
        }

        private int FindHeader(int from)
        {
            // The scan stops one byte short of the end because a header needs two bytes.
            for (int i = from; i < _count - 1; i++)
            {
                if (_buffer[i] == Packet.Header1 && _buffer[i + 1] == Packet.Header2)
                    return i;
            }
            return -1;
        }

        #region 通知包

        /// <summary>
        /// X 轴校正结果 ('v'): 通道数 (1) + 每通道点数 (1) + [通道][点] 的 Int32.
        /// </summary>
        public static int[,] ParseOriginInfo(Packet packet)
        {
            PacketReader reader = Open(packet, ProtocolTypes.ResultOfAdjustmentXAxis);
            int channelCount = reader.ReadByte();
            int pointCount = reader.ReadByte();
            // Both counts come from single bytes, so the array is at most 255 by 255; a short body
            // makes ReadInt32 throw.
            int[,] origin = new int[channelCount, pointCount];
            for (int c = 0; c < channelCount; c++)
                for (int p = 0; p < pointCount; p++)
                    origin[c, p] = reader.ReadInt32();
            return origin;
        }

        /// <summary>
        /// 故障 ('o'): 故障码 (1).
        /// </summary>
        public static InstrumentFaltType ParseInstrumentFalt(Packet packet)
        {
            PacketReader reader = Open(packet, ProtocolTypes.HealthInstrument);
            return (InstrumentFaltType)reader.ReadByte();
        }

        /// <summary>
        /// 运行或烘干结束 ('d'): 结果码 (1, 0 为正常) + 结束的是什么 (1): '0' 运行, '1' 烘干.
        /// </summary>
        public static char ParseDryOrRunEnd(Packet packet)
        {
            PacketReader reader = Open(packet, ProtocolTypes.TestFinishedNotify);
            // Skips the result code; only the kind of end is returned.
            reader.ReadByte();
            return (char)reader.ReadByte();
        }

        /// <summary>
        /// 运行状态 ('t'): 阶段 (1), 步骤 (1), 循环 (2), 循环数 (2), 目标温度, 实际温度, 热盖温度 (各 2),
        /// 热盖状态 (1), 步骤剩余秒数 (4). 各机型格式相同.
        /// </summary>
        public static RuntimeInfo ParseRuntimeInfo(Packet packet, InstrumentFeature feature)
        {
            PacketReader reader = Open(packet, ProtocolTypes.ControlState);
            RuntimeInfo info = new RuntimeInfo();
            info.RunStage = reader.ReadByte();
            info.RunStep = reader.ReadByte();
            info.RunCycle = reader.ReadUInt16();
            info.CycleCount = reader.ReadUInt16();
            info.TargetTemp = reader.ReadTemp();
            info.RealTemp = reader.ReadTemp();
            info.CoverTemp = reader.ReadTemp();
            info.CoverState = reader.ReadByte();
            info.RunStepLeaveSeconds = reader.ReadInt32();
            return info;
        }

        /// <summary>
        /// 荧光 ('l'): 阶段 (1), 循环 (2), 通道 (1), 增益 (1), 温度, 通道温度 (各 2), 孔数 (2),
        /// 每孔采样数 (1), [孔][采样] 的 UInt16; 2014 款机型最后还有系数 k (Int32, 万分之一).
        /// </summary>
        public static FluorescenceInfo ParseFluorescence(Packet packet, InstrumentFeature feature)
        {
            PacketReader reader = Open(packet, ProtocolTypes.Fluorescence);
            FluorescenceInfo info = new FluorescenceInfo();
            info.Stage = reader.ReadByte();
            info.Cycle = reader.ReadUInt16();
            info.Channel = reader.ReadByte();
            info.Gain = reader.ReadByte();
            info.Temp = reader.ReadTemp();
            info.ChannelTemp = reader.ReadTemp();
            int wellCount = reader.ReadUInt16();
            int sampleCount = reader.ReadByte();
            // The well count is checked only when a feature with a plate type is given; otherwise
            // any count is accepted.
            if (feature != null && feature.PlateType != null && wellCount != feature.PlateType.WellCount)
                throw new CommunicationException(string.Format("Fluorescence packet has {0} wells, the instrument has {1}.", wellCount, feature.PlateType.WellCount));
            info.Flrs = new double[wellCount][];
            for (int w = 0; w < wellCount; w++)
            {
                info.Flrs[w] = new double[sampleCount];
                for (int s = 0; s < sampleCount; s++)
                    info.Flrs[w][s] = reader.ReadUInt16();
            }
            // For 2014 machine types the trailing Int32 is in ten-thousandths, so 12345 gives
            // 1.2345. Other types get k = 1.0 without reading any more bytes.
            info.k = InstrumentFeatureHelper.Is2014MachineType(feature) ? reader.ReadInt32() / 10000.0 : 1.0;
            return info;
        }

        private static PacketReader Open(Packet packet, ProtocolTypes expected)
        {
            if (packet == null) throw new ArgumentNullException("packet");
            // Rejects a packet of another command before any field is read.
            if (packet.Command != (byte)expected)
                throw new CommunicationException(string.Format("Expected packet '{0}', got '{1}'.", (char)expected, (char)packet.Command));
            return new PacketReader(packet.Body);
        }

        #endregion
    }
}
