/*
 * Writes 1000 seeded random bytes to a temp file for each test and runs
 * FirmwareUpgradeService.Upgrade on a background thread against the StandInInstrument's PortA.
 * While it runs, the tests poll Progress, IsFinished, IsUpgradeSuccess and Error, then compare
 * FirmwareBytesReceived on the instrument side. Abort is called from a second thread while the
 * upgrade is running, and the port that cannot open is run on the test thread. Dispose deletes the
 * file and disposes the instrument only when the test created one.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using System.Threading;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Stubs.Instrument;
    using Xunit;

    /// <summary>
    /// Job 5: firmware upgrade over a serial port (a socat pseudo-terminal) with the stand-in.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentFirmwareUpgradeTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, and the Guid in the name gives each instance its
        /// own file.
        /// </summary>
        private readonly string _file;
        /// <summary>
        /// Stays null in the test that uses no instrument, which Dispose checks for.
        /// </summary>
        private StandInInstrument _standIn;

        public InstrumentFirmwareUpgradeTests()
        {
            _file = Path.Combine(Path.GetTempPath(), "linegene-fw-" + Guid.NewGuid().ToString("N") + ".bin");
            var data = new byte[1000];
            // Seed 7 gives the same 1000 bytes on each run.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(_file, data);
        }

        public void Dispose()
        {
            if (_standIn != null)
                _standIn.Dispose();
            File.Delete(_file);
        }

        private static Thread Start(FirmwareUpgradeService service)
        {
            // A background thread does not keep the test process alive if an upgrade hangs.
            var thread = new Thread(service.Upgrade) { IsBackground = true };
            thread.Start();
            return thread;
        }

        [Fact]
        public void TheFileGoesOutInBlocksWithProgress()
        {
            _standIn = new StandInInstrument(new InstrumentSettings());
            var service = new FirmwareUpgradeService(_standIn.Pty.PortA, _file);
            Thread thread = Start(service);
            double progress = 0;
            // The lambda keeps the highest Progress seen below 1. A final value of 1 is left out,
            // so only a reading taken between blocks can pass the range check below.
            Assert.True(StandInInstrument.WaitUntil(() => { if (service.Progress < 1) progress = Math.Max(progress, service.Progress); return service.IsFinished; }, 20000), "the upgrade did not finish");
            Assert.True(thread.Join(2000));
            Assert.Null(service.Error);
            Assert.True(service.IsUpgradeSuccess);
            Assert.True(progress > 0.3 && progress < 1, "no progress between blocks: " + progress);
            // The instrument must have received exactly the file's 1000 bytes.
            Assert.Equal(1000, _standIn.StandIn.FirmwareBytesReceived);
        }

        [Fact]
        public void AWrongEchoEndsInTheError()
        {
            // IsBadUpgradeEcho makes the instrument answer the upgrade wrongly, so no byte of the
            // file is sent.
            _standIn = new StandInInstrument(new InstrumentSettings { IsBadUpgradeEcho = true });
            var service = new FirmwareUpgradeService(_standIn.Pty.PortA, _file);
            Thread thread = Start(service);
            Assert.True(thread.Join(20000), "the upgrade did not end");
            Assert.True(service.IsFinished);
            Assert.False(service.IsUpgradeSuccess);
            Assert.IsType<ApplicationException>(service.Error);
            Assert.Equal("The instrument did not answer the firmware upgrade correctly.", service.Error.Message);
            Assert.Equal(0, _standIn.StandIn.FirmwareBytesReceived);
        }

        [Fact]
        public void AbortStopsBeforeTheWholeFileIsSent()
        {
            _standIn = new StandInInstrument(new InstrumentSettings());
            var service = new FirmwareUpgradeService(_standIn.Pty.PortA, _file);
            Thread thread = Start(service);
            // Aborting waits for the first block, so the upgrade is mid-transfer when abort is
            // called.
            Assert.True(StandInInstrument.WaitUntil(() => service.Progress > 0, 20000), "no block was sent");
            // AbortUpgrade runs on its own thread, so a call that blocks fails the Join below
            // instead of hanging the test.
            var aborter = new Thread(service.AbortUpgrade) { IsBackground = true };
            aborter.Start();
            Assert.True(aborter.Join(10000), "abort did not return");
            Assert.True(thread.Join(5000));
            Assert.True(service.IsFinished);
            Assert.False(service.IsUpgradeSuccess);
            // An abort ends as unsuccessful but leaves Error null.
            Assert.Null(service.Error);
            Assert.True(_standIn.StandIn.FirmwareBytesReceived < 1000);
        }

        [Fact]
        public void APortThatCannotOpenEndsInAnError()
        {
            // Upgrade runs on the test thread here; opening the missing port must end in an
            // IOException or a subclass stored in Error, not a throw.
            var service = new FirmwareUpgradeService(Path.Combine(Path.GetTempPath(), "linegene-no-such-tty"), _file);
            service.Upgrade();
            Assert.True(service.IsFinished);
            Assert.False(service.IsUpgradeSuccess);
            Assert.IsAssignableFrom<IOException>(service.Error);
        }
    }
}
