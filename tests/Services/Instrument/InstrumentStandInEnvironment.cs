namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Services.Impl;
    using Qualero.LineGene.Stubs.Instrument;
    using Qualero.LineGene.Tests.Communications;
    using Xunit;

    /// <summary>
    /// One socat pseudo-terminal pair with the instrument stand-in on one end (PortB); the program
    /// connects to PortA as the connect window does (GenericInstrument, set as PcrInstrument.Current).
    /// Dispose closes the program's side, stops the stand-in and kills socat.
    /// </summary>
    internal sealed class StandInInstrument : IDisposable
    {
        public StandInInstrument(InstrumentSettings settings, bool start = true)
        {
            ServicesFixture.EnsureStarted();
            Settings = settings;
            Pty = new PtyPair();
            settings.PortName = Pty.PortB;
            if (start)
                StartStandIn();
        }

        public InstrumentSettings Settings { get; private set; }

        public PtyPair Pty { get; private set; }

        public SimulatedInstrument StandIn { get; private set; }

        public GenericInstrument Instrument { get; private set; }

        public void StartStandIn()
        {
            StandIn = new SimulatedInstrument(Settings);
            StandIn.Start();
        }

        /// <summary>
        /// Connects as the program does and makes it the current instrument.
        /// </summary>
        public GenericInstrument Connect()
        {
            Instrument = new GenericInstrument();
            Assert.True(Instrument.Connect(InstrumentAddress.CreateSerialAddress(Pty.PortA)));
            PcrInstrument.Current = Instrument;
            return Instrument;
        }

        public void Dispose()
        {
            try
            {
                if (Instrument != null)
                    Instrument.Close();
            }
            catch (Exception)
            {
            }
            if (StandIn != null)
                StandIn.Stop();
            Pty.Dispose();
            if (PcrInstrument.Current == Instrument)
                PcrInstrument.Current = null;
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMillseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMillseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// An absolute experiment made through the editor: standards 1e7 and 1e5 copies and one
        /// unknown, FAM only, one thermal cycling stage of the given cycle count.
        /// </summary>
        public static Experiment CreateRunExperiment(int cycles)
        {
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            exper.Properties.Name = "run-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assay assay = exper.Detectors[0].Assays[0];
            exper.Plate.Wells[0].SampleId = "S1";
            exper.Plate.Wells[0].AddAssayTask(assay, AssayTaskType.Standard, 1e7);
            exper.Plate.Wells[2].SampleId = "S2";
            exper.Plate.Wells[2].AddAssayTask(assay, AssayTaskType.Standard, 1e5);
            exper.Plate.Wells[1].SampleId = "U1";
            exper.Plate.Wells[1].AddAssayTask(assay, AssayTaskType.Unknown, 0);
            exper.Program.Stages.First(x => x.StageType == RunStageType.ThermalCycling).CycleCount = cycles;
            return exper;
        }

        /// <summary>
        /// What the run command does: CreateController(exper), PrepareRunAndValidate, then Run() on a
        /// worker thread.
        /// </summary>
        public static IExperimentRunController StartRun(IInstrument instrument, Experiment exper, out Thread runner, List<Exception> errors)
        {
            // as the run command: the controller (and its context) first, then validation with the
            // context's instrument, then Run on a worker
            IExperimentRunController controller = instrument.CreateController(exper);
            PrepareRunResult prepared = exper.PrepareRunAndValidate(controller.Context.Instrument);
            Assert.True(prepared.CanRun, prepared.Messages == null ? "" : string.Join("; ", prepared.Messages));
            runner = new Thread(() =>
            {
                try
                {
                    controller.Run();
                }
                catch (Exception ex)
                {
                    lock (errors)
                        errors.Add(ex);
                }
            });
            runner.IsBackground = true;
            runner.Start();
            return controller;
        }
    }
}
