/*
 * Checks CalibrationAlg.Calibrate on a two-dye plate whose readings are built from known true
 * signals plus crosstalk. Each test turns off the other corrections, so the crosstalk, per-well
 * proportion and passive-reference corrections are each checked on their own. Calibrate returns
 * corrected readings, one per raw reading, and the tests compare these with the true signals.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System.Linq;
    using Qualero.LineGene.Algorithms.Commons;
    using Qualero.LineGene.Models;
    using Xunit;

    public class CalibrationTests
    {
        /// <summary>
        /// FAM (channel 1) leaks 20 % of its signal into channel 2, HEX (channel 2) 5 % into
        /// channel 1. Well 0 holds FAM only, well 1 HEX only, well 2 both dyes; 5 readings.
        /// </summary>
        private static Experiment CreateTwoDyeExperiment()
        {
            var exper = new Experiment(ExperimentType.Absolute, 2, PlateType.Pt96);
            var fam = new Dye("FAM", 1, true);
            var hex = new Dye("HEX", 2, true);
            exper.Dyes.Add(fam);
            exper.Dyes.Add(hex);
            var famDetector = new Detector { Name = "A" };
            var famAssay = famDetector.AddAssay("A", fam);
            var hexDetector = new Detector { Name = "B" };
            var hexAssay = hexDetector.AddAssay("B", hex);
            exper.Plate.Wells[0].AddAssayTask(famAssay, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[1].AddAssayTask(hexAssay, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[2].AddAssayTask(famAssay, AssayTaskType.Unknown, 0);
            exper.Plate.Wells[2].AddAssayTask(hexAssay, AssayTaskType.Unknown, 0);

            // The coefficient intensities give the leak ratios used in the readings below: FAM
            // 200/1000 = 0.2 into channel 2, HEX 50/1000 = 0.05 into channel 1.
            var famCoe = new DyeCoe(60, 0) { DyeName = "FAM" };
            famCoe.Gains = new byte[] { 4, 4, 4, 4, 4, 4, 4, 4 };
            famCoe.Intensities[0] = 1000;
            famCoe.Intensities[1] = 200;
            var hexCoe = new DyeCoe(60, 0) { DyeName = "HEX" };
            hexCoe.Gains = new byte[] { 4, 4, 4, 4, 4, 4, 4, 4 };
            hexCoe.Intensities[0] = 50;
            hexCoe.Intensities[1] = 1000;
            exper.Calibration.Crosstalk = new CaliCrosstalk();
            exper.Calibration.Crosstalk.DyeCoes.Add(famCoe);
            exper.Calibration.Crosstalk.DyeCoes.Add(hexCoe);

            double[] famTrue = { 1000, 1100, 1300, 2000, 4000 };
            double[] hexTrue = { 800, 850, 900, 1500, 3000 };
            for (int r = 0; r < famTrue.Length; r++)
            {
                var flr = new RawFlrData(2, 96) { StageIndex = 1, CycleIndex = (byte)r, Temp = 60 };
                // Each reading is the true signal plus the other dye's leak; for reading 4 in well
                // 2 that is 4000 + 3000 × 0.05 = 4150 on channel 1 and 3000 + 4000 × 0.2 = 3800 on
                // channel 2.
                flr.Intensities[0][0] = famTrue[r];
                flr.Intensities[1][0] = famTrue[r] * 0.2;
                flr.Intensities[0][1] = hexTrue[r] * 0.05;
                flr.Intensities[1][1] = hexTrue[r];
                flr.Intensities[0][2] = famTrue[r] + hexTrue[r] * 0.05;
                flr.Intensities[1][2] = hexTrue[r] + famTrue[r] * 0.2;
                exper.RawData.Add(flr);
            }
            return exper;
        }

        [Fact]
        public void Calibrate_RemovesCrosstalkOnACopyOfTheReadings()
        {
            var exper = CreateTwoDyeExperiment();
            // Saved so the test can check afterwards that Calibrate left the experiment's raw data
            // unchanged.
            double rawBefore = exper.RawData[4].Intensities[1][2];

            var flrs = new CalibrationAlg().Calibrate(exper, CalibrationDataType.Intensity).ToArray();

            Assert.Equal(5, flrs.Length);
            // Solving F + 0.05H = 4150 and 0.2F + H = 3800 gives H = 3000 and F = 4000, the true
            // signals.
            Assert.Equal(4000, flrs[4].Intensities[0][2], 3);
            Assert.Equal(3000, flrs[4].Intensities[1][2], 3);
            // Well 0 holds FAM alone, whose channel-1 reading has no HEX leak, so it stays at
            // 4000.
            Assert.Equal(4000, flrs[4].Intensities[0][0], 3);
            Assert.True(flrs[4].IsCalibrated[1]);
            Assert.Equal(rawBefore, exper.RawData[4].Intensities[1][2]);
        }

        [Fact]
        public void Calibrate_ScalesByWellProportionSkippingProportionsBelowOneTenth()
        {
            var exper = CreateTwoDyeExperiment();
            // Without crosstalk data, only the well proportions change the readings.
            exper.Calibration.Crosstalk = null;
            double[] proportions = Enumerable.Repeat(1.0, 96).ToArray();
            proportions[0] = 0.5;
            proportions[1] = 0.05;
            proportions[2] = 0.5;
            exper.Calibration.FlrProportion = new CaliFlrProportion { Proportions = proportions };

            var flrs = new CalibrationAlg().Calibrate(exper, CalibrationDataType.Intensity).ToArray();

            // Reading 0 of FAM in well 0 is 1000; dividing by its proportion 0.5 gives 2000.
            Assert.Equal(2000, flrs[0].Intensities[0][0], 6);
            // Well 1's proportion 0.05 is below 0.1, so its reading is left as it was.
            Assert.Equal(exper.RawData[0].Intensities[1][1], flrs[0].Intensities[1][1], 6);
            // Well 2's proportion of 0.5 doubles its readings, as it did for well 0.
            Assert.Equal(exper.RawData[0].Intensities[0][2] * 2, flrs[0].Intensities[0][2], 6);
        }

        [Fact]
        public void Calibrate_NormalizesByThePassiveReference()
        {
            var exper = CreateTwoDyeExperiment();
            exper.Calibration.Crosstalk = null;
            exper.Properties.PassiveReferenceDyeName = "HEX";
            // Well 0's HEX channel now serves as the reference, 1000 in every reading except the
            // last.
            foreach (var flr in exper.RawData)
                flr.Intensities[1][0] = 1000;
            exper.RawData[4].Intensities[1][0] = 2000;

            var flrs = new CalibrationAlg().Calibrate(exper, CalibrationDataType.Intensity).ToArray();

            // Mean reference 1200; the last reading's reference is 2000, so FAM is scaled by 0.6.
            Assert.Equal(4000 * 0.6, flrs[4].Intensities[0][0], 6);
            // Reading 0's reference of 1000 is below the mean of 1200, so FAM is scaled by 1200 /
            // 1000 = 1.2.
            Assert.Equal(1000 * 1.2, flrs[0].Intensities[0][0], 6);
            // Calibrate also copies the reference dye name from the experiment's properties into
            // its calibration.
            Assert.Equal("HEX", exper.Calibration.PassiveReferenceDyeName);
        }
    }
}
