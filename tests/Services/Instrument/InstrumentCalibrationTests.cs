namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Services.Impl;
    using Qualero.LineGene.Stubs.Instrument;
    using Xunit;

    /// <summary>
    /// Job 6: calibration runs (made by the editor's factories) end with their results saved for
    /// the instrument's serial number. Each test uses its own serial number, so no normal run of
    /// another test picks up these calibrations.
    /// </summary>
    [Collection("CalculateConfig")]
    public class InstrumentCalibrationTests : IDisposable
    {
        /// <summary>
        /// Set by Run or by a test itself; a later assignment replaces the earlier instance without
        /// disposing it.
        /// </summary>
        private StandInInstrument _standIn;

        public InstrumentCalibrationTests()
        {
            ServicesFixture.EnsureStarted();
        }

        public void Dispose()
        {
            if (_standIn != null)
                _standIn.Dispose();
        }

        private static string NewSerialNo()
        {
            // Random.Next excludes its upper bound, so serials range from "410000" to "499998".
            return "4" + new Random().Next(10000, 99999).ToString();
        }

        private Experiment Run(string serialNo, Experiment exper, int timeScale)
        {
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = serialNo, TimeScale = timeScale, OnlyListedWells = true });
            GenericInstrument instrument = _standIn.Connect();
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            // Join waits at most 60000 ms, so a run that hangs fails the test instead of blocking
            // it.
            Assert.True(runner.Join(60000), "the run did not end");
            // Exceptions reported during the run land in the list handed to StartRun, which must
            // stay empty.
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            Assert.Equal(serialNo, exper.RunInfo.SerialNo);
            return exper;
        }

        private static Assay AddDetector(Experiment exper, int channel)
        {
            // Takes the first dye on the given channel; First throws InvalidOperationException
            // when no dye uses that channel.
            Dye dye = exper.Dyes.First(x => x.Channel == channel);
            var detector = new Detector { Name = "F" + channel };
            Assay assay = detector.AddAssay("F" + channel, dye);
            exper.Detectors.Add(detector);
            return assay;
        }

        [Fact]
        public void BaselineMeasurementSavesTheBaseline()
        {
            string serialNo = NewSerialNo();
            Experiment exper = ExperimentEditor.CreateBaselineMeasurementExperiment(PlateType.Pt96);
            // A fresh serial number has no baseline file until this run saves one.
            Assert.False(AppHelper.ConfigFile.GetBaselineFile(serialNo).Exists());
            Run(serialNo, exper, 400);
            Assert.Equal(5, exper.RawData.Count);

            var file = AppHelper.ConfigFile.GetBaselineFile(serialNo);
            Assert.True(file.Exists());
            ModelFile2Data<CaliBackground> data = file.Load();
            Assert.Equal(serialNo, data.Properties.Get("SerialNo"));
            CaliBackground baseline = data.Model;
            Assert.Equal(96, baseline.WellCount);
            // Expected value: the mean of the five frames for channel 0 at well 10, compared with
            // three decimal places of precision.
            double expected = exper.RawData.Sum(x => x.Intensities[0][10]) / 5;
            Assert.True(expected > 100);
            Assert.Equal(expected, baseline.GetIntensity(10, 0, 0), 3);

            // the next normal run on this instrument takes the baseline
            Experiment normal = StandInInstrument.CreateRunExperiment(4);
            // Preparing a run on the same instrument loads the saved baseline for its serial
            // number.
            Assert.True(normal.PrepareRunAndValidate(_standIn.Instrument).CanRun);
            Assert.NotNull(normal.Baseline);
        }

        [Fact]
        public void ReferenceGainMeasurementSavesTheGainOfEachDye()
        {
            string serialNo = NewSerialNo();
            Experiment exper = ExperimentEditor.CreateReferenceGainMeasurementExperiment(PlateType.Pt96);
            Assay fam = AddDetector(exper, 1);
            // Only well 0 has a task, on channel 1, so exactly one dye gain is saved.
            exper.Plate.Wells[0].AddAssayTask(fam, AssayTaskType.Unknown, 0);
            Run(serialNo, exper, 400);

            var file = AppHelper.ConfigFile.GetReferenceGainFile(serialNo);
            Assert.True(file.Exists());
            MeasuredReferenceGain gains = file.Load().Model;
            DyeReferenceGain famGain = gains.Single();
            Assert.Equal(fam.DyeName, famGain.DyeName);
            Assert.Equal(1, famGain.Channel);
            // The saved gain must equal the experiment's first calibration gain.
            Assert.Equal(exper.Calibration.Gain.Gains[0], famGain.Gain);
            Assert.True(famGain.Gain > 0);
        }

        [Fact]
        public void CrosstalkCorrectionMeasurementSavesTheDyeCoefficients()
        {
            string serialNo = NewSerialNo();
            Experiment exper = ExperimentEditor.CreateCrosstalkCorrectionParameterMeasurementExperiment(PlateType.Pt96);
            Assay ch1 = exper.Detectors[0].Assays[0];
            Assay ch2 = exper.Detectors[1].Assays[0];
            // Wells 0 and 1 each get one channel and well 2 a water blank, matching the intensity
            // checks below.
            exper.Plate.Wells[0].AddAssayTask(ch1, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[1].AddAssayTask(ch2, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[2].AddAssayTask(ch1, AssayTaskType.H2O, 0);
            Run(serialNo, exper, 1000);
            // three cycles, then one reading per melt temperature (30 to 90 degrees) on both channels
            Assert.Equal(3, exper.RawData.Count(x => x.StageIndex == 0));
            RawFlrData[] melt = exper.RawData.Where(x => x.StageIndex == 1).ToArray();
            Assert.True(melt.Length > 50, "melt readings: " + melt.Length);
            Assert.True(melt.Last().Temp > melt.First().Temp + 50);
            // Intensities is indexed by channel and then well: channel 0 at well 0, channel 1 at
            // well 1.
            Assert.True(melt.All(x => x.Intensities[0][0] > 0 && x.Intensities[1][1] > 0));

            var file = AppHelper.ConfigFile.GetCrosstalkFile(serialNo);
            Assert.True(file.Exists());
            CaliCrosstalk crosstalk = file.Load().Model;
            // One coefficient entry per detector, so two.
            Assert.Equal(2, crosstalk.DyeCoes.Count);
        }

        [Fact]
        public void AmplificationEfficiencyOfARunIsSavedAsTheFluorescenceProportions()
        {
            string serialNo = NewSerialNo();
            // Built with false so it is not started yet; the quantities must be set before
            // StartStandIn.
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = serialNo, TimeScale = 500, OnlyListedWells = true }, false);
            for (int i = 0; i < 96; i++)
                _standIn.Settings.Quantities[i] = 1e4;
            _standIn.StartStandIn();
            GenericInstrument instrument = _standIn.Connect();
            Experiment exper = StandInInstrument.CreateRunExperiment(26);
            Assay assay = exper.Detectors[0].Assays[0];
            foreach (Well well in exper.Plate.Wells)
            {
                well.Tasks.Clear();
                well.AddAssayTask(assay, AssayTaskType.Standard, 1e4);
            }
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            Assert.True(runner.Join(60000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);

            // the efficiency command on the finished run
            AmplificationEfficiencyHelper.Save(exper);
            var file = AppHelper.ConfigFile.GetFlrProportionFile(serialNo);
            Assert.True(file.Exists());
            double[] proportions = file.Load().Model.Proportions;
            Assert.Equal(96, proportions.Length);
            Assert.Contains(1.0, proportions);
            // One entry must be exactly 1.0 and every other one above 0.5 and at most 1.
            Assert.True(proportions.All(x => x > 0.5 && x <= 1), string.Join(",", proportions));

            // the next normal run on this instrument takes them
            Experiment normal = StandInInstrument.CreateRunExperiment(4);
            // Preparing the next run on this instrument loads the saved proportions into its
            // calibration.
            Assert.True(normal.PrepareRunAndValidate(instrument).CanRun);
            Assert.Equal(proportions, normal.Calibration.FlrProportion.Proportions);
        }

        [Fact]
        public void CrosstalkGainMeasurementSavesTheChannelGains()
        {
            string serialNo = NewSerialNo();
            _standIn = new StandInInstrument(new InstrumentSettings { SerialNo = serialNo, TimeScale = 1000, OnlyListedWells = true }, false);
            _standIn.Settings.Quantities[0] = 1e6;
            _standIn.StartStandIn();
            Experiment exper = ExperimentEditor.CreateCrosstalkGainParameterMeasurementExperiment(PlateType.Pt96);
            Assay ch1 = exper.Detectors[0].Assays[0];
            Assay ch2 = exper.Detectors[1].Assays[0];
            exper.Plate.Wells[0].AddAssayTask(ch1, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[1].AddAssayTask(ch2, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[2].AddAssayTask(ch1, AssayTaskType.H2O, 0);
            GenericInstrument instrument = _standIn.Connect();
            var errors = new List<Exception>();
            Thread runner;
            IExperimentRunController controller = StandInInstrument.StartRun(instrument, exper, out runner, errors);
            Assert.True(runner.Join(60000), "the run did not end");
            Assert.Empty(errors);
            Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
            // 24 frames are 8 gain levels of 3 readings each.
            Assert.Equal(24, exper.RawData.Count);

            CaliCrosstalk crosstalk = AppHelper.ConfigFile.GetCrosstalkFile(serialNo).Load().Model;
            Assert.Equal(2, crosstalk.Gains.Count);
            ChannelGain gain = crosstalk.Gains.Single(x => x.Channel == 0);
            Assert.Equal(8, gain.Intensities.Length);
            // three readings per gain level; the maximum gain is the first level whose reading passes 3750
            int firstSaturated = Enumerable.Range(0, 8).First(i => Enumerable.Range(i * 3, 3).Average(c => exper.RawData[c].Intensities[0][0]) > 3750);
            Assert.True(firstSaturated < 7);
            Assert.Equal(firstSaturated + 1, gain.MaxGain);
            // Channel 1 never passes the limit, so it gets the top gain, 8.
            Assert.Equal(8, crosstalk.Gains.Single(x => x.Channel == 1).MaxGain);

            // a measurement with a reading missing gives no gains and keeps the saved ones
            exper.RawData.RemoveAt(exper.RawData.Count - 1);
            CaliCrosstalkHelper.Save(exper, exper.GainSetting);
            Assert.Equal(2, AppHelper.ConfigFile.GetCrosstalkFile(serialNo).Load().Model.Gains.Count);
        }
    }
}
