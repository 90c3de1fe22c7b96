/*
 * Builds simulated HRM plates and checks what the analysis returns for them. Each well melts like
 * one of two homozygotes or a heterozygote, or is a no-template control. The tests run the HRM
 * step alone or through AlgorithmManager with a given AnalysisReason, then read per-well results
 * through the Well, Genotypes and RegionMean helpers. They check the default or user regions, the
 * aligned and difference curves and the genotype calls. The CalculateConfig collection stops these
 * tests from running in parallel with others in that collection, some of which load a different
 * calculation config.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Algorithms.HRM;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// HRM as the analysis runs it: the full HRM step, the partial rerun after a region or
    /// reference change, and the rules they rest on (alignment, reference difference, genotypes).
    /// </summary>
    [Collection("CalculateConfig")]
    public class HrmAnalysisTests
    {
        /// <summary>
        /// One character per well: A = homozygote 1 (Tm 82 °C), B = homozygote 2 (shifted to
        /// 82.8 °C), H = heterozygote (both homoduplexes plus heteroduplexes at 80.8 °C: a wider
        /// melt), N = no template (no melt), '.' = unused well.
        /// </summary>
        private const string StandardLayout = "AAAAAA..BBBB....HHHH....N";

        /// <summary>
        /// An HRM experiment with one melt stage, 70-95 °C in 0.2 °C steps, read on FAM and stored
        /// from high to low temperature. Amplitude and background differ from well to well.
        /// </summary>
        internal static Experiment CreateExperiment(string layout)
        {
            AmplificationExperiment.LoadDefaultCalculateConfig();
            var exper = new Experiment(ExperimentType.Hrm, 1, PlateType.Pt96);
            var fam = new Dye("FAM", 1, true);
            exper.Dyes.Add(fam);
            var detector = new Detector { Name = "HRM1" };
            var assay = detector.AddAssay("HRM1", fam);
            exper.Detectors.Add(detector);
            for (int w = 0; w < layout.Length; w++)
            {
                // Unused wells get no sample and no task, so they have no HRM result and Genotypes
                // shows '.' for them, though they still receive intensities below.
                if (layout[w] == '.')
                    continue;
                exper.Plate.Wells[w].SampleId = "S" + w;
                // Only 'N' wells are marked as water and every other letter is an Unknown, so the
                // genotype has to come from the curve shape alone.
                exper.Plate.Wells[w].AddAssayTask(assay, layout[w] == 'N' ? AssayTaskType.Water : AssayTaskType.Unknown, 0);
            }

            // A 70 °C step, then a dissociation step to 95 °C in 0.2 °C increments, matching the
            // 126 readings generated below.
            var melt = new RunStage(RunStageType.MeltCurve) { StepHoldingSeconds = 3 };
            melt.AddStep(70, 10, false);
            var step = melt.AddStep(95, 0, true);
            step.IsDissociation = true;
            step.StepTemp = 0.2;
            exper.Program.Stages.Add(melt);

            // A fixed seed, so the noise and therefore the genotype calls repeat from run to run.
            var random = new Random(5);
            // i counts down, so readings are added from 95 °C down to 70 °C while CycleIndex
            // counts up 0..125; the first test expects TempData back in ascending order.
            for (int i = 125; i >= 0; i--)
            {
                double t = 70 + i * 0.2;
                var flr = new RawFlrData(1, 96) { StageIndex = 0, CycleIndex = (byte)(125 - i), Temp = t };
                flr.ChannelTemp[0] = t;
                for (int w = 0; w < layout.Length; w++)
                {
                    double melted = MeltFraction(layout[w], t);
                    double y = 3000 + 1000 * (w % 4);
                    // Amplitude 3000 to 6000 by w % 4 times the unmelted share, plus a background
                    // of 600 to 800 by w % 5 that falls 6 per °C, plus noise of ±2. Well 5 at 70
                    // °C: 4000 × 1 + 600 ≈ 4600.
                    flr.Intensities[0][w] = y * melted + 600 + 50 * (w % 5) - 6 * (t - 70) + (random.NextDouble() - 0.5) * 4;
                    flr.RawIntensities[0][w] = flr.Intensities[0][w];
                }
                exper.RawData.Add(flr);
            }
            return exper;
        }

        /// <summary>
        /// Returns the share still unmelted at t: a logistic step from 1 to 0 that is exactly 0.5
        /// at the given Tm and falls over about a degree.
        /// </summary>
        private static double MeltFraction(char genotype, double t)
        {
            Func<double, double> unmelted = tm => 1 / (1 + Math.Exp((t - tm) / 0.4));
            switch (genotype)
            {
                case 'A': return unmelted(82.0);
                case 'B': return unmelted(82.8);
                // The weights sum to 1, so heterozygotes start at the same level but melt over a
                // wider range because of the 80.8 °C heteroduplex term.
                case 'H': return 0.35 * unmelted(82.0) + 0.35 * unmelted(82.8) + 0.3 * unmelted(80.8);
                default: return 0;
            }
        }

        private static HRMWcResult Well(Experiment exper, int wellIndex)
        {
            return exper.Analysis.Result.HRMResult.AssayResults.Find("HRM1", 0).HRMWcResults.Single(x => x.WellIndex == wellIndex);
        }

        /// <summary>
        /// The genotypes in the layout's letters (Undetermined = N), '.' for wells without a result.
        /// </summary>
        private static string Genotypes(Experiment exper, int wellCount)
        {
            var results = exper.Analysis.Result.HRMResult.AssayResults.Single().HRMWcResults;
            return new string(Enumerable.Range(0, wellCount).Select(w =>
            {
                var wc = results.FirstOrDefault(x => x.WellIndex == w);
                if (wc == null)
                    return '.';
                return wc.Genotype == SnpGenotype.Homozygote1 ? 'A' : wc.Genotype == SnpGenotype.Homozygote2 ? 'B'
                    : wc.Genotype == SnpGenotype.Heterozygote ? 'H' : wc.Genotype == SnpGenotype.Undetermined ? 'N' : '?';
            }).ToArray());
        }

        private static double RegionMean(HRMWcResult wc, double start, double stop)
        {
            // Averages the aligned values whose temperature lies in [start, stop], pairing
            // AlignedData and TempData by index.
            return wc.AlignedData.Where((y, i) => wc.TempData[i] >= start && wc.TempData[i] <= stop).Average();
        }

        [Fact]
        public void HrmStep_DefaultsTheRegionsAndTypesAndComparesEveryWell()
        {
            var exper = CreateExperiment(StandardLayout);
            // Runs the HRM step alone with no assay setting present, so the defaults are filled
            // in.
            new HRMAnalysisAlgorithm().Execute(exper);

            var setting = exper.Analysis.Setting.HRMSetting.HRMAssaySettings.Single();
            // The defaults are the first and last 2.5 °C of the 70–95 °C span; rounding to 6
            // places absorbs floating-point drift from the 0.2 °C steps.
            Assert.Equal(new[] { 70, 72.5, 92.5, 95 }, new[] { setting.PreMeltStart, setting.PreMeltStop, setting.PostMeltStart, setting.PostMeltStop }.Select(x => Math.Round(x, 6)));
            Assert.Equal(StandardLayout, Genotypes(exper, StandardLayout.Length));

            var well0 = Well(exper, 0);
            Assert.Equal(126, well0.TempData.Length);
            Assert.Equal(well0.TempData.OrderBy(x => x), well0.TempData);
            Assert.Equal(100, RegionMean(well0, 70, 72.5), 6);

            var ntc = Well(exper, 24);
            // A no-template well aligns to a flat zero and gets no difference curve.
            Assert.All(ntc.AlignedData, y => Assert.Equal(0, y));
            Assert.Null(ntc.DifferenceData);
            // Homozygote 1 wells stay within 3 of the reference curve, while wells 8 (B) and 16
            // (H) differ by more than 10 somewhere.
            Assert.All(new[] { 0, 1, 2, 3, 4, 5 }, w => Assert.InRange(Well(exper, w).DifferenceData.Max(d => Math.Abs(d)), 0, 3));
            Assert.All(new[] { 8, 16 }, w => Assert.True(Well(exper, w).DifferenceData.Max(d => Math.Abs(d)) > 10));
        }

        [Fact]
        public void FullAnalysis_MeltsThenRunsHrm()
        {
            var exper = CreateExperiment(StandardLayout);
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            // One melt result per well with a task: 6 A + 4 B + 4 H + 1 N = 15.
            Assert.Equal(StandardLayout.Count(c => c != '.'), exper.Analysis.Result.MeltResult.AssayResults.Single().WcResults.Count);
            Assert.Equal(StandardLayout, Genotypes(exper, StandardLayout.Length));
        }

        [Fact]
        public void RegionChange_RealignsAndComparesWithTheNewReferenceButKeepsGenotypes()
        {
            var exper = CreateExperiment(StandardLayout);
            new HRMAnalysisAlgorithm().Execute(exper);
            var setting = exper.Analysis.Setting.HRMSetting.HRMAssaySettings.Single();
            // Move both regions, clear Used, switch the reference to well 8 (a B well) and
            // hand-set well 0 to NTC, so the rerun's handling of each can be checked.
            setting.PreMeltStart = 76;
            setting.PreMeltStop = 78;
            setting.PostMeltStart = 86;
            setting.PostMeltStop = 88;
            setting.Used = false;
            exper.Analysis.Setting.HRMSetting.ReferenceWellIndex = 8;
            Well(exper, 0).Genotype = SnpGenotype.NTC;

            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.PrePostMeltRegionChanged).Execute(exper);

            Assert.True(setting.Used);
            Assert.Equal(SnpGenotype.NTC, Well(exper, 0).Genotype);
            Assert.Equal(100, RegionMean(Well(exper, 1), 76, 78), 6);
            Assert.Equal(0, RegionMean(Well(exper, 1), 86, 88), 6);
            Assert.All(Well(exper, 8).DifferenceData, d => Assert.Equal(0, d));
            // Difference is well minus reference; A melts 0.8 °C below B, so its curve dips more
            // than 20 under the B reference.
            Assert.True(Well(exper, 1).DifferenceData.Min() < -20);
        }

        [Fact]
        public void Alignment_KeepsAUserRegionAndMapsWellsOfOneGenotypeOntoOneCurve()
        {
            var exper = CreateExperiment("AAN");
            // A user setting present before the run is kept rather than replaced by defaults.
            var setting = new HRMAssayAnalysisSetting { DetectorName = "HRM1", ChannelIndex = 0, PreMeltStart = 74, PreMeltStop = 76, PostMeltStart = 88, PostMeltStop = 90 };
            exper.Analysis.Setting.HRMSetting.HRMAssaySettings.Add(setting);
            new HRMAnalysisAlgorithm().Execute(exper);

            Assert.Equal(74, setting.PreMeltStart);
            Assert.Equal(90, setting.PostMeltStop);
            HRMWcResult well0 = Well(exper, 0), well1 = Well(exper, 1);
            Assert.Equal(100, RegionMean(well0, 74, 76), 6);
            Assert.Equal(0, RegionMean(well0, 88, 90), 6);
            // Wells 0 and 1 differ in amplitude (3000 vs 4000) and background (600 vs 650), yet
            // their aligned curves agree within 1.
            Assert.InRange(well0.AlignedData.Select((y, i) => Math.Abs(y - well1.AlignedData[i])).Max(), 0, 1);
            Assert.Equal(SnpGenotype.Undetermined, Well(exper, 2).Genotype);
        }

        [Fact]
        public void Difference_FallsBackToTheMostCommonGenotypeWhenTheReferenceWellHasNoMelt()
        {
            var exper = CreateExperiment("BBB.AAAAA.HHH.N");
            exper.Analysis.Setting.HRMSetting.ReferenceWellIndex = 14;
            new HRMAnalysisAlgorithm().Execute(exper);

            var results = exper.Analysis.Result.HRMResult.AssayResults.Single().HRMWcResults;
            // Exactly one well has an all-zero difference curve, so it is the reference used in
            // place of well 14, and it lies among the A wells 4–8, the largest cluster.
            var reference = Assert.Single(results, x => x.DifferenceData != null && x.DifferenceData.All(d => d == 0));
            Assert.InRange(reference.WellIndex, 4, 8);
            var het = Well(exper, 10);
            for (int i = 0; i < het.DifferenceData.Length; i++)
                Assert.Equal(het.AlignedData[i] - reference.AlignedData[i], het.DifferenceData[i], 9);
        }

        [Fact]
        public void Genotypes_NameTheReferenceClusterFirstThenShiftsAndShapeChanges()
        {
            // Runs HRM on a fresh experiment with the given reference well (-1 for none) and
            // returns the calls as layout letters.
            Func<string, int, string> type = (layout, referenceWell) =>
            {
                var exper = CreateExperiment(layout);
                exper.Analysis.Setting.HRMSetting.ReferenceWellIndex = referenceWell;
                new HRMAnalysisAlgorithm().Execute(exper);
                return Genotypes(exper, layout.Length);
            };

            // The reference well's cluster is homozygote 1, whatever its melting temperature.
            Assert.Equal("BBBBBB..AAAA....HHHH....N", type(StandardLayout, 8));
            // One genotype is not split; with one other cluster, a shift and a shape change differ.
            Assert.Equal("AAAAAAAA", type("AAAAAAAA", -1));
            // A second cluster that is only shifted in Tm becomes homozygote 2.
            Assert.Equal("AAAAAABBB", type("AAAAAABBB", -1));
            // A second cluster with a wider melt becomes heterozygote.
            Assert.Equal("AAAAAAHHH", type("AAAAAAHHH", -1));
        }
    }
}
