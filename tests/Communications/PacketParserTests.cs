/*
 * Checks that PacketParser finds whole packets in a byte stream however it is cut into Append
 * calls. It also checks that it skips noise, corrupt and unknown packets while counting them, and
 * that Reset throws away a half-read packet. The three sample packets and the Stream helper, which
 * concatenates byte arrays, are shared by all tests.
 */
namespace Qualero.LineGene.Tests.Communications
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Communications;
    using Xunit;

    /// <summary>
    /// Framing: packets are found in a byte stream however the reads cut it.
    /// </summary>
    public class PacketParserTests
    {
        /// <summary>
        /// Three packets: one with a body, one with an empty body, and one whose body contains the
        /// header bytes.
        /// </summary>
        private static readonly Packet[] Packets = new Packet[]
        {
            new Packet(ProtocolTypes.ControlState, new byte[] { 1, 2, 3 }),
            new Packet(ProtocolTypes.ReadSerialNo, new byte[0]),
            // a body holding the start bytes must not confuse the parser
            new Packet(ProtocolTypes.Fluorescence, new byte[] { Packet.Header1, Packet.Header2, 0, 0xFF, 7 }),
        };

        private static byte[] Stream(params byte[][] parts)
        {
            return parts.SelectMany(x => x).ToArray();
        }

        private static void AssertSame(IList<Packet> expected, IList<Packet> actual)
        {
            // Packets are compared field by field, Command and Body, in order.
            Assert.Equal(expected.Count, actual.Count);
            for (int i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].Command, actual[i].Command);
                Assert.Equal(expected[i].Body, actual[i].Body);
            }
        }

        [Fact]
        public void PacketsSplitAcrossReadsOrJoinedInOneReadAreAllFound()
        {
            byte[] stream = Stream(Packets.Select(x => x.ToBytes()).ToArray());

            PacketParser byteByByte = new PacketParser();
            List<Packet> found = new List<Packet>();
            for (int i = 0; i < stream.Length; i++)
                found.AddRange(byteByByte.Append(stream, i, 1));
            AssertSame(Packets, found);

            PacketParser oddChunks = new PacketParser();
            found.Clear();
            for (int i = 0; i < stream.Length; i += 5)
                found.AddRange(oddChunks.Append(stream, i, System.Math.Min(5, stream.Length - i)));
            AssertSame(Packets, found);

            AssertSame(Packets, new PacketParser().Append(stream, 0, stream.Length));
        }

        [Fact]
        public void NoiseBadChecksumsAndUnknownCommandsAreSkipped()
        {
            byte[] corrupted = Packets[1].ToBytes();
            // Flips bits in the last byte of an otherwise valid packet.
            corrupted[corrupted.Length - 1] ^= 0x55;
            Packet unknown = new Packet(0x01, new byte[] { 9, 9 });
            // Headers and the 't' byte followed by a length field, which the name marks as huge.
            // The parser must not wait for that many bytes before finding the packet after it.
            byte[] hugeLength = new byte[] { Packet.Header1, Packet.Header2, (byte)'t', 0xFF, 0xFF, 0xFF, 0x7F };
            byte[] stream = Stream(
                new byte[] { 0x00, Packet.Header1, 0x13 },
                Packets[0].ToBytes(),
                corrupted,
                unknown.ToBytes(),
                hugeLength,
                Packets[2].ToBytes());

            PacketParser parser = new PacketParser();
            IList<Packet> found = parser.Append(stream, 0, stream.Length);

            // Only the two intact known packets survive. They come out in order, despite the junk
            // between them.
            AssertSame(new Packet[] { Packets[0], Packets[2] }, found);
            // The parser counts two bad packets and, separately, one unknown command.
            Assert.Equal(2, parser.BadPacketCount);
            Assert.Equal(1, parser.UnknownCommandCount);
        }

        [Fact]
        public void ResetDropsAPartialPacket()
        {
            byte[] first = Packets[0].ToBytes();
            byte[] second = Packets[2].ToBytes();
            PacketParser parser = new PacketParser();
            // All but the last two bytes of the first packet give no packet yet.
            Assert.Empty(parser.Append(first, 0, first.Length - 2));
            parser.Reset();
            // After Reset the leftover bytes are gone, so the second packet is parsed alone
            // instead of being read as the end of the first.
            AssertSame(new Packet[] { Packets[2] }, parser.Append(second, 0, second.Length));
        }
    }
}
