/*
 * Tests SNP genotyping end to end. Helpers build a two-dye experiment, seed it with Ct results and
 * synthetic curves, and read back one SnpWdResult per well. Each test runs an analysis algorithm,
 * either directly or through AlgorithmManager for a given AnalysisReason. It then checks the
 * genotype called for each well. Several tests run a second analysis on the same experiment, to
 * show that reruns reclassify wells while keeping manual calls.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Algorithms.Snp;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// SNP genotyping as the analysis runs it: the full analysis (Ct, then SNP), the SNP step of a full
    /// run, the cycle and setting reruns the services send, and the calls from melt peaks.
    /// </summary>
    [Collection("CalculateConfig")]
    public class SnpAnalysisTests
    {
        /// <summary>
        /// The curve length and the cycle count of the thermal-cycling stage. Curve produces
        /// exactly this many points.
        /// </summary>
        private const int Cycles = 40;

        /// <summary>
        /// Set as the Ct threshold for both assays. Curves with a Ct of 0 are noise of amplitude 5,
        /// so they stay far below it.
        /// </summary>
        private const double CtThreshold = 150;

        /// <summary>
        /// A two-dye SNP experiment (allele 1 FAM, allele 2 VIC) with the Ct results and baseline-corrected
        /// curves the Ct analysis leaves: homozygote 1 in wells 0-3, homozygote 2 in 8-11, heterozygote in
        /// 16-19, negatives in 24-25 and a sample that amplifies in neither channel in 26.
        /// </summary>
        private static Experiment CreateGenotypingExperiment(out Detector detector)
        {
            // Each group of wells is written with Cts that rise by one per well. This lets the
            // threshold tests split a group between two calls.
            var exper = CreateExperiment(out detector);
            for (int i = 0; i < 4; i++)
            {
                AddSample(exper, detector, i, AssayTaskType.Unknown, 20 + i, 0, 6000, 0);
                AddSample(exper, detector, 8 + i, AssayTaskType.Unknown, 0, 21 + i, 0, 3000);
                // Heterozygotes get both Cts and half-height plateaus in each channel.
                AddSample(exper, detector, 16 + i, AssayTaskType.Unknown, 22 + i, 23 + i, 3000, 1500);
            }
            AddSample(exper, detector, 24, AssayTaskType.Negative, 0, 0, 0, 0);
            AddSample(exper, detector, 25, AssayTaskType.Negative, 0, 0, 0, 0);
            // Well 26 is an Unknown with no amplification. Unlike the Negative wells 24 and 25, it
            // is expected to come out Undetermined rather than NTC.
            AddSample(exper, detector, 26, AssayTaskType.Unknown, 0, 0, 0, 0);
            return exper;
        }

        private static Experiment CreateExperiment(out Detector detector)
        {
            // A SNP experiment with two channels on a 96-well plate. The two assays of the
            // detector are the two alleles.
            var exper = new Experiment(ExperimentType.Snp, 2, PlateType.Pt96);
            var fam = new Dye("FAM", 1, true);
            var vic = new Dye("VIC", 2, true);
            exper.Dyes.Add(fam);
            exper.Dyes.Add(vic);
            detector = new Detector { Name = "rs1801133" };
            detector.AddAssay("C", fam);
            detector.AddAssay("T", vic);
            exper.Detectors.Add(detector);

            var cycling = new RunStage(RunStageType.ThermalCycling) { CycleCount = Cycles };
            cycling.AddStep(95, 10, false);
            cycling.AddStep(60, 30, true);
            exper.Program.Stages.Add(cycling);
            // An empty raw-data frame for stage 0. The SNP-step tests work from the Ct results and
            // CtData set by AddSample.
            exper.RawData.Add(new RawFlrData(2, 96) { StageIndex = 0 });
            foreach (var assay in detector.Assays)
            {
                // One Ct setting per assay, keyed by detector name, channel and assay name, all
                // with the same threshold.
                exper.Analysis.Setting.CtSetting.AssaySettings.Add(new CtAssayAnalysisSetting
                {
                    DetectorName = detector.Name,
                    ChannelIndex = assay.ChannelIndex,
                    AssayName = assay.Name,
                    Threshold = CtThreshold,
                });
            }
            // A SNP detector setting with only its name. The tests later change its thresholds,
            // DataKind and CycleIndex in place.
            exper.Analysis.Setting.SnpSetting.DetectorSettings.Add(new SnpDetectorAnalysisSetting { DetectorName = detector.Name });
            return exper;
        }

        /// <summary>
        /// Puts a well's Ct results and curves on the experiment; a Ct of 0 means no amplification.
        /// </summary>
        private static void AddSample(Experiment exper, Detector detector, int well, AssayTaskType taskType,
            double ct1, double ct2, double plateau1, double plateau2)
        {
            double[] cts = { ct1, ct2 };
            double[] plateaus = { plateau1, plateau2 };
            for (int a = 0; a < 2; a++)
            {
                // Assay index a doubles as the Ct result index and the CtData channel.
                exper.Plate.Wells[well].AddAssayTask(detector.Assays[a], taskType, 0);
                exper.Analysis.Result.WcResults.Add(new CtWcResult(well, a) { Ct = cts[a], TaskType = taskType });
                exper.Analysis.CtData.SetIntensities(a, well, Curve(cts[a], plateaus[a], well * 2 + a));
            }
        }

        private static double[] Curve(double ct, double plateau, int phase)
        {
            // Sine noise of amplitude 5, plus a logistic rise to the plateau whose midpoint falls
            // where c + 1 equals ct + 3. For a Ct of 20 and a plateau of 6000, index 22 sits at
            // about 3000. The phase well * 2 + a gives every well and channel its own noise.
            return Enumerable.Range(0, Cycles)
                .Select(c => 5 * Math.Sin(c + phase) + (ct > 0 ? plateau / (1 + Math.Exp(-(c + 1 - (ct + 3)) / 1.6)) : 0))
                .ToArray();
        }

        /// <summary>
        /// Single throws if a well has no result or more than one.
        /// </summary>
        private static SnpWdResult Result(Experiment exper, int well)
        {
            return exper.Analysis.Result.SnpResult.WdResults.Single(x => x.WellIndex == well);
        }

        private static void AssertGenotypes(Experiment exper, SnpGenotype genotype, params int[] wells)
        {
            foreach (int well in wells)
                Assert.True(Result(exper, well).Genotype == genotype, "well " + well + ": " + Result(exper, well).Genotype);
        }

        /// <summary>
        /// Runs the whole Normal analysis from raw fluorescence. It loads a default calculation
        /// config, which is why the class is in the "CalculateConfig" collection: xUnit runs tests
        /// in one collection one at a time.
        /// </summary>
        [Fact]
        public void FullAnalysis_ComputesCtsThenCallsGenotypes()
        {
            AmplificationExperiment.LoadDefaultCalculateConfig();
            Detector detector;
            var exper = CreateExperiment(out detector);
            // Raw data and Ct settings are removed, so the Ct analysis must compute Cts and
            // settings itself from the frames added below.
            exper.RawData.Clear();
            exper.Analysis.Setting.CtSetting.AssaySettings.Clear();
            // Midpoint cycles per well and channel, where 0 means no amplification. Well 24
            // becomes a Negative and well 25 an Unknown with nothing in it.
            var midpoints = new Dictionary<int, double[]>
            {
                { 0, new double[] { 20, 0 } }, { 1, new double[] { 22, 0 } },
                { 8, new double[] { 0, 21 } }, { 9, new double[] { 0, 23 } },
                { 16, new double[] { 21, 22 } }, { 17, new double[] { 23, 24 } },
                { 24, new double[] { 0, 0 } }, { 25, new double[] { 0, 0 } },
            };
            foreach (var kv in midpoints)
            {
                foreach (var assay in detector.Assays)
                    exper.Plate.Wells[kv.Key].AddAssayTask(assay, kv.Key == 24 ? AssayTaskType.Negative : AssayTaskType.Unknown, 0);
            }

            // A fixed seed keeps the noise, and so the computed Cts, the same on every run.
            var random = new Random(5);
            for (int cycle = 0; cycle < Cycles; cycle++)
            {
                var flr = new RawFlrData(2, 96) { StageIndex = 0, CycleIndex = (byte)cycle, Temp = 60 };
                for (int ch = 0; ch < 2; ch++)
                {
                    for (int w = 0; w < 96; w++)
                    {
                        // A baseline of 1000 that drifts 0.5 per cycle, with noise of ±4.
                        // Amplifying wells add a logistic of height 5000 that is half-way up where
                        // cycle + 1 equals the midpoint.
                        double y = 1000 + 0.5 * cycle + (random.NextDouble() - 0.5) * 8;
                        double[] mid;
                        if (midpoints.TryGetValue(w, out mid) && mid[ch] > 0)
                            y += 5000 / (1 + Math.Exp(-(cycle + 1 - mid[ch]) / 1.6));
                        flr.Intensities[ch][w] = y;
                        flr.RawIntensities[ch][w] = y;
                    }
                }
                exper.RawData.Add(flr);
            }

            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            // Only the eight wells given assay tasks get a result, out of the 96 wells that carry
            // raw data.
            Assert.Equal(midpoints.Count, exper.Analysis.Result.SnpResult.WdResults.Count);
            // In Ct mode the data are the Cts, so the computed allele-1 Ct of well 16 must land
            // near its midpoint of 21.
            Assert.InRange(Result(exper, 16).Data[0], 10, 21);
            // An allele that never amplifies gives a Ct, and so a data value, of 0.
            Assert.Equal(0, Result(exper, 0).Data[1]);
            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0, 1);
            AssertGenotypes(exper, SnpGenotype.Homozygote2, 8, 9);
            AssertGenotypes(exper, SnpGenotype.Heterozygote, 16, 17);
            AssertGenotypes(exper, SnpGenotype.NTC, 24);
            AssertGenotypes(exper, SnpGenotype.Undetermined, 25);
        }

        /// <summary>
        /// The SNP step of a full run in Ct mode: an allele counts when its Ct is above 0 and within its
        /// threshold (well 27 has a late allele-1 Ct); a manual call survives the next full run.
        /// </summary>
        [Fact]
        public void Execute_Normal_CallsByCtThresholds_AndKeepsManualCalls()
        {
            Detector detector;
            var exper = CreateGenotypingExperiment(out detector);
            // Well 27 amplifies in both channels, but its allele-1 Ct of 37 lies past the
            // threshold of 35 set below. Only allele 2 counts, so the call is Homozygote2.
            AddSample(exper, detector, 27, AssayTaskType.Unknown, 37, 24, 6000, 3000);
            var setting = exper.Analysis.Setting.SnpSetting.DetectorSettings[0];
            setting.XCtThreshold = 35;
            setting.YCtThreshold = 35;

            new SnpAnalysisAlgorithm().Execute(exper);

            // The heterozygote's data are exactly its two Cts, 22 and 23.
            Assert.Equal(new double[] { 22, 23 }, Result(exper, 16).Data);
            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0, 1, 2, 3);
            AssertGenotypes(exper, SnpGenotype.Homozygote2, 8, 9, 10, 11, 27);
            AssertGenotypes(exper, SnpGenotype.Heterozygote, 16, 17, 18, 19);
            // The Negative wells become NTC even though they carry Ct results of 0.
            AssertGenotypes(exper, SnpGenotype.NTC, 24, 25);
            AssertGenotypes(exper, SnpGenotype.Undetermined, 26);

            Result(exper, 0).Genotype = SnpGenotype.Heterozygote;
            Result(exper, 0).IsManual = true;
            // Gives well 1 an allele-2 Ct of 30, within the threshold of 35, so the rerun must
            // turn it from Homozygote1 into Heterozygote.
            exper.Analysis.Result.GetWcResult(1, 1).Ct = 30;
            new SnpAnalysisAlgorithm().Execute(exper);

            // The rerun replaces the results rather than adding to them: the 16 wells still have
            // one result each.
            Assert.Equal(16, exper.Analysis.Result.SnpResult.WdResults.Count);
            // Well 0 keeps its manual Heterozygote call, although its Cts alone would still give
            // Homozygote1.
            Assert.True(Result(exper, 0).IsManual);
            AssertGenotypes(exper, SnpGenotype.Heterozygote, 0, 1);
        }

        [Fact]
        public void SnpSettingChanged_ReclassifiesWithNewThresholds_KeepsManualCall()
        {
            Detector detector;
            var exper = CreateGenotypingExperiment(out detector);
            new SnpAnalysisAlgorithm().Execute(exper);
            // A manual call that disagrees with what the new thresholds produce.
            Result(exper, 16).Genotype = SnpGenotype.Homozygote1;
            Result(exper, 16).IsManual = true;

            // Allele-1 Cts of 20 to 23 in wells 0-3 now pass only for wells 0 and 1. Wells 2 and
            // 3, with no allele 2, become Undetermined.
            exper.Analysis.Setting.SnpSetting.DetectorSettings[0].XCtThreshold = 21.5;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.SnpSettingChanged).Execute(exper);

            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0, 1, 16);
            AssertGenotypes(exper, SnpGenotype.Undetermined, 2, 3);
            // In wells 17-19 allele 1 (Ct 23 to 25) now fails the threshold, leaving allele 2
            // alone, so they become Homozygote2. Well 16 would too, but its manual call wins.
            AssertGenotypes(exper, SnpGenotype.Homozygote2, 17, 18, 19);
            Assert.True(Result(exper, 16).IsManual);
        }

        /// <summary>
        /// The settings dialog switches the data kind and sends SnpSettingChanged: the end-point
        /// fluorescence is read and clustered, each cluster named by its centre; the negatives and the
        /// sample below both Ct thresholds are no calls.
        /// </summary>
        [Fact]
        public void SnpSettingChanged_ToFluorescence_ClustersEndPointIntoGenotypes()
        {
            Detector detector;
            var exper = CreateGenotypingExperiment(out detector);
            // The first run is in Ct mode. The switch to Fluorescence below then goes through the
            // SnpSettingChanged path.
            new SnpAnalysisAlgorithm().Execute(exper);

            exper.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind = SnpAnalysisDataKind.Fluorescence;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.SnpSettingChanged).Execute(exper);

            // In Fluorescence mode each allele's data value is the last point of that channel's
            // corrected curve.
            Assert.Equal(exper.Analysis.CtData.GetIntensities(0, 16).Last(), Result(exper, 16).Data[0]);
            Assert.Equal(exper.Analysis.CtData.GetIntensities(1, 16).Last(), Result(exper, 16).Data[1]);
            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0, 1, 2, 3);
            AssertGenotypes(exper, SnpGenotype.Homozygote2, 8, 9, 10, 11);
            AssertGenotypes(exper, SnpGenotype.Heterozygote, 16, 17, 18, 19);
            AssertGenotypes(exper, SnpGenotype.NTC, 24, 25);
            AssertGenotypes(exper, SnpGenotype.Undetermined, 26);
        }

        [Fact]
        public void SnpCycleChanged_ReadsFluorescenceAtTheNewCycle()
        {
            Detector detector;
            var exper = CreateGenotypingExperiment(out detector);
            var setting = exper.Analysis.Setting.SnpSetting.DetectorSettings[0];
            // EndPoint mode reads the data at the setting's CycleIndex. The first run still calls
            // well 0 Homozygote1.
            setting.DataKind = SnpAnalysisDataKind.EndPoint;
            new SnpAnalysisAlgorithm().Execute(exper);
            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0);

            // At index 5, c + 1 is 6, far before any midpoint (Ct + 3 is at least 23). Every curve
            // is still near noise.
            setting.CycleIndex = 5;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.SnpCycleChanged).Execute(exper);

            Assert.Equal(exper.Analysis.CtData.GetIntensities(0, 0)[5], Result(exper, 0).Data[0]);
            // With no signal at that cycle, every Unknown well, including the clear genotypes from
            // before, is Undetermined.
            AssertGenotypes(exper, SnpGenotype.Undetermined, 0, 1, 2, 3, 8, 9, 10, 11, 16, 17, 18, 19, 26);
            // The Negatives stay NTC whatever the data.
            AssertGenotypes(exper, SnpGenotype.NTC, 24, 25);
        }

        /// <summary>
        /// One dye, two alleles told apart by Tm: the peaks of all wells fall in a low (allele 1) and a
        /// high (allele 2) window; peaks past ValidPeakCount do not count.
        /// </summary>
        [Fact]
        public void SnpMelt_OneChannel_CallsByTmWindows()
        {
            // One channel only: both alleles are read from melt peaks of the same FAM assay.
            var exper = new Experiment(ExperimentType.Snp, 1, PlateType.Pt96);
            var fam = new Dye("FAM", 1, true);
            exper.Dyes.Add(fam);
            var detector = new Detector { Name = "F5" };
            var assay = detector.AddAssay("F5", fam);
            exper.Detectors.Add(detector);
            // Only melt results are supplied. No raw data or Ct results are added.
            var assayResult = new MeltAssayResult { DetectorName = detector.Name, ChannelIndex = 0 };
            exper.Analysis.Result.MeltResult.AssayResults.Add(assayResult);
            var peaks = new Dictionary<int, double[]>
            {
                { 0, new double[] { 62.1 } }, { 1, new double[] { 67.8 } }, { 2, new double[] { 61.8, 68.3 } },
                { 3, new double[0] }, { 4, new double[] { 62.4, 75 } }, { 5, new double[0] },
            };
            foreach (var kv in peaks)
            {
                // Well 3 is the Water task and is called NTC although it has no peaks, as Unknown
                // well 5 does.
                exper.Plate.Wells[kv.Key].AddAssayTask(assay, kv.Key == 3 ? AssayTaskType.Water : AssayTaskType.Unknown, 0);
                assayResult.WcResults.Add(new MeltWcResult(0, (short)kv.Key)
                {
                    Peaks = kv.Value.Select(t => new MeltPeakInfo { Temp = t, Derivative = 500 }).ToArray(),
                    ValidPeakCount = kv.Key == 4 ? 1 : kv.Value.Length,
                });
            }

            new SnpMeltAnalysisAlgorithm().Execute(exper);

            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0, 4);
            AssertGenotypes(exper, SnpGenotype.Homozygote2, 1);
            AssertGenotypes(exper, SnpGenotype.Heterozygote, 2);
            AssertGenotypes(exper, SnpGenotype.NTC, 3);
            AssertGenotypes(exper, SnpGenotype.Undetermined, 5);
            // The heterozygote's data hold one derivative per allele window, both 500 here.
            Assert.Equal(new double[] { 500, 500 }, Result(exper, 2).Data);
        }

        [Fact]
        public void SnpMelt_TwoChannels_CallsByWhichChannelHasAPeak()
        {
            Detector detector;
            var exper = CreateExperiment(out detector);
            // Removes the empty raw-data frame, so the call rests on the melt results alone.
            exper.RawData.Clear();
            // Channel 0 has peaks in wells 0 and 2, and channel 1 in wells 1 and 2. Well 3 has
            // none in either channel.
            int[][] peakWells = { new[] { 0, 2 }, new[] { 1, 2 } };
            for (int ch = 0; ch < 2; ch++)
            {
                var assayResult = new MeltAssayResult { DetectorName = detector.Name, ChannelIndex = ch };
                for (short well = 0; well < 4; well++)
                {
                    bool hasPeak = peakWells[ch].Contains(well);
                    assayResult.WcResults.Add(new MeltWcResult(ch, well)
                    {
                        Peaks = hasPeak ? new[] { new MeltPeakInfo { Temp = 80, Derivative = 300 } } : new MeltPeakInfo[0],
                        ValidPeakCount = hasPeak ? 1 : 0,
                    });
                }
                exper.Analysis.Result.MeltResult.AssayResults.Add(assayResult);
            }
            for (int well = 0; well < 4; well++)
            {
                foreach (var assay in detector.Assays)
                    exper.Plate.Wells[well].AddAssayTask(assay, AssayTaskType.Unknown, 0);
            }

            new SnpMeltAnalysisAlgorithm().Execute(exper);

            AssertGenotypes(exper, SnpGenotype.Homozygote1, 0);
            AssertGenotypes(exper, SnpGenotype.Homozygote2, 1);
            AssertGenotypes(exper, SnpGenotype.Heterozygote, 2);
            AssertGenotypes(exper, SnpGenotype.Undetermined, 3);
        }
    }
}
