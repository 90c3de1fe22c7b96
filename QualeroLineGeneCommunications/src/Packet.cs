/*
 * Holds one command byte and a body and turns them into the framed bytes that PacketParser reads
 * back. Checksum is shared by both sides, so they agree on the frame check.
 */
namespace Qualero.LineGene.Communications
{
    using System;

    /// <summary>
    /// 一个通信包.
    /// 线上格式 (多字节整数为小端):
    /// <code>
    /// 0xA5 0x5A | 命令 (1) | 包体长度 (4) | 包体 (长度个字节) | 校验和 (1)
    /// </code>
    /// 校验和 = 从命令到包体末尾所有字节之和的低 8 位.
    /// </summary>
    public class Packet
    {
        public const byte Header1 = 0xA5;
        public const byte Header2 = 0x5A;

        /// <summary>
        /// 包头长度: 两个起始字节、命令、4 字节长度.
        /// </summary>
        public const int HeaderLength = 7;

        /// <summary>
        /// 包体最大长度.
        /// </summary>
        public const int MaxBodyLength = 16 * 1024 * 1024;

        public Packet(byte command, byte[] body)
        {
            Command = command;
            // A null body becomes empty, so Body is never null and ToBytes can always copy it.
            Body = body ?? new byte[0];
            if (Body.Length > MaxBodyLength) throw new ArgumentException("Packet body is too long.", "body");
        }

        public Packet(ProtocolTypes command, byte[] body)
            : this((byte)command, body)
        {
        }

        public byte Command { get; private set; }

        public byte[] Body { get; private set; }

        /// <summary>
        /// 组成线上的字节.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[HeaderLength + Body.Length + 1];
            bytes[0] = Header1;
            bytes[1] = Header2;
            bytes[2] = Command;
            int length = Body.Length;
            // The length is written low byte first, so a 300-byte body gives 0x2C 0x01 0x00 0x00.
            bytes[3] = (byte)length;
            bytes[4] = (byte)(length >> 8);
            bytes[5] = (byte)(length >> 16);
            bytes[6] = (byte)(length >> 24);
            Array.Copy(Body, 0, bytes, HeaderLength, Body.Length);
            // The sum runs from the command to the end of the body. For an L-byte body the frame
            // is L+8 bytes long, so the sum starts at index 2 and counts L+5 bytes.
            bytes[bytes.Length - 1] = Checksum(bytes, 2, bytes.Length - 3);
            return bytes;
        }

        /// <summary>
        /// 校验和: 字节和的低 8 位.
        /// </summary>
        public static byte Checksum(byte[] data, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
                sum += data[i];
            // The cast keeps the low 8 bits, so bytes 0xFF and 0x02 sum to 0x101 and give 0x01.
            return (byte)sum;
        }

        public override string ToString()
        {
            char c = (char)Command;
            return string.Format("Packet('{0}', {1} bytes)", char.IsControl(c) ? '?' : c, Body.Length);
        }
    }
}
