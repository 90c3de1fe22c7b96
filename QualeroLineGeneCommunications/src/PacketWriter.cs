/*
 * Builds a packet body byte by byte in an in-memory stream. Each Write call appends its value at
 * the current end, so fields appear on the wire in the order the caller writes them. ToArray
 * returns everything written so far. Multi-byte integers go low byte first. Temperatures and
 * strings are checked before any of their bytes are written, so a rejected value adds nothing to
 * the buffer.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.IO;
    using System.Text;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 写包体 (整数小端; 温度为 0.01 °C 的 Int16).
    /// </summary>
    public class PacketWriter
    {
        /// <summary>
        /// Only appended to in this class and never cleared, so one writer holds one packet body.
        /// </summary>
        private readonly MemoryStream _stream = new MemoryStream();

        public void WriteByte(byte value)
        {
            _stream.WriteByte(value);
        }

        public void WriteBool(bool value)
        {
            _stream.WriteByte(value ? (byte)1 : (byte)0);
        }

        public void WriteUInt16(ushort value)
        {
            _stream.WriteByte((byte)value);
            // Low byte first: 0x1234 goes out as 0x34 then 0x12.
            _stream.WriteByte((byte)(value >> 8));
        }

        public void WriteInt16(short value)
        {
            // The cast keeps the two's-complement bits, so -1 goes out as 0xFF 0xFF.
            WriteUInt16((ushort)value);
        }

        public void WriteInt32(int value)
        {
            _stream.WriteByte((byte)value);
            _stream.WriteByte((byte)(value >> 8));
            _stream.WriteByte((byte)(value >> 16));
            _stream.WriteByte((byte)(value >> 24));
        }

        /// <summary>
        /// 温度 (°C), 按 0.01 °C 取整.
        /// </summary>
        public void WriteTemp(double temp)
        {
            // Example: 37.456 °C becomes 3745.6, which rounds to 3746. The Int16 range limits
            // temperatures to -327.68 through 327.67 °C.
            double scaled = Math.Round(temp * 100);
            if (scaled < short.MinValue || scaled > short.MaxValue) throw new ArgumentOutOfRangeException("temp", temp, "Temperature out of range.");
            WriteInt16((short)scaled);
        }

        /// <summary>
        /// 字符串: 1 字节长度 + UTF-8 字节 (最多 255 字节); null 写作空串.
        /// </summary>
        public void WriteString(string value)
        {
            // A null value becomes the empty string and goes out as a single zero length byte.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The one-byte prefix limits UTF-8 bytes, not characters, and a multi-byte character
            // uses several of the 255.
            if (bytes.Length > 255) throw new ArgumentException("String is too long for a packet field.", "value");
            _stream.WriteByte((byte)bytes.Length);
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 板类型: 孔数 (2) + 行数 (1); null 写作 0 孔.
        /// </summary>
        public void WritePlateType(PlateType plateType)
        {
            // Always three bytes, so a null plate type still takes its place in the body as two
            // zero bytes and one zero byte.
            WriteUInt16(plateType == null ? (ushort)0 : (ushort)plateType.WellCount);
            WriteByte(plateType == null ? (byte)0 : (byte)plateType.RowCount);
        }

        public byte[] ToArray()
        {
            return _stream.ToArray();
        }
    }
}
