/*
 * Round-trips every data-carrying protocol message and notification. Each value is written into a
 * packet, parsed back and compared with what was sent. RequestRoundTrip uses BaseProtocol.Create
 * to build the receiving side from the command byte, as the instrument would. ReplyRoundTrip lets
 * a fresh protocol of the same type parse the reply, as the program would. The last test checks
 * that refused, short or mismatched replies throw.
 */
namespace Qualero.LineGene.Tests.Communications
{
    using System;
    using System.Linq;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// Every request and reply that carries data reads back what was written, as the instrument
    /// (request) and the program (reply) see it; so do the instrument's notification packets.
    /// </summary>
    public class ProtocolRoundTripTests
    {
        private static T RequestRoundTrip<T>(T sent) where T : BaseProtocol
        {
            Packet packet = sent.CreateRequestPacket();
            // Create must map the command byte back to the same protocol type. IsType checks this
            // before the cast.
            BaseProtocol received = BaseProtocol.Create(packet.Command);
            Assert.IsType<T>(received);
            received.ParseRequest(packet);
            return (T)received;
        }

        private static T ReplyRoundTrip<T>(T answered) where T : BaseProtocol, new()
        {
            T waiting = new T();
            waiting.ParseReply(answered.CreateReplyPacket());
            return waiting;
        }

        [Fact]
        public void HandshakeSerialNumberRunTimeAndPmtRepliesRoundTrip()
        {
            // Every reply field is set to a value other than its default, so a field that is
            // dropped shows up.
            ConnectProtocol connect = ReplyRoundTrip(new ConnectProtocol { InstrumentVersion = 4, PlateType = PlateType.Pt48, ChannelCount = 6, IsNeedDry = true });
            Assert.Equal(4, connect.InstrumentVersion);
            Assert.Same(PlateType.Pt48, connect.PlateType);
            Assert.Equal(6, connect.ChannelCount);
            Assert.True(connect.IsNeedDry);

            Assert.Equal("600123", ReplyRoundTrip(new ReadSerialNoProtocol { SerialNo = "600123" }).SerialNo);
            Assert.Equal(123456, ReplyRoundTrip(new ReadRunTimeProtocol { RunMinutes = 123456 }).RunMinutes);

            PMTInfoCollection pmt = new PMTInfoCollection();
            pmt.Add(new PMTInfo { Sensitivity = 95 });
            pmt.Add(new PMTInfo { Sensitivity = 480 });
            ReadPMTInfoProtocol readPmt = ReplyRoundTrip(new ReadPMTInfoProtocol { PMTInfo = pmt });
            // The sensitivities come back in the order they were added.
            Assert.Equal(new int[] { 95, 480 }, readPmt.PMTInfo.Select(x => x.Sensitivity).ToArray());
        }

        [Fact]
        public void SettingRequestsRoundTrip()
        {
            Assert.Equal("811111", RequestRoundTrip(new SetSerialNoProtocol { SerialNo = "811111" }).SerialNo);
            Assert.Same(PlateType.Pt16, RequestRoundTrip(new ReadPMTInfoProtocol { PlateType = PlateType.Pt16 }).PlateType);
            // With no plate type set, the request carries none, and the parsed PlateType stays
            // null.
            Assert.Null(RequestRoundTrip(new ReadPMTInfoProtocol()).PlateType);

            PMTInfoCollection pmt = new PMTInfoCollection();
            pmt.Add(new PMTInfo { Sensitivity = 150 });
            SetPMTInfoProtocol setPmt = RequestRoundTrip(new SetPMTInfoProtocol { PlateType = PlateType.Pt96, PMTInfo = pmt });
            Assert.Same(PlateType.Pt96, setPmt.PlateType);
            Assert.Equal(150, setPmt.PMTInfo.Single().Sensitivity);

            Assert.Equal(new byte[] { 1, 4, 9 }, RequestRoundTrip(new SetChannelGainProtocol { Gains = new byte[] { 1, 4, 9 } }).Gains);
            // 65535 is the ushort maximum, so full-range values survive.
            Assert.Equal(new ushort[] { 1, 999, 65535 }, RequestRoundTrip(new SetChannelCoffProtocol { coff = new ushort[] { 1, 999, 65535 } }).coff);

            bool[] selected = new bool[] { true, false, false, true, false, false, false, true };
            // Eight flags with a mix of true and false, so the position of each flag is checked.
            Assert.Equal(selected, RequestRoundTrip(new AdjustXAxisProtocol { ChannelSelected = selected }).ChannelSelected);

            SetAlarmModeProtocol alarm = RequestRoundTrip(new SetAlarmModeProtocol { IsAlarmEnabled = true, AlarmSeconds = 30 });
            Assert.True(alarm.IsAlarmEnabled);
            Assert.Equal(30, alarm.AlarmSeconds);

            SetCoverTempOrTubeVolumeProtocol cover = RequestRoundTrip(new SetCoverTempOrTubeVolumeProtocol { IsCoverEnabled = true, CoverTemp = 105.5, TubeVolume = 25.5 });
            Assert.True(cover.IsCoverEnabled);
            // Temperatures and volumes are compared to 2 and 1 decimals, not exactly.
            Assert.Equal(105.5, cover.CoverTemp, 2);
            Assert.Equal(25.5, cover.TubeVolume, 1);

            // Each boolean request is sent both ways, so a field stuck at one value would fail.
            Assert.True(RequestRoundTrip(new StartRunProtocol { IsTubeMode = true }).IsTubeMode);
            Assert.False(RequestRoundTrip(new StartRunProtocol { IsTubeMode = false }).IsTubeMode);
            Assert.True(RequestRoundTrip(new PlusAndMinusCycleProtocol { IsPlusCycle = true }).IsPlusCycle);
            Assert.False(RequestRoundTrip(new PlusAndMinusCycleProtocol { IsPlusCycle = false }).IsPlusCycle);
        }

