/*
 * Each test gets its own StandInInstrument (serial 400001, TimeScale 200) and connects to it. It
 * starts a run with StandInInstrument.StartRun on a runner thread, then acts through the
 * IExperimentRunController or by asking the instrument for a fault or a stop. After the runner is
 * joined, the tests read StopReason, RunState, RunInfo.Message and RawData, and the errors list
 * passed to StartRun must stay empty. Most tests go through Start, which returns only once
 * fluorescence data is arriving.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.Impl;
    using Qualero.LineGene.Stubs.Instrument;
    using Xunit;

    /// <summary>
    /// Job 3: controlling a running experiment (stop, add/remove a cycle, skip the current stage),
    /// and the run's error paths: a fatal fault, a warning fault, silence from the instrument.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentRunControlTests : IDisposable
    {
        private readonly StandInInstrument _standIn;

        public InstrumentRunControlTests()
        {
            // xUnit creates a new instance per test, so each test gets a fresh instrument, which
            // Dispose releases.
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = "400001", TimeScale = 200 });
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        /// <summary>
        /// Finds the first ThermalCycling stage in RunInfo.Program, the stage whose cycles give raw
        /// data; First throws if the program has none.
        /// </summary>
        private static int ScanStage(Experiment exper)
        {
            return exper.RunInfo.Program.Stages.IndexOf(exper.RunInfo.Program.Stages.First(x => x.StageType == RunStageType.ThermalCycling));
        }

        private IExperimentRunController Start(Experiment exper, out Thread runner, List<Exception> errors)
        {
            GenericInstrument instrument = _standIn.Connect();
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            // Waiting for more than one RawData entry means the run is already in its scanned
            // stage when the test acts; 30 s without data fails the test.
            Assert.True(StandInInstrument.WaitUntil(() => exper.RawData.Count > 1, 30000), "no fluorescence arrived");
            return controller;
        }

        [Fact]
        public void UserStopEndsTheRunAfterAWholeCycle()
        {
            Experiment exper = StandInInstrument.CreateRunExperiment(40);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = Start(exper, out runner, errors);

            controller.Stop(ExperimentStopReason.UserStop, false);
            Assert.True(runner.Join(20000), "the run did not stop");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.UserStop, controller.Context.StopReason);
            Assert.Equal(RunStatus.Stopped, exper.RunState);
            Assert.Equal("The run was stopped by the user.", exper.RunInfo.Message);
            // Fewer than 40 entries shows the stop came before the program's end.
            Assert.True(exper.RawData.Count < 40);
            Assert.True(StandInInstrument.WaitUntil(() => !_standIn.StandIn.IsRunning, 3000), "the instrument still runs");
            // Every entry must have a nonzero value in channel 0, so no cycle was recorded with
            // zeros.
            Assert.True(exper.RawData.All(x => x.Intensities[0].Any(v => v > 0)), "a cycle was left incomplete");
        }

        [Fact]
        public void AddAndRemoveACycle()
        {
            const int cycles = 10;
            Experiment exper = StandInInstrument.CreateRunExperiment(cycles);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = Start(exper, out runner, errors);
            int scan = ScanStage(exper);
            // After Start the current stage is the scanned one, so the cycle changes below apply
            // to it.
            Assert.Equal(scan, exper.RuntimeInfo.RunStage);

            // Two added and one removed leave a net of one: the stage goes from 10 to 11 cycles in
            // RunInfo.Program.
            controller.PlusCycle();
            controller.PlusCycle();
            controller.MinusCycle();
            Assert.Equal(cycles + 1, exper.RunInfo.Program.Stages[scan].CycleCount);

            Assert.True(runner.Join(60000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            // The run completes with 11 entries in the scan stage, one per cycle.
            Assert.Equal(cycles + 1, exper.RawData.Count(x => x.StageIndex == scan));
        }

        [Fact]
        public void SkipTheCurrentStageMovesTheInstrumentOn()
        {
            Experiment exper = StandInInstrument.CreateRunExperiment(6);
            // a long first hold, so the skip happens in it
            RunStage first = exper.Program.Stages[0];
            Assert.NotEqual(RunStageType.ThermalCycling, first.StageType);
            // Set before StartRun, so the long hold is part of the program the run sends.
            first.Steps[0].HoldingSeconds = 3000;
            GenericInstrument instrument = _standIn.Connect();
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            // Being in stage 0 for more than 2 seconds places the skip inside that long hold,
            // before the cycling stage begins.
            Assert.True(StandInInstrument.WaitUntil(() => controller.Context.IsRunning && exper.RuntimeInfo.RunStage == 0 && exper.RuntimeInfo.RunSeconds > 2, 20000), "the first stage did not start");
            controller.SkipCurrentRunStage();
            Assert.True(runner.Join(20000), "the run did not end after the skip");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            // All 6 cycles are still read, because the skip cut only the first stage.
            Assert.Equal(6, exper.RawData.Count(x => x.StageIndex == ScanStage(exper)));
        }

        [Fact]
        public void SkippingTheLastStageStopsTheRun()
        {
            Experiment exper = StandInInstrument.CreateRunExperiment(40);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = Start(exper, out runner, errors);
            // The scanned stage is the program's last, so the skip below leaves nothing more to
            // run.
            Assert.Equal(exper.RunInfo.Program.Stages.Count - 1, exper.RuntimeInfo.RunStage);

            controller.SkipCurrentRunStage();
            Assert.True(runner.Join(20000), "the run did not stop");
            Assert.Empty(errors);
            // Skipping the last stage ends the run as a user stop, not as a completed run.
            Assert.Equal(ExperimentStopReason.UserStop, controller.Context.StopReason);
            Assert.True(exper.RawData.Count < 40);
            Assert.True(StandInInstrument.WaitUntil(() => !_standIn.StandIn.IsRunning, 3000), "the instrument still runs");
        }

        [Fact]
        public void AFatalFaultStopsTheRunAndAWarningDoesNot()
        {
            Experiment exper = StandInInstrument.CreateRunExperiment(40);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = Start(exper, out runner, errors);

            // InstrumentTempSensor shows up in Context.Falt, but the run goes on.
            _standIn.StandIn.RequestFault(InstrumentFaltType.InstrumentTempSensor);
            Assert.True(StandInInstrument.WaitUntil(() => controller.Context.Falt == InstrumentFaltType.InstrumentTempSensor, 5000), "the warning was not seen");
            Assert.True(controller.Context.IsRunning);

            // ThermlConduction is fatal: the run ends with InstrumentFalt and the instrument
            // stops.
            _standIn.StandIn.RequestFault(InstrumentFaltType.ThermlConduction);
            Assert.True(runner.Join(20000), "the fault did not stop the run");
            Assert.Empty(errors);
            Assert.Equal(InstrumentFaltType.ThermlConduction, controller.Context.Falt);
            Assert.Equal(ExperimentStopReason.InstrumentFalt, controller.Context.StopReason);
            Assert.Equal("The run stopped because of an instrument fault.", exper.RunInfo.Message);
            Assert.True(StandInInstrument.WaitUntil(() => !_standIn.StandIn.IsRunning, 3000), "the instrument still runs");
        }

        [Fact]
        public void ARunTheInstrumentRefusesEndsAtOnce()
        {
            // Connects without Start, since this run never gets data.
            GenericInstrument instrument = _standIn.Connect();
            // drying keeps the instrument busy, so it refuses the run's set-up commands
            instrument.SendDry(() => { });
            Experiment exper = StandInInstrument.CreateRunExperiment(10);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            Assert.True(runner.Join(10000), "the run did not end");
            Assert.Empty(errors);
            // The refused set-up ends the run as Communication with no data, while the connection
            // stays open.
            Assert.Equal(ExperimentStopReason.Communication, controller.Context.StopReason);
            Assert.Equal(RunStatus.Stopped, exper.RunState);
            Assert.Empty(exper.RawData);
            Assert.True(instrument.IsConnected);
        }

        [Fact]
        public void SilenceFromTheInstrumentEndsTheRunAsDisconnected()
        {
            Experiment exper = StandInInstrument.CreateRunExperiment(40);
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = Start(exper, out runner, errors);

            // StandIn.Stop silences the instrument. The run then ends as Communication, the
            // instrument is marked disconnected, and the data read before the stop are kept.
            _standIn.StandIn.Stop();
            Assert.True(runner.Join(30000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Communication, controller.Context.StopReason);
            Assert.Equal("The run stopped: the connection to the instrument was lost.", exper.RunInfo.Message);
            Assert.False(_standIn.Instrument.IsConnected);
            Assert.True(exper.RawData.Count > 1);
        }
    }
}
