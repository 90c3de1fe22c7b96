namespace Qualero.LineGene.Tests.Communications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Stubs.Instrument;

    /// <summary>
    /// The program's serial connection on one end of a socat pseudo-terminal pair and the
    /// instrument stand-in on the other.
    /// </summary>
    internal sealed class StandInLink : IDisposable
    {
        private readonly List<Packet> _received = new List<Packet>();

        public StandInLink(InstrumentSettings settings)
        {
            Pty = new PtyPair();
            try
            {
                settings.PortName = Pty.PortB;
                Instrument = new SimulatedInstrument(settings);
                Instrument.Start();
                Conn = new SerialConnection();
                ConnectionFactory.Connect(InstrumentAddress.CreateSerialAddress(Pty.PortA), Conn);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public PtyPair Pty { get; private set; }

        public SimulatedInstrument Instrument { get; private set; }

        public SerialConnection Conn { get; private set; }

        public T Execute<T>(Action<T> setup) where T : IProtocol
        {
            T protocol = Conn.CreateProtocol<T>();
            if (setup != null) setup(protocol);
            protocol.Execute();
            return protocol;
        }

        /// <summary>
        /// Collects the notification packets received so far and waits (at most timeoutMillseconds)
        /// until done is true for them; returns all collected.
        /// </summary>
        public List<Packet> Collect(Func<List<Packet>, bool> done, int timeoutMillseconds)
        {
            int deadline = Environment.TickCount + timeoutMillseconds;
            while (true)
            {
                _received.AddRange(Conn.ReadReceivedPackets(x => true, false));
                if (done(_received) || Environment.TickCount > deadline) return _received.ToList();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            if (Conn != null) Conn.Close();
            if (Instrument != null) Instrument.Stop();
            Pty.Dispose();
        }
    }
}
