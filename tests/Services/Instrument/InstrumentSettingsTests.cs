/*
 * Checks GenericInstrument's settings and control calls against a SimulatedInstrument reached over
 * a pseudo-terminal pair. Each test first connects through StandInInstrument.Connect, which also
 * makes the instrument PcrInstrument.Current, and then checks values read back over the link.
 * Where no read call exists, it checks the simulated instrument's private fields instead. Drying
 * and X-axis adjustment finish later than the call that starts them, so their callbacks set events
 * that the tests wait on with a timeout. The CalculateConfig collection keeps these tests from
 * running in parallel with that collection's other classes, which share the static
 * PcrInstrument.Current.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Reflection;
    using System.Threading;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services.Impl;
    using Qualero.LineGene.Stubs.Instrument;
    using Xunit;

    /// <summary>
    /// Job 4: instrument settings through GenericInstrument: serial number, PMT info, channel gains
    /// and coefficients, run time; drying, Y- and X-axis adjustment with their callbacks.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one class instance per test, so every test gets its own pty pair and a
        /// freshly started simulated instrument, and Dispose tears them down.
        /// </summary>
        private readonly StandInInstrument _standIn;

        public InstrumentSettingsTests()
        {
            // SerialNo is what the first ReadSerialNo returns and IsNeedDry is what IsNeedDry()
            // reports; the StandInInstrument constructor overwrites PortName with the pty's PortB.
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = "600042", TimeScale = 200, IsNeedDry = true });
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        /// <summary>
        /// Reads a private instance field of SimulatedInstrument by reflection, for values
        /// GenericInstrument can set but not read back; a wrong name makes GetField return null, so
        /// the call fails with a NullReferenceException.
        /// </summary>
        private T StandInField<T>(string name)
        {
            return (T)typeof(SimulatedInstrument).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_standIn.StandIn);
        }

        [Fact]
        public void SerialNumberPmtGainsCoefficientsAndRunTime()
        {
            GenericInstrument instrument = _standIn.Connect();
            Assert.Equal("600042", instrument.ReadSerialNo());
            // SetSerialNo updates the cached SerialNo property as well as the instrument, so both
            // the property and a fresh read show the new value.
            instrument.SetSerialNo("600777");
            Assert.Equal("600777", instrument.SerialNo);
            Assert.Equal("600777", instrument.ReadSerialNo());

            PMTInfoCollection pmt = instrument.ReadPMTInfo();
            Assert.Equal(2, pmt.Count);
            // ReadPMTInfo keeps the collection it returns as instrument.PMT, the same object and
            // not a copy.
            Assert.Same(pmt, instrument.PMT);
            var changed = new PMTInfoCollection { new PMTInfo { Sensitivity = 120 }, new PMTInfo { Sensitivity = 80 } };
            instrument.SetPMTInfo(changed);
            pmt = instrument.ReadPMTInfo();
            Assert.Equal(new[] { 120, 80 }, new[] { pmt[0].Sensitivity, pmt[1].Sensitivity });

            instrument.SetChannelGain(new byte[] { 1, 2, 3, 4, 5, 6 });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, StandInField<byte[]>("_gains"));
            instrument.SetChannelCoff(new ushort[] { 1000, 1010, 990, 1005, 1000, 1000 });
            Assert.Equal(new ushort[] { 1000, 1010, 990, 1005, 1000, 1000 }, StandInField<ushort[]>("_coff"));

            // Before clearing, the test only requires a non-negative count.
            Assert.True(instrument.ReadRunMinutes() >= 0);
            instrument.ClearRunTime();
            // ClearRunTime zeroes the cached HasRunMinutes, while ResetRunTime zeroes the count on
            // the instrument, which the following read confirms.
            Assert.Equal(0, instrument.HasRunMinutes);
            instrument.ResetRunTime();
            Assert.Equal(0, instrument.ReadRunMinutes());
            Assert.True(instrument.IsConnected);
        }

        [Fact]
        public void DryingAndAxisAdjustmentsCallBack()
        {
            GenericInstrument instrument = _standIn.Connect();
            Assert.True(instrument.IsNeedDry());

            var dried = new ManualResetEvent(false);
            instrument.SendDry(() => dried.Set());
            // SendDry returns before drying ends: right after the call both IsDrying and IsBusy
            // are true, and the callback comes later.
            Assert.True(instrument.IsDrying);
            Assert.True(instrument.IsBusy);
            // The 20-second cap makes a lost callback fail the test instead of hanging it.
            Assert.True(dried.WaitOne(20000), "drying did not end");
            Assert.False(instrument.IsDrying);

            instrument.AdjustYAxis();

            int[,] origin = null;
            var adjusted = new ManualResetEvent(false);
            // Only channels 0 and 2 are selected; the result is indexed by channel and position,
            // and the unselected channel 1 stays 0 in both positions.
            instrument.AdjustXAxis(new byte[] { 0, 2 }, x => { origin = x; adjusted.Set(); });
            Assert.True(adjusted.WaitOne(20000), "no X-axis result");
            Assert.NotNull(origin);
            Assert.Equal(100, origin[0, 0]);
            Assert.Equal(0, origin[1, 0]);
            Assert.Equal(120, origin[2, 0]);
            // the main window shows both positions of a channel, over A1 and over A12
            Assert.Equal(1090, origin[0, 1]);
            Assert.Equal(0, origin[1, 1]);
            Assert.True(instrument.IsConnected);
        }
    }
}
