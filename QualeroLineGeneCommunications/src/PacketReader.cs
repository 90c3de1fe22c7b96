/*
 * Reads little-endian fields from a packet body in sequence, advancing a position. Every read
 * first checks that enough bytes remain and throws CommunicationException otherwise.
 */
namespace Qualero.LineGene.Communications
{
    using System.Text;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读包体; 格式同 <see cref="PacketWriter"/>. 包体不够长时抛出 CommunicationException.
    /// </summary>
    public class PacketReader
    {
        private readonly byte[] _data;
        private int _position;

        public PacketReader(byte[] data)
        {
            // A null body reads as empty, so the first read throws.
            _data = data ?? new byte[0];
        }

        /// <summary>
        /// 还没读的字节数.
        /// </summary>
        public int Remaining
        {
            get { return _data.Length - _position; }
        }

        public byte ReadByte()
        {
            Need(1);
            return _data[_position++];
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public ushort ReadUInt16()
        {
            Need(2);
            int value = _data[_position] | (_data[_position + 1] << 8);
            _position += 2;
            return (ushort)value;
        }

        public short ReadInt16()
        {
            // Reinterprets the same two bytes as signed, so 0xFFFF gives -1.
            return (short)ReadUInt16();
        }

        public int ReadInt32()
        {
            Need(4);
            int value = _data[_position] | (_data[_position + 1] << 8) | (_data[_position + 2] << 16) | (_data[_position + 3] << 24);
            _position += 4;
            return value;
        }

        public double ReadTemp()
        {
            // Temperatures are in hundredths of a degree, so a raw -200 gives -2.0.
            return ReadInt16() / 100.0;
        }

        public string ReadString()
        {
            // The one-byte length limits a string to 255 UTF-8 bytes, which may be fewer
            // characters.
            int length = ReadByte();
            Need(length);
            string value = Encoding.UTF8.GetString(_data, _position, length);
            _position += length;
            return value;
        }

        /// <summary>
        /// 板类型; 已知的板返回 PlateType 的静态实例, 0 孔返回 null.
        /// </summary>
        public PlateType ReadPlateType()
        {
            int wellCount = ReadUInt16();
            int rowCount = ReadByte();
            // Both bytes are consumed first, and zero wells returns null whatever the row byte
            // holds.
            if (wellCount == 0) return null;
            // The rows must divide the wells evenly: 96 wells with 8 rows passes, while 96 wells
            // with 7 rows throws.
            if (rowCount == 0 || wellCount % rowCount != 0)
                throw new CommunicationException(string.Format("Invalid plate type in packet: {0} wells, {1} rows.", wellCount, rowCount));
            foreach (PlateType known in new PlateType[] { PlateType.Pt96, PlateType.Pt48, PlateType.Pt16 })
            {
                if (known.WellCount == wellCount && known.RowCount == rowCount) return known;
            }
            // Any other valid shape gets a new instance rather than one of the static ones.
            return new PlateType(wellCount, rowCount);
        }

        private void Need(int count)
        {
            if (_position + count > _data.Length)
                throw new CommunicationException(string.Format("Packet body too short: need {0} more byte(s) at offset {1} of {2}.", count, _position, _data.Length));
        }
    }
}
