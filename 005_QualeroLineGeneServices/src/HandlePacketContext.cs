/*
 * Carries one received Packet to handlers, together with a settable Handled flag.
 */
using Qualero.LineGene.Communications;

namespace Qualero.LineGene.Services
{
    public class HandlePacketContext
    {
        public readonly Packet Packet;
        public bool Handled { get; set; }

        public HandlePacketContext(Packet packet)
        {
            this.Packet = packet;
        }
    }
}