        [Fact]
        public void RunStageAndLightRequestsRoundTrip()
        {
            RunStageData stage = new RunStageData { StageIndex = 2, RunMode = RunMode.Melt, CycleCount = 1 };
            // The first step sets the melt options and leaves ExtionBeginCycle unset. The second
            // does the reverse. This checks that optional values present on one step stay null on
            // the other.
            stage.Steps.Add(new RunStep { TargetTemp = 95, HoldingSeconds = 5, IsDissociation = true, IsScan = true, StepTemp = 0.5, ExtionTargetTemp = 60.25, RampRate = 0.1 });
            stage.Steps.Add(new RunStep { TargetTemp = 40, HoldingSeconds = int.MaxValue, ExtionBeginCycle = 10 });
            SendRunStageProtocol sentStage = RequestRoundTrip(new SendRunStageProtocol { RunStage = stage, IsFastMode = true });
            IRunStage01 got = sentStage.RunStage;
            Assert.True(sentStage.IsFastMode);
            Assert.Equal(2, got.StageIndex);
            Assert.Equal(RunMode.Melt, got.RunMode);
            Assert.Equal(1, got.CycleCount);
            Assert.Equal(2, got.Steps.Count);
            RunStep melt = got.Steps[0];
            Assert.True(melt.IsDissociation && melt.IsScan);
            Assert.Equal(95, melt.TargetTemp, 2);
            Assert.Equal(0.5, melt.StepTemp.Value, 2);
            Assert.Equal(60.25, melt.ExtionTargetTemp.Value, 2);
            Assert.Equal(0.1, melt.RampRate, 2);
            Assert.Null(melt.ExtionBeginCycle);
            RunStep hold = got.Steps[1];
            // int.MaxValue as the holding time must survive unchanged.
            Assert.Equal(int.MaxValue, hold.HoldingSeconds);
            Assert.False(hold.IsScan);
            Assert.Null(hold.StepTemp);
            Assert.Equal(10, hold.ExtionBeginCycle.Value);

            Experiment exper = new Experiment(ExperimentType.Absolute, 4, PlateType.Pt96);
            Dye fam = new Dye("FAM", 1, true);
            // FAM is created with 1 and ROX with 4. They are used as the assay dye and the passive
            // reference below.
            Dye rox = new Dye("ROX", 4, true);
            exper.Dyes.Add(fam);
            exper.Dyes.Add(rox);
            Detector detector = new Detector { Name = "GeneA" };
            Assay assay = detector.AddAssay("GeneA", fam);
            exper.Detectors.Add(detector);
            exper.Plate.Wells[0].AddAssayTask(assay, AssayTaskType.Unknown, 0);
            exper.Properties.PassiveReferenceDyeName = "ROX";
            exper.Calibration.Gain.Gains = new byte[] { 5, 4, 3, 2, 1, 0, 7, 6 };
            exper.GainSetting.GainZoom = 1.75;

            SendLightProtocol light = RequestRoundTrip(new SendLightProtocol
            {
                PlateType = PlateType.Pt96,
                Experiment = exper,
                GainSetting = exper.GainSetting,
                RealGainType = GainType.PerChannelIndepence,
            });
            Assert.Same(PlateType.Pt96, light.PlateType);
            Assert.Equal(GainType.PerChannelIndepence, light.RealGainType);
            Assert.Equal(1.75, light.GainSetting.GainZoom, 2);
            // The sampled channels are 0 and 3, one less than the numbers the FAM and ROX dyes
            // were created with.
            Assert.Equal(new byte[] { 0, 3 }, light.SampledChannels);
            // Eight gains from the calibration come back in the same order.
            Assert.Equal(new byte[] { 5, 4, 3, 2, 1, 0, 7, 6 }, light.ChannelGains);
        }

