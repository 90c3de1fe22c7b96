/*
 * Three test classes drive GenericInstrument against a StandInInstrument on its Pty port: finding
 * and connecting an instrument, a whole run followed by auto-save and analysis, and auto gain
 * during a run. The search tests steer the port scan through the
 * SerialConnection.ExtraPortsVariable environment variable and restore it in finally. Tests that
 * set PcrInstrument.Current close it and set it back to null. Both the variable and
 * PcrInstrument.Current are process-wide, and classes in the shared "CalculateConfig" collection
 * do not run in parallel under xUnit.
 */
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
    using Qualero.LineGene.View.Controllers;
    using Qualero.LineGene.View.UI.Common;
    using Xunit;

    /// <summary>
    /// Job 1: the instrument search over the serial ports and the connect handshake.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentSearchTests : IDisposable
    {
        private readonly StandInInstrument _standIn;
        /// <summary>
        /// A port pair with no instrument behind it, used as a port that answers nothing.
        /// </summary>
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
            // The old value is put back in finally, so later tests see the usual port list.
            string old = Environment.GetEnvironmentVariable(SerialConnection.ExtraPortsVariable);
            string missing = Path.Combine(Path.GetTempPath(), "linegene-no-such-tty");
            // Three extra ports joined with ';': a path that does not exist, the silent port, and
            // the instrument's port.
            Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, string.Join(";", missing, _silent.PortA, _standIn.Pty.PortA));
            var found = new List<Tuple<string, string>>();
            try
            {
                // The callback receives the serial number and port of each instrument found; the
                // CancelEventArgs is left uncancelled.
                PcrInstrument.EnumInstrument((serialNo, port) => found.Add(Tuple.Create(serialNo, port)), new CancelEventArgs());
            }
            finally
            {
                Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, old);
            }
            // Only ports under the temp folder are compared, so real ports found on the machine do
            // not matter; the missing and silent ports must not appear.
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
            // The freshly connected instrument must not ask for drying.
            Assert.False(instrument.IsNeedDry());
            instrument.Close();
            Assert.False(instrument.IsConnected);
        }

        [Fact]
        public void ConnectAutomaticallyConnectsTheFirstInstrumentFound()
        {
            // the menu's "Connect automatically" passes no port name
            WaitBoxHelper.WaitBoxProvider = () => new InlineWaitBox();
            // Starts from an unconnected instrument as the current one.
            PcrInstrument.Current = new GenericInstrument();
            string old = Environment.GetEnvironmentVariable(SerialConnection.ExtraPortsVariable);
            // The silent port comes first, so finding the instrument shows the search went past
            // it.
            Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, string.Join(";", _silent.PortA, _standIn.Pty.PortA));
            try
            {
                ConnectInstrumentHelper.ConnectInstrument(null);
                Assert.True(PcrInstrument.Current.IsConnected);
                Assert.Equal("600123", PcrInstrument.Current.SerialNo);
                Assert.Equal(_standIn.Pty.PortA, PcrInstrument.Current.ConnectedAddress.Address);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, old);
                // Closing and clearing Current restores the process-wide state for other tests.
                PcrInstrument.Current.Close();
                PcrInstrument.Current = null;
            }
        }

        [Fact]
        public void StartWithNoEarlierConnectionConnectsTheFirstInstrumentFound()
        {
            PcrInstrument.Current = new GenericInstrument();
            string old = Environment.GetEnvironmentVariable(SerialConnection.ExtraPortsVariable);
            Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, string.Join(";", _silent.PortA, _standIn.Pty.PortA));
            try
            {
                // as the run page's Start: a new controller, then Connect when it is not connected
                var controller = new RunExperimentController(StandInInstrument.CreateRunExperiment(3));
                // A new controller is not connected while Current is not.
                Assert.False(controller.IsConnected);
                // Connect must find the instrument through the port list and return true; the
                // connected instrument is then in RunExperimentContext.
                Assert.True(controller.Connect());
                Assert.True(controller.IsConnected);
                Assert.Equal("600123", controller.RunExperimentContext.Instrument.SerialNo);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, old);
                PcrInstrument.Current.Close();
                PcrInstrument.Current = null;
            }
        }

        [Fact]
        public void ConnectToAPortWithNothingBehindItFails()
        {
            var instrument = new GenericInstrument();
            // Connect returns false, without throwing, when nothing answers on the port.
            Assert.False(instrument.Connect(InstrumentAddress.CreateSerialAddress(_silent.PortA)));
            Assert.False(instrument.IsConnected);
        }

        /// <summary>
        /// The program's wait box without its window: the work runs at once.
        /// </summary>
        private class InlineWaitBox : IWaitBox
        {
            /// <summary>
            /// Runs the work at once and passes null as its IWaitBoxProcessing; the initializer is
            /// never called.
            /// </summary>
            public void Process(Action<IWaitBoxProcessing> processer, Action<IWaitBoxInitializer> initializer)
            {
                processer(null);
            }

            /// <summary>
            /// The title is ignored, and the work runs at once with null as its IWaitBoxProcessing.
            /// </summary>
            public void Process(Action<IWaitBoxProcessing> processer, string title)
            {
                processer(null);
            }
        }
    }

    /// <summary>
    /// Job 2: a whole run driven as the run command drives it.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentRunTests : IDisposable
    {
        /// <summary>
        /// Number of cycles in the scan stage; the count checks below compare against it.
        /// </summary>
        private const int Cycles = 25;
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
            // With the cover on, the trace's cover temperature must start low and end high, which
            // the checks below compare with 1000.
            exper.Program.IsCoverEnabled = true;
            exper.Program.CoverTemp = 105;
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);

            // Waiting for the first entry puts the run past the cover heating, so the cover is no
            // longer being controlled.
            Assert.True(StandInInstrument.WaitUntil(() => exper.RawData.Count > 0, 20000), "no fluorescence arrived");
            // the cover heated first
            Assert.False(controller.Context.IsCoverTempControling);
            Assert.True(exper.RunInfo.Temps.First().CoverTemp < 1000, "the trace does not start with a cold cover");
            Assert.True(controller.Context.IsRunning);
            Assert.True(instrument.IsBusy);
            // The remaining time is taken when data begins. It must be over 60 s, and lower once
            // more than half the cycles are read (25 / 2 = 12 in integer division, so at least 13
            // entries).
            int leaveAtStart = exper.RuntimeInfo.LeaveRunSeconds;
            Assert.True(leaveAtStart > 60, "no remaining time: " + leaveAtStart);
            Assert.True(StandInInstrument.WaitUntil(() => exper.RawData.Count > Cycles / 2, 30000));
            Assert.True(exper.RuntimeInfo.LeaveRunSeconds < leaveAtStart, "the remaining time does not go down");

            Assert.True(runner.Join(60000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            Assert.Equal(RunStatus.Stopped, exper.RunState);
            // Busy during the run, not busy once it completes.
            Assert.False(instrument.IsBusy);
            Assert.Equal("400001", exper.RunInfo.SerialNo);
            Assert.True(exper.RunInfo.Temps.Count > 10);
            Assert.True(exper.RunInfo.Temps.Max(x => x.RealTemp) > 900, "no denaturation in the trace");
            Assert.True(exper.RunInfo.Temps.Last().CoverTemp > 1000, "no cover temperature in the trace");

            int scanStage = exper.RunInfo.Program.Stages.IndexOf(exper.RunInfo.Program.Stages.First(x => x.StageType == RunStageType.ThermalCycling));
            // Entries of the scanned stage, one per cycle.
            RawFlrData[] cycles = exper.RawData.Where(x => x.StageIndex == scanStage).ToArray();
            Assert.Equal(Cycles, cycles.Length);
            // FAM, channel 1: the 1e7 standard rises, an empty well stays flat
            Assert.True(cycles.Last().Intensities[0][0] > cycles.First().Intensities[0][0] + 1000, "A1 did not amplify");
            // Well index 50 holds nothing, so its channel 0 may move by less than 1000 from first
            // to last cycle.
            Assert.True(Math.Abs(cycles.Last().Intensities[0][50] - cycles.First().Intensities[0][50]) < 1000, "an empty well moved");
            Assert.True(cycles.All(x => x.Intensities[0].Any(v => v > 0)));

            // auto-save (every 30 s while running; called here directly) writes the run to the auto-save folder
            typeof(ExperimentRunController).GetMethod("AutoSaveExperiment", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(controller, new object[] { exper });
            // The expected file name is the run's start time as yyyyMMddHHmmss plus .fqd, in the
            // configured auto-save folder.
            string saved = Path.Combine(AppHelper.Config.GetAutoSaveDir(), exper.RunInfo.StartTime.ToString("yyyyMMddHHmmss") + ".fqd");
            Assert.True(File.Exists(saved), saved);
            // Reloading the saved file must give back all 25 scanned cycles.
            Assert.Equal(Cycles, ExperimentFileHelper.GetFile(saved).Load().RawData.Count(x => x.StageIndex == scanStage));

            // the run command then analyses the experiment: the 1e7 standard crosses about 6.6 cycles before the 1e5 one
            ServiceHelper.GetAnalysisService().AutoAnalyze(exper);
            double ct7 = exper.Analysis.Result.GetWcResult(0, 0).Ct;
            double ct5 = exper.Analysis.Result.GetWcResult(2, 0).Ct;
            // A 100-fold difference in template is log2(100) ≈ 6.6 cycles at perfect doubling; the
            // check allows 5 to 8 cycles between wells 0 and 2, and a positive first Ct.
            Assert.True(ct7 > 0 && ct5 > ct7 + 5 && ct5 < ct7 + 8, string.Format("Ct {0} and {1}", ct7, ct5));
        }
    }

    /// <summary>
    /// Job 2, auto gain: in the first cycles ReceivedFluorescenceSerive hands the readings to the
    /// auto gain, which sends new gains to the running instrument; the cycles read while the gain
    /// changed are then replaced by the first one read at the new gain.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentAutoGainTests : IDisposable
    {
        private readonly StandInInstrument _standIn;

        public InstrumentAutoGainTests()
        {
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = "400001", TimeScale = 100, OnlyListedWells = true });
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        // empty wells read about 850 at gain 4: a target of 3000 asks for one gain step more, one of
        // 400 for one step less (zoom 2)
        [Theory]
        [InlineData(3000, 5)]
        [InlineData(400, 3)]
        public void AutoGainMovesTheGainOfAChannelTowardsItsTarget(double target, int gain)
        {
            GenericInstrument instrument = _standIn.Connect();
            Experiment exper = StandInInstrument.CreateRunExperiment(6);
            // The run experiment must come with the gain set to AutoDetermine.
            Assert.Equal(GainType.AutoDetermine, exper.Calibration.Gain.GainType);
            // The same target for all 8 channels; only the first channel's gain is checked below.
            exper.AutoGainTargetIntensities = Enumerable.Repeat(target, 8).ToArray();
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            // IsAutoGaining turns true in the first cycles and must be false again once the run
            // ends.
            Assert.True(StandInInstrument.WaitUntil(() => exper.RuntimeInfo.IsAutoGaining, 20000), "auto gain did not start");

            Assert.True(runner.Join(60000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            Assert.False(exper.RuntimeInfo.IsAutoGaining);
            // Gains[0] is the first channel's gain: 5 for a target of 3000 and 3 for a target of
            // 400.
            Assert.Equal(gain, exper.Calibration.Gain.Gains[0]);
            // Still 6 entries: the cycles read while the gain changed were replaced, not added.
            Assert.Equal(6, exper.RawData.Count);
            // every cycle now reads at the new gain
            double reading = 850 * Math.Pow(2, gain - 4);
            // Gain 5 gives 850·2 = 1700 and gain 3 gives 425; each entry's well 50 must be within
            // a fifth of that (340 or 85).
            Assert.True(exper.RawData.All(x => Math.Abs(x.Intensities[0][50] - reading) < reading / 5), string.Join(",", exper.RawData.Select(x => x.Intensities[0][50])));
        }
    }
}
