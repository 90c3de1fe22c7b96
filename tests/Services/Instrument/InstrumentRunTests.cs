namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.Impl;
    using Qualero.LineGene.Stubs.Instrument;
    using Xunit;

    /// <summary>
    /// Job 1: the instrument search over the serial ports and the connect handshake.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentSearchTests : IDisposable
    {
        private readonly StandInInstrument _standIn;
        private readonly Communications.PtyPair _silent;

        public InstrumentSearchTests()
        {
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = "600123", ChannelCount = 0, Version = 4, WellCount = 96 });
            _silent = new Communications.PtyPair();
        }

        public void Dispose()
        {
            _standIn.Dispose();
            _silent.Dispose();
        }

        [Fact]
        public void EnumInstrumentFindsTheStandInAndSkipsDeadPorts()
        {
            string old = Environment.GetEnvironmentVariable(SerialConnection.ExtraPortsVariable);
            string missing = Path.Combine(Path.GetTempPath(), "linegene-no-such-tty");
            Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, string.Join(";", missing, _silent.PortA, _standIn.Pty.PortA));
            var found = new List<Tuple<string, string>>();
            try
            {
                PcrInstrument.EnumInstrument((serialNo, port) => found.Add(Tuple.Create(serialNo, port)), new CancelEventArgs());
            }
            finally
            {
                Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, old);
            }
            Assert.Equal(new[] { Tuple.Create("600123", _standIn.Pty.PortA) }, found.Where(x => x.Item2.StartsWith(Path.GetTempPath())).ToArray());
        }

        [Fact]
        public void ConnectReadsSerialNumberChannelCountAndFeatures()
        {
            GenericInstrument instrument = _standIn.Connect();
            Assert.True(instrument.IsConnected);
            Assert.Equal("600123", instrument.SerialNo);
            // the handshake reports no channel count: it comes from the serial number
            Assert.Equal(6, instrument.ChannelCount);
            Assert.Equal(96, instrument.PlateType.WellCount);
            Assert.Equal(4, instrument.InstFeature.Version);
            Assert.Equal(_standIn.Pty.PortA, instrument.ConnectedAddress.Address);
            Assert.False(instrument.IsNeedDry());
            instrument.Close();
            Assert.False(instrument.IsConnected);
        }

        [Fact]
        public void ConnectToAPortWithNothingBehindItFails()
        {
            var instrument = new GenericInstrument();
            Assert.False(instrument.Connect(InstrumentAddress.CreateSerialAddress(_silent.PortA)));
            Assert.False(instrument.IsConnected);
        }
    }

    /// <summary>
    /// Job 2: a whole run driven as the run command drives it.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentRunTests : IDisposable
    {
        private const int Cycles = 12;
        private readonly StandInInstrument _standIn;

        public InstrumentRunTests()
        {
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = "400001", TimeScale = 400, Seed = 3 });
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        [Fact]
        public void ARunFillsTemperaturesAndRawDataAndEndsCompleted()
        {
            GenericInstrument instrument = _standIn.Connect();
            Experiment exper = StandInInstrument.CreateRunExperiment(Cycles);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);

            Assert.True(StandInInstrument.WaitUntil(() => exper.RawData.Count > 0, 20000), "no fluorescence arrived");
            Assert.True(controller.Context.IsRunning);
            Assert.True(instrument.IsBusy);
            Assert.True(exper.RuntimeInfo.LeaveRunSeconds > 0, "no remaining time");

            Assert.True(runner.Join(60000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            Assert.Equal(RunStatus.Stopped, exper.RunState);
            Assert.False(instrument.IsBusy);
            Assert.Equal("400001", exper.RunInfo.SerialNo);
            Assert.True(exper.RunInfo.Temps.Count > 10);
            Assert.True(exper.RunInfo.Temps.Max(x => x.RealTemp) > 900, "no denaturation in the trace");

            int scanStage = exper.RunInfo.Program.Stages.IndexOf(exper.RunInfo.Program.Stages.First(x => x.StageType == RunStageType.ThermalCycling));
            RawFlrData[] cycles = exper.RawData.Where(x => x.StageIndex == scanStage).ToArray();
            Assert.Equal(Cycles, cycles.Length);
            // FAM, channel 1: the 1e7 standard rises, an empty well stays flat
            Assert.True(cycles.Last().Intensities[0][0] > cycles.First().Intensities[0][0] + 1000, "A1 did not amplify");
            Assert.True(Math.Abs(cycles.Last().Intensities[0][50] - cycles.First().Intensities[0][50]) < 1000, "an empty well moved");
            Assert.True(cycles.All(x => x.Intensities[0].Any(v => v > 0)));

            // the run command then analyses the experiment
            ServiceHelper.GetAnalysisService().AutoAnalyze(exper);
            Assert.True(exper.HasResult());
        }
    }
}