        [Fact]
        public void NotificationPacketsRoundTrip()
        {
            RuntimeInfo runtime = new RuntimeInfo { RunStage = 1, RunStep = 2, RunCycle = 33, CycleCount = 40, TargetTemp = 95, RealTemp = 94.37, CoverTemp = 104.9, CoverState = 2, RunStepLeaveSeconds = 12 };
            RuntimeInfo runtimeBack = PacketParser.ParseRuntimeInfo(PacketBuilder.BuildRuntimeInfo(runtime), null);
            // Runtime info is compared through ToString, and CoverState separately.
            Assert.Equal(runtime.ToString(), runtimeBack.ToString());
            Assert.Equal(2, runtimeBack.CoverState);

            FluorescenceInfo flr = new FluorescenceInfo { Stage = 1, Cycle = 7, Channel = 3, Gain = 5, Temp = 60.01, ChannelTemp = 60.5, k = 1.2345 };
            // Sixteen wells of four values each. The last two values, 65535 and 70000, test the
            // top of the range.
            flr.Flrs = Enumerable.Range(0, 16).Select(w => new double[] { w, 1000 + w, 65535, 70000 }).ToArray();
            // Both instrument versions are round-tripped with the same data.
            foreach (int version in new int[] { 4, 2 })
            {
                InstrumentFeature feature = new InstrumentFeature(version, PlateType.Pt16, 4);
                FluorescenceInfo back = PacketParser.ParseFluorescence(PacketBuilder.BuildFluorescence(flr, feature), feature);
                Assert.Equal(new object[] { (byte)1, 7, 3, (byte)5 }, new object[] { back.Stage, back.Cycle, back.Channel, back.Gain });
                Assert.Equal(60.01, back.Temp, 2);
                Assert.Equal(60.5, back.ChannelTemp, 2);
                // 70000 comes back as 65535: values above that are clamped.
                Assert.Equal(new double[] { 15, 1015, 65535, 65535 }, back.Flrs[15]);
                // only the 2014 machine type (version 2) sends k
                Assert.Equal(version == 2 ? 1.2345 : 1.0, back.k, 4);
            }
            // A packet built without a feature fails to parse against a feature for a 96-well
            // plate.
            Assert.Throws<CommunicationException>(() => PacketParser.ParseFluorescence(
                PacketBuilder.BuildFluorescence(flr, null), new InstrumentFeature(4, PlateType.Pt96, 4)));

            Assert.Equal('0', PacketParser.ParseDryOrRunEnd(PacketBuilder.BuildDryOrRunEnd('0')));
            Packet dryEnd = PacketBuilder.BuildDryOrRunEnd('1');
            // The end code '1' sits in the body as the ASCII byte 0x31.
            Assert.Equal(0x31, dryEnd.Body[1]);
            Assert.Equal(InstrumentFaltType.ThermlConduction, PacketParser.ParseInstrumentFalt(PacketBuilder.BuildInstrumentFalt(InstrumentFaltType.ThermlConduction)));

            int[,] origin = new int[,] { { 1, 2, 3 }, { -4, 5, 600000 } };
            // Negative values and values above 65535 survive in the origin table.
            Assert.Equal(origin, PacketParser.ParseOriginInfo(PacketBuilder.BuildOriginInfo(origin)));
        }

        [Fact]
        public void RefusedShortOrMismatchedRepliesThrow()
        {
            // A busy error reply makes ParseReply throw.
            Assert.Throws<CommunicationException>(() => new StartRunProtocol().ParseReply(BaseProtocol.CreateErrorReplyPacket((byte)ProtocolTypes.StartRun, BaseProtocol.ReplyBusy)));
            // A reply body of only three bytes is too short for the run time.
            Assert.Throws<CommunicationException>(() => new ReadRunTimeProtocol().ParseReply(new Packet(ProtocolTypes.ReadRunTime, new byte[] { 0, 1, 2 })));
            // A reply for a different command is refused.
            Assert.Throws<CommunicationException>(() => new ReadRunTimeProtocol().ParseReply(new ReadSerialNoProtocol { SerialNo = "1" }.CreateReplyPacket()));
            // A fault packet is not taken for runtime info.
            Assert.Throws<CommunicationException>(() => PacketParser.ParseRuntimeInfo(PacketBuilder.BuildInstrumentFalt(InstrumentFaltType.None), null));
            // A protocol created with new instead of through a connection cannot Execute.
            Assert.Throws<InvalidOperationException>(() => new StopRunProtocol().Execute());
            // Create returns null for ControlState, although packets with that command are framed
            // normally.
            Assert.Null(BaseProtocol.Create((byte)ProtocolTypes.ControlState));
        }
    }
}
