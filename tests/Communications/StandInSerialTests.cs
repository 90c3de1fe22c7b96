/*
 * Drives the serial connection against a simulated instrument across a pseudo-terminal pair and
 * checks replies and unsolicited notifications through PacketParser. Most tests build a
 * StandInLink, run protocols through Execute and poll notifications with Collect, whose list keeps
 * growing for the life of the link. StartRun prepares each run by sending the pre-run protocols,
 * then each stage, then StartRunProtocol. Two tests do without the link: one launches the
 * simulator as its own process, configured by arguments, an environment variable and standard
 * input, and one writes raw bytes through SerialLink to exercise the firmware upgrade handshake.
 */
namespace Qualero.LineGene.Tests.Communications
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Stubs.Instrument;
    using Xunit;

    /// <summary>
    /// The program's serial connection talking to the instrument stand-in over a socat
    /// pseudo-terminal pair.
    /// </summary>
    public class StandInSerialTests
    {
        /// <summary>
        /// Packet.Command is a byte, so the enum value is cast before comparing.
        /// </summary>
        private static bool IsCommand(Packet packet, ProtocolTypes command)
        {
            return packet.Command == (byte)command;
        }

        private static RunStageData Stage(byte index, RunMode mode, int cycles, params RunStep[] steps)
        {
            // Steps are added in argument order, and the assertions below read RunStep 1 as the
            // second step passed.
            RunStageData stage = new RunStageData { StageIndex = index, RunMode = mode, CycleCount = cycles };
            foreach (RunStep step in steps) stage.Steps.Add(step);
            return stage;
        }

        /// <summary>
        /// Two dyes on channels 1 and 2 each get one assay of the same detector. Well 0 gets the
        /// FAM assay and well 1 the VIC assay, and the experiment only feeds SendLightProtocol.
        /// </summary>
        private static Experiment TwoChannelExperiment()
        {
            Experiment exper = new Experiment(ExperimentType.Absolute, 4, PlateType.Pt96);
            Dye fam = new Dye("FAM", 1, true);
            Dye vic = new Dye("VIC", 2, true);
            exper.Dyes.Add(fam);
            exper.Dyes.Add(vic);
            Detector detector = new Detector { Name = "GeneA" };
            Assay a = detector.AddAssay("GeneA", fam);
            Assay b = detector.AddAssay("Control", vic);
            exper.Detectors.Add(detector);
            exper.Plate.Wells[0].AddAssayTask(a, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[1].AddAssayTask(b, AssayTaskType.Unknown, 0);
            return exper;
        }

        /// <summary>
        /// What ExperimentRunController sends before a run, then StartRun.
        /// </summary>
        private static void StartRun(StandInLink link, bool isCoverEnabled, params RunStageData[] stages)
        {
            Experiment exper = TwoChannelExperiment();
            link.Execute<StopRunProtocol>(null);
            link.Execute<ReadPMTInfoProtocol>(null);
            link.Execute<SendLightProtocol>(p => { p.PlateType = PlateType.Pt96; p.GainSetting = exper.GainSetting; p.Experiment = exper; p.RealGainType = GainType.ReferenceGain; });
            link.Execute<SetAlarmModeProtocol>(p => { p.IsAlarmEnabled = true; p.AlarmSeconds = 5; });
            link.Execute<SetCoverTempOrTubeVolumeProtocol>(p => { p.IsCoverEnabled = isCoverEnabled; p.CoverTemp = 105; p.TubeVolume = 20; });
            // One protocol instance is reused and its RunStage replaced before each Execute, so
            // the stages go out in argument order, all in fast mode.
            SendRunStageProtocol sendStage = link.Conn.CreateProtocol<SendRunStageProtocol>();
            foreach (RunStageData stage in stages)
            {
                sendStage.RunStage = stage;
                sendStage.IsFastMode = true;
                sendStage.Execute();
            }
            // StartRunProtocol comes last because it refuses to start with no stages loaded, as
            // SettingsDryingAndXAxisAdjustment shows.
            link.Execute<StartRunProtocol>(p => p.IsTubeMode = true);
        }

        [Fact]
        public void HandshakeSerialNumberChannelCountAndFeatures()
        {
            // WellCount 48 comes back as PlateType.Pt48, and Version comes back as
            // InstrumentVersion.
            using (StandInLink link = new StandInLink(new InstrumentSettings { SerialNo = "600123", Version = 4, WellCount = 48 }))
            {
                ConnectProtocol connect = link.Execute<ConnectProtocol>(null);
                Assert.Equal(4, connect.InstrumentVersion);
                Assert.Same(PlateType.Pt48, connect.PlateType);
                Assert.Equal(6, connect.ChannelCount);
                Assert.False(connect.IsNeedDry);
                Assert.Equal("600123", link.Execute<ReadSerialNoProtocol>(null).SerialNo);
                Assert.Equal(2, link.Execute<ReadPMTInfoProtocol>(null).PMTInfo.Count);
                // Three protocols ran here, so at least three packets must have been counted.
                Assert.True(link.Conn.ReceivedPacketCount >= 3);
            }
        }

        [Fact]
        public void ShortRunGivesRuntimeFluorescenceMeltAndRunEnd()
        {
            // TimeScale lets a run that reports at least two run minutes finish inside the 20 s
            // Collect below. OnlyListedWells with quantities for wells 0 and 1 leaves the other
            // wells, such as well 5, empty.
            InstrumentSettings settings = new InstrumentSettings { SerialNo = "400001", TimeScale = 100, OnlyListedWells = true };
            settings.Quantities[0] = 1e10;
            settings.Quantities[1] = 1e10;
            using (StandInLink link = new StandInLink(settings))
            {
                StartRun(link, true,
                    Stage(0, RunMode.Amplification, 3,
                        new RunStep { TargetTemp = 95, HoldingSeconds = 5 },
                        new RunStep { TargetTemp = 60, HoldingSeconds = 10, IsScan = true }),
                    Stage(1, RunMode.Melt, 1,
                        new RunStep { TargetTemp = 88, HoldingSeconds = 2, IsScan = true, IsDissociation = true, StepTemp = 4, ExtionTargetTemp = 76 }));

                // Collects until the run-end notification arrives or 20 s pass; Single then fails
                // if none or several came.
                List<Packet> packets = link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.TestFinishedNotify)), 20000);
                InstrumentFeature feature = new InstrumentFeature(4, PlateType.Pt96, 4);

                Packet end = packets.Single(p => IsCommand(p, ProtocolTypes.TestFinishedNotify));
                // A run end carries '0' here, whereas the dry end in
                // SettingsDryingAndXAxisAdjustment carries 0x31 in Body[1].
                Assert.Equal('0', PacketParser.ParseDryOrRunEnd(end));

                List<RuntimeInfo> runtimes = packets.Where(p => IsCommand(p, ProtocolTypes.ControlState)).Select(p => PacketParser.ParseRuntimeInfo(p, feature)).ToList();
                // The first report comes before any stage, so its target is 0, and the cover was
                // enabled by StartRun(link, true).
                Assert.Equal(0, runtimes[0].TargetTemp);
                Assert.Equal(1, runtimes[0].CoverState);
                // At the start of the 95 step the full 5 s hold is still left, and CycleCount is
                // the stage's 3.
                Assert.Contains(runtimes, r => r.RunStage == 0 && r.TargetTemp == 95 && r.CycleCount == 3 && r.RunStepLeaveSeconds == 5);
                // RunCycle is zero-based: cycle 2 is the third of three, seen here at its scan
                // step 1 at 60.
                Assert.Contains(runtimes, r => r.RunStage == 0 && r.RunStep == 1 && r.RunCycle == 2 && r.TargetTemp == 60);
                // The melt stage first goes to ExtionTargetTemp, 76, not to the step's TargetTemp
                // of 88.
                Assert.Contains(runtimes, r => r.RunStage == 1 && r.TargetTemp == 76);
                Assert.All(runtimes, r => Assert.InRange(r.RealTemp, 20, 100));

                List<FluorescenceInfo> flrs = packets.Where(p => IsCommand(p, ProtocolTypes.Fluorescence)).Select(p => PacketParser.ParseFluorescence(p, feature)).ToList();
                List<FluorescenceInfo> amplification = flrs.Where(x => x.Stage == 0).ToList();
                // Only the scan step reads, once per cycle and channel: 3 cycles × 2 dyes = 6
                // packets, ordered by cycle first, with zero-based numbers.
                Assert.Equal(new string[] { "0/0", "0/1", "1/0", "1/1", "2/0", "2/1" }, amplification.Select(x => x.Cycle + "/" + x.Channel).ToArray());
                Assert.All(amplification, x => Assert.Equal(AppConsts.RawFlrCount, x.Flrs[0].Length));
                // Precision 1 rounds both values to one decimal place before comparing them.
                Assert.All(amplification, x => Assert.Equal(60, x.Temp, 1));
                // well 0 holds 1e10 copies and rises within three cycles; well 5 is empty and flat
                double[] loaded = amplification.Where(x => x.Channel == 0).Select(x => x.Flrs[0].Average()).ToArray();
                double[] empty = amplification.Where(x => x.Channel == 0).Select(x => x.Flrs[5].Average()).ToArray();
                Assert.True(loaded[2] > loaded[0] + 1000, string.Join(",", loaded));
                Assert.True(Math.Abs(empty[2] - empty[0]) < 50, string.Join(",", empty));

                List<FluorescenceInfo> melt = flrs.Where(x => x.Stage == 1 && x.Channel == 0).ToList();
                // Going from 76 to 88 in StepTemp steps of 4 gives 76, 80, 84, 88, so there are
                // four reads on channel 0, all in the only cycle, 0.
                Assert.Equal(new double[] { 76, 80, 84, 88 }, melt.Select(x => Math.Round(x.Temp)).ToArray());
                Assert.All(melt, x => Assert.Equal(0, x.Cycle));
                // Well 0's signal must drop by more than 5000 between the first and the last melt
                // read.
                Assert.True(melt[0].Flrs[0].Average() > melt[3].Flrs[0].Average() + 5000);

                Assert.False(link.Instrument.IsRunning);
                // RunMinutes counts simulated time, which is why it reaches 2 though the test runs
                // for seconds.
                Assert.True(link.Execute<ReadRunTimeProtocol>(null).RunMinutes >= 2);
            }
        }

        [Fact]
        public void AddRemoveCycleSkipStageAndStopAreHonoured()
        {
            using (StandInLink link = new StandInLink(new InstrumentSettings { TimeScale = 60 }))
            {
                // The 40 cycles leave room for the cycle changes. The second stage holds for
                // int.MaxValue seconds, so only StopRunProtocol can end the run.
                StartRun(link, false,
                    Stage(0, RunMode.Amplification, 40,
                        new RunStep { TargetTemp = 95, HoldingSeconds = 10 },
                        new RunStep { TargetTemp = 60, HoldingSeconds = 20, IsScan = true }),
                    Stage(1, RunMode.Uninterruptable, 1, new RunStep { TargetTemp = 40, HoldingSeconds = int.MaxValue }));
                // Waits for the first reading so the run is inside stage 0 before it is changed.
                link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.Fluorescence)), 10000);

                link.Execute<PlusAndMinusCycleProtocol>(p => p.IsPlusCycle = true);
                Assert.Contains(link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.ControlState) && PacketParser.ParseRuntimeInfo(p, null).CycleCount == 41), 5000),
                    p => IsCommand(p, ProtocolTypes.ControlState) && PacketParser.ParseRuntimeInfo(p, null).CycleCount == 41);
                // Two decrements from 41 give 39.
                link.Execute<PlusAndMinusCycleProtocol>(p => p.IsPlusCycle = false);
                link.Execute<PlusAndMinusCycleProtocol>(p => p.IsPlusCycle = false);
                Assert.Contains(link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.ControlState) && PacketParser.ParseRuntimeInfo(p, null).CycleCount == 39), 5000),
                    p => IsCommand(p, ProtocolTypes.ControlState) && PacketParser.ParseRuntimeInfo(p, null).CycleCount == 39);

                // Skipping stage 0 must show up as RunStage 1 in a later report.
                link.Execute<SkipCurrentRunStageProtocol>(null);
                Assert.Contains(link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.ControlState) && PacketParser.ParseRuntimeInfo(p, null).RunStage == 1), 5000),
                    p => IsCommand(p, ProtocolTypes.ControlState) && PacketParser.ParseRuntimeInfo(p, null).RunStage == 1);

                link.Execute<StopRunProtocol>(null);
                Assert.False(link.Instrument.IsRunning);
                // Collect returns everything received since the link was made. Equal counts across
                // the next 700 ms therefore mean no packet at all arrived after the stop, and no
                // run-end notice either.
                int before = link.Collect(x => false, 300).Count;
                List<Packet> after = link.Collect(x => false, 700);
                Assert.Equal(before, after.Count);
                Assert.DoesNotContain(after, p => IsCommand(p, ProtocolTypes.TestFinishedNotify));
                // a finished run refuses cycle changes
                Assert.Throws<CommunicationException>(() => link.Execute<PlusAndMinusCycleProtocol>(p => p.IsPlusCycle = true));
            }
        }

        [Fact]
        public void SettingsDryingAndXAxisAdjustment()
        {
            // IsNeedDry starts the instrument in the need-dry state that ConnectProtocol reports.
            using (StandInLink link = new StandInLink(new InstrumentSettings { SerialNo = "200001", TimeScale = 200, IsNeedDry = true }))
            {
                link.Execute<SetSerialNoProtocol>(p => p.SerialNo = "200999");
                Assert.Equal("200999", link.Execute<ReadSerialNoProtocol>(null).SerialNo);

                PMTInfoCollection pmt = new PMTInfoCollection();
                pmt.Add(new PMTInfo { Sensitivity = 150 });
                link.Execute<SetPMTInfoProtocol>(p => p.PMTInfo = pmt);
                Assert.Equal(150, link.Execute<ReadPMTInfoProtocol>(null).PMTInfo.Single().Sensitivity);

                // The gains and coefficients for two channels are only checked to be accepted, and
                // so is AdjustYAxis below.
                link.Execute<SetChannelGainProtocol>(p => p.Gains = new byte[] { 3, 5 });
                link.Execute<SetChannelCoffProtocol>(p => p.coff = new ushort[] { 100, 120 });
                link.Execute<ClearRunTimeProtocol>(null);
                Assert.Equal(0, link.Execute<ReadRunTimeProtocol>(null).RunMinutes);
                link.Execute<AdjustYAxisProtocol>(null);
                // nothing to run yet
                Assert.Throws<CommunicationException>(() => link.Execute<StartRunProtocol>(null));

                // Eight flags with only the second set: the origin result keeps the unselected
                // first channel at 0 and gives the selected one 110.
                link.Execute<AdjustXAxisProtocol>(p => p.ChannelSelected = new bool[] { false, true, false, false, false, false, false, false });
                Packet v = link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.ResultOfAdjustmentXAxis)), 5000).First(p => IsCommand(p, ProtocolTypes.ResultOfAdjustmentXAxis));
                int[,] origin = PacketParser.ParseOriginInfo(v);
                Assert.Equal(0, origin[0, 0]);
                Assert.Equal(110, origin[1, 0]);

                // Need-dry stays set until SendDry has run and its TestFinishedNotify has arrived;
                // Connect then reports it cleared.
                Assert.True(link.Execute<ConnectProtocol>(null).IsNeedDry);
                link.Execute<SendDryProtocol>(null);
                Packet dryEnd = link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.TestFinishedNotify)), 5000).First(p => IsCommand(p, ProtocolTypes.TestFinishedNotify));
                Assert.Equal(0x31, dryEnd.Body[1]);
                Assert.False(link.Execute<ConnectProtocol>(null).IsNeedDry);
            }
        }

        [Fact]
        public void FaultPacketOnRequest()
        {
            using (StandInLink link = new StandInLink(new InstrumentSettings()))
            {
                // The fault is sent unprompted, with no protocol executed, and parses back to the
                // requested type.
                link.Instrument.RequestFault(InstrumentFaltType.HeatModuleHighTempProtection);
                Packet fault = link.Collect(x => x.Any(p => IsCommand(p, ProtocolTypes.InstrumentFalt)), 5000).First(p => IsCommand(p, ProtocolTypes.InstrumentFalt));
                Assert.Equal(InstrumentFaltType.HeatModuleHighTempProtection, PacketParser.ParseInstrumentFalt(fault));
            }
        }

        [Fact]
        public void StandInProgramTakesItsPortFromTheEnvironmentAndFaultsFromStandardInput()
        {
            using (PtyPair pty = new PtyPair())
            {
                // CodeBase: the test runner may load a shadow copy without the assemblies beside it
                string exe = new Uri(typeof(SimulatedInstrument).Assembly.CodeBase).LocalPath;
                // The Mono.Runtime type exists only under Mono, where the assembly must be
                // launched through the mono command with its quoted path as the first argument.
                bool onMono = Type.GetType("Mono.Runtime") != null;
                ProcessStartInfo start = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + "--serial 200777 --channels 0 --need-dry");
                start.UseShellExecute = false;
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                // The program finds its port in the variable named by
                // InstrumentSettings.PortVariable, which is set here to the instrument's side.
                start.EnvironmentVariables[InstrumentSettings.PortVariable] = pty.PortB;
                using (Process process = Process.Start(start))
                {
                    SerialConnection conn = new SerialConnection();
                    try
                    {
                        // The first output line must announce the port within 10 s. Otherwise the
                        // process is killed and the test fails with its error output.
                        System.Threading.Tasks.Task<string> firstLine = process.StandardOutput.ReadLineAsync();
                        if (!firstLine.Wait(10000) || firstLine.Result == null || !firstLine.Result.Contains("listening on " + pty.PortB))
                        {
                            if (!process.HasExited) process.Kill();
                            Assert.True(false, exe + " did not start: " + process.StandardError.ReadToEnd());
                        }
                        ConnectionFactory.Connect(InstrumentAddress.CreateSerialAddress(pty.PortA), conn);
                        ConnectProtocol connect = conn.CreateProtocol<ConnectProtocol>();
                        connect.Execute();
                        // --channels 0 and --need-dry come back through ConnectProtocol, and
                        // --serial comes back through ReadSerialNoProtocol.
                        Assert.Equal(0, connect.ChannelCount);
                        Assert.True(connect.IsNeedDry);
                        ReadSerialNoProtocol serial = conn.CreateProtocol<ReadSerialNoProtocol>();
                        serial.Execute();
                        Assert.Equal("200777", serial.SerialNo);

                        // A "fault" line naming a fault type on standard input makes the program
                        // send that fault; the loop below polls every 20 ms for up to 5 s.
                        process.StandardInput.WriteLine("fault ThermlConduction");
                        process.StandardInput.Flush();
                        Packet fault = null;
                        int deadline = Environment.TickCount + 5000;
                        while (fault == null && Environment.TickCount < deadline)
                        {
                            fault = conn.ReadReceivedPackets(p => IsCommand(p, ProtocolTypes.InstrumentFalt), false).FirstOrDefault();
                            Thread.Sleep(20);
                        }
                        Assert.NotNull(fault);
                        Assert.Equal(InstrumentFaltType.ThermlConduction, PacketParser.ParseInstrumentFalt(fault));

                        // "quit" must end the process within 5 s with exit code 0.
                        process.StandardInput.WriteLine("quit");
                        process.StandardInput.Flush();
                        Assert.True(process.WaitForExit(5000));
                        Assert.Equal(0, process.ExitCode);
                    }
                    finally
                    {
                        // Runs even after a failed assertion, so the port is closed and the
                        // process does not outlive the test.
                        conn.Close();
                        if (!process.HasExited) process.Kill();
                    }
                }
            }
        }

        [Fact]
        public void FirmwareUpgradeHeaderIsEchoedAndTheFileTakenIn()
        {
            // Runs once with a faithful echo and once with IsBadUpgradeEcho, where the 10 echoed
            // bytes must differ from the header.
            foreach (bool badEcho in new bool[] { false, true })
            {
                using (PtyPair pty = new PtyPair())
                using (SimulatedInstrument instrument = new SimulatedInstrument(new InstrumentSettings { PortName = pty.PortB, IsBadUpgradeEcho = badEcho }))
                using (SerialLink link = new SerialLink(pty.PortA))
                {
                    instrument.Start();
                    link.Open();
                    // "Upgrade" and the length 1234 as base-100 digits 0, 12, 34, as FirmwareUpgradeService sends them
                    byte[] header = System.Text.Encoding.ASCII.GetBytes("Upgrade").Concat(new byte[] { 0, 12, 34 }).ToArray();
                    // The header arrives in two writes 100 ms apart, so the instrument has to join
                    // a header split across reads.
                    link.Write(header, 0, 7);
                    Thread.Sleep(100);
                    link.Write(header, 7, 3);
                    List<byte> echo = new List<byte>();
                    byte[] buffer = new byte[64];
                    int deadline = Environment.TickCount + 3000;
                    // Reads with a 100 ms timeout until 10 bytes arrive or 3 s pass; Take keeps
                    // only the count that Read returned.
                    while (echo.Count < 10 && Environment.TickCount < deadline)
                        echo.AddRange(buffer.Take(link.Read(buffer, 0, buffer.Length, 100)));
                    Assert.Equal(10, echo.Count);
                    Assert.Equal(!badEcho, header.SequenceEqual(echo));

                    // 1234 bytes, the length declared in the header, are sent in writes of 400 and
                    // 834, and both echo cases must take in all of them.
                    byte[] firmware = new byte[1234];
                    link.Write(firmware, 0, 400);
                    link.Write(firmware, 400, 834);
                    deadline = Environment.TickCount + 3000;
                    while (instrument.FirmwareBytesReceived < 1234 && Environment.TickCount < deadline)
                        Thread.Sleep(20);
                    Assert.Equal(1234, instrument.FirmwareBytesReceived);
                }
            }
        }
    }
}
