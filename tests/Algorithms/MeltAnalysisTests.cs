/*
 * Builds a four-well melt run with known melting temperatures and runs the normal analysis on it.
 * The tests check the peaks found in each well and the peak threshold that follows from an edited
 * calculation config file. They also check the valid-peak recount after the threshold is changed
 * and the melt-setting reason is run.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;
    using Xunit;

    [Collection("CalculateConfig")]
    public class MeltAnalysisTests
    {
        /// <summary>
        /// A melt stage from 60 to 95 °C in 0.5 °C steps; well 0 melts at 80 °C, well 1 at
        /// 86 °C, well 2 holds two products (78 and 88 °C), well 3 is a flat negative.
        /// </summary>
        internal static Experiment CreateMeltExperiment()
        {
            AmplificationExperiment.LoadDefaultCalculateConfig();
            var exper = new Experiment(ExperimentType.Melt, 1, PlateType.Pt96);
            var fam = new Dye("FAM", 1, true);
            exper.Dyes.Add(fam);
            var detector = new Detector { Name = "GeneA" };
            var assay = detector.AddAssay("GeneA", fam);
            for (int w = 0; w < 4; w++)
                exper.Plate.Wells[w].AddAssayTask(assay, AssayTaskType.Unknown, 0);

            var melt = new RunStage(RunStageType.MeltCurve) { StepHoldingSeconds = 3 };
            melt.AddStep(60, 10, false);
            var step = melt.AddStep(95, 0, true);
            step.IsDissociation = true;
            step.StepTemp = 0.5;
            exper.Program.Stages.Add(melt);

            var random = new Random(3);
            // 71 readings from 60 °C up to 95 °C, stored in rising order.
            for (int i = 0; i <= 70; i++)
            {
                double t = 60 + i * 0.5;
                var flr = new RawFlrData(1, 96) { StageIndex = 0, CycleIndex = (byte)i, Temp = t };
                flr.ChannelTemp[0] = t;
                // One noise value per reading, shared by all four wells.
                double noise = (random.NextDouble() - 0.5) * 4;
                // A logistic loss of 8000 centred at 80 °C over a background falling 5 per °C; the
                // derivative of such a drop peaks at its Tm.
                flr.Intensities[0][0] = 500 + 8000 / (1 + Math.Exp((t - 80) / 0.8)) - 5 * (t - 60) + noise;
                flr.Intensities[0][1] = 500 + 8000 / (1 + Math.Exp((t - 86) / 0.8)) - 5 * (t - 60) + noise;
                // Two products of 5000 and 3000 with the same width, so the 78 °C peak is the
                // taller one.
                flr.Intensities[0][2] = 500 + 5000 / (1 + Math.Exp((t - 78) / 0.8)) + 3000 / (1 + Math.Exp((t - 88) / 0.8)) - 5 * (t - 60) + noise;
                // Only a gentle slope and noise, with no melt and so no valid peak.
                flr.Intensities[0][3] = 600 - 2 * (t - 60) + noise;
                for (int w = 0; w < 4; w++)
                    flr.RawIntensities[0][w] = flr.Intensities[0][w];
                exper.RawData.Add(flr);
            }
            return exper;
        }

        private static MeltWcResult WellResult(Experiment exper, int wellIndex)
        {
            return exper.Analysis.Result.MeltResult.AssayResults.Single().WcResults.Single(x => x.WellIndex == wellIndex);
        }

        [Fact]
        public void Analysis_FindsOnePeakPerProductAtItsTm()
        {
            var exper = CreateMeltExperiment();
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            var well0 = WellResult(exper, 0);
            Assert.Equal(1, (int)well0.ValidPeakCount);
            Assert.InRange(well0.Peaks[0].Temp, 79.5, 80.5);
            Assert.InRange(WellResult(exper, 1).Peaks[0].Temp, 85.5, 86.5);
            Assert.NotEmpty(well0.Derivatives);

            var well2 = WellResult(exper, 2);
            Assert.Equal(2, (int)well2.ValidPeakCount);
            // Peak order is not checked here, only that the two counted peaks round to 78 and 88
            // °C.
            Assert.Equal(new[] { 78.0, 88.0 }, well2.Peaks.Take(2).Select(x => Math.Round(x.Temp)).OrderBy(x => x).ToArray());

            Assert.Equal(0, (int)WellResult(exper, 3).ValidPeakCount);
        }

        [Fact]
        public void Analysis_TakesTheUserPeakThresholdSettingFromCalculateCfg()
        {
            var exper = CreateMeltExperiment();
            // A unique temp path; the first SetThreshold call leaves a config file there, which is
            // then loaded and edited.
            string path = Path.Combine(Path.GetTempPath(), "linegene-cfg-" + Guid.NewGuid().ToString("N") + ".cfg");
            CalculateConfig.SetThreshold(path);
            var doc = XDocument.Load(path);
            // Turns on the IsZhishan key before the file is read back in.
            doc.Descendants("add").Single(x => (string)x.Attribute("key") == "IsZhishan").SetAttributeValue("value", "True");
            doc.Save(path);
            try
            {
                CalculateConfig.SetThreshold(path);
                AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            }
            finally
            {
                // Restores the default config even when the analysis throws, so later tests in the
                // collection see it.
                AmplificationExperiment.LoadDefaultCalculateConfig();
            }

            // an unset lower peak limit is then the fixed 2, not a share of the highest peak
            Assert.Equal(2, exper.Analysis.Result.MeltResult.AssayResults.Single().PeakThreshold);
        }

        [Fact]
        public void ThresholdChange_RecountsValidPeaksWithTheHighestFirst()
        {
            var exper = CreateMeltExperiment();
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            var assayResult = exper.Analysis.Result.MeltResult.AssayResults.Single();
            var well2 = WellResult(exper, 2);
            // The derivative of the smaller of well 2's two counted peaks.
            double lower = well2.Peaks.Take(2).Min(x => x.Derivative);

            // The threshold sits just above that peak, so only the taller product still counts.
            assayResult.PeakThreshold = lower + 1;
            // The melt-setting reason recounts the existing peaks against the edited
            // PeakThreshold.
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.MeltAnalysisSettingChanged).Execute(exper);

            Assert.Equal(1, (int)well2.ValidPeakCount);
            // Peaks are ordered with the highest derivative first.
            Assert.True(well2.Peaks[0].Derivative > well2.Peaks[1].Derivative);
            // Well 0's single 8000 melt gives a peak far above the new threshold, so it still
            // counts one.
            Assert.Equal(1, (int)WellResult(exper, 0).ValidPeakCount);
        }
    }
}
