/*
 * Each test builds a fresh plate through CreateAnalysedExperiment, whose optional hook can change
 * settings or wells before the Ct analysis runs. The tests then read the threshold, the
 * baseline-corrected curves, the Cts, the standard curve, concentrations and replicate statistics
 * from exper.Analysis. The last test calls CtCalcAlg.CalculateCt directly on short hand-made
 * curves.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms.Commons;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// The Ct path as the analysis runs it: CtAnalysisAlgorithm.Execute on an experiment with
    /// simulated amplification curves.
    /// </summary>
    [Collection("CalculateConfig")]
    public class CtAnalysisTests
    {
        /// <summary>
        /// Height of the simulated sigmoid; after baseline subtraction the curves should end near
        /// it.
        /// </summary>
        private const double Plateau = 6000;

        /// <summary>
        /// Five decades, with midpoints at about cycles 15, 18.3, 21.6, 25.0 and 28.3.
        /// </summary>
        private static readonly double[] StandardQuantities = { 1e6, 1e5, 1e4, 1e3, 1e2 };

        /// <summary>
        /// Standards in duplicate (wells 0-9), an unknown in duplicate (16, 17), a negative (24).
        /// </summary>
        private static Experiment CreateAnalysedExperiment(Action<Experiment> beforeAnalysis = null)
        {
            AmplificationExperiment.LoadDefaultCalculateConfig();
            Assay assay;
            var exper = AmplificationExperiment.Create(out assay);
            var quantities = new Dictionary<int, double>();
            for (int i = 0; i < StandardQuantities.Length; i++)
            {
                // Each standard goes in duplicate, in wells i and i + 5; for example, 1e4 fills
                // wells 2 and 7.
                foreach (int well in new[] { i, i + 5 })
                {
                    AmplificationExperiment.AddWell(exper, assay, well, "STD" + i, AssayTaskType.Standard, StandardQuantities[i]);
                    quantities[well] = StandardQuantities[i];
                }
            }
            foreach (int well in new[] { 16, 17 })
            {
                AmplificationExperiment.AddWell(exper, assay, well, "U1", AssayTaskType.Unknown, 0);
                // At 3e4 copies the midpoint is 15 + (6 − 4.477) × 3.32 ≈ 20.1, between the 1e5
                // and 1e4 standards.
                quantities[well] = 3e4;
            }
            // The negative well has no entry in quantities, so its curve doesn't amplify.
            AmplificationExperiment.AddWell(exper, assay, 24, "NTC", AssayTaskType.Negative, 0);
            AmplificationExperiment.FillRawData(exper, quantities, Plateau, 7);

            // The hook runs after the raw data is filled and before Execute, so the settings and
            // wells it changes are what the analysis uses.
            if (beforeAnalysis != null)
                beforeAnalysis(exper);
            new CtAnalysisAlgorithm().Execute(exper);
            return exper;
        }

        [Fact]
        public void Execute_GivesBaselineCorrectedCurvesThresholdAndCts()
        {
            var exper = CreateAnalysedExperiment();
            var result = exper.Analysis.Result;
            var setting = exper.Analysis.Setting.CtSetting.AssaySettings.Single();

            // With a 6000 plateau, the automatic threshold is expected to sit between 100 and 200.
            Assert.True(setting.Threshold >= 100 && setting.Threshold <= 200, "threshold " + setting.Threshold);

            double[] curve = exper.Analysis.CtData.GetIntensities(0, 0);
            Assert.Equal(AmplificationExperiment.Cycles, curve.Length);
            // Cycles 3-8 lie well before the 1e6 rise at cycle 15, so the corrected values there
            // should average near 0.
            Assert.InRange(curve.Skip(2).Take(6).Average(), -30, 30);
            Assert.InRange(curve.Last(), Plateau * 0.85, Plateau * 1.15);

            double[] cts = Enumerable.Range(0, 5).Select(w => result.GetWcResult(w, 0).Ct).ToArray();
            for (int i = 0; i < cts.Length; i++)
            {
                double expected = AmplificationExperiment.MidpointCycle(StandardQuantities[i]);
                // With this sigmoid, the curve reaches 150 when cycle − midpoint = −1.6 × ln 39 ≈
                // −5.9, so each Ct should fall a few cycles before its midpoint.
                Assert.InRange(cts[i], expected - 8, expected);
            }
            for (int i = 1; i < cts.Length; i++)
                Assert.InRange(cts[i] - cts[i - 1], 3.0, 3.65);

            Assert.Equal(0, result.GetWcResult(24, 0).Ct);
            // Well 30 has no task, so it has no result at all.
            Assert.Null(result.GetWcResult(30, 0));
        }

        [Fact]
        public void Execute_KeepsManualThresholdAndCrossesItLater()
        {
            var auto = CreateAnalysedExperiment();
            var manual = CreateAnalysedExperiment(exper =>
            {
                // With a manual threshold of 1500, the crossing comes where the sigmoid term
                // equals 1/4 of the plateau, about 1.8 cycles before the midpoint instead of about
                // 5.9.
                exper.Analysis.Setting.CtSetting.AssaySettings.Add(new CtAssayAnalysisSetting
                {
                    DetectorName = "GeneA", ChannelIndex = 0, AssayName = "GeneA",
                    AutomaticThreshold = false, Threshold = 1500,
                });
            });

            Assert.Equal(1500, manual.Analysis.Setting.CtSetting.AssaySettings.Single().Threshold);
            double autoCt = auto.Analysis.Result.GetWcResult(2, 0).Ct;
            double manualCt = manual.Analysis.Result.GetWcResult(2, 0).Ct;
            Assert.True(manualCt > autoCt + 1, string.Format("manual {0} auto {1}", manualCt, autoCt));
        }

        [Fact]
        public void Execute_SubtractsAManualBaselineAsSet()
        {
            // a baseline over every cycle leaves no amplification above it
            var manual = CreateAnalysedExperiment(exper =>
            {
                exper.Analysis.Setting.CtSetting.AssaySettings.Add(new CtAssayAnalysisSetting
                {
                    DetectorName = "GeneA", ChannelIndex = 0, AssayName = "GeneA",
                    AutomaticBaseline = false, BaselineStart = 3, BaselineEnd = AmplificationExperiment.Cycles,
                });
            });

            // With this baseline, no standard crosses the threshold, and each gets Ct 0.
            Assert.All(Enumerable.Range(0, 10), w => Assert.Equal(0, manual.Analysis.Result.GetWcResult(w, 0).Ct));
            Assert.InRange(manual.Analysis.CtData.GetIntensities(0, 0).Max(), -1, 1);
        }

        [Fact]
        public void Execute_BuildsStandardCurveConcentrationsAndReplicateMeans()
        {
            var exper = CreateAnalysedExperiment();
            var result = exper.Analysis.Result;

            var stdCurve = result.StandardResults.Single();
            // Five concentrations, each in duplicate.
            Assert.Equal(10, stdCurve.NumberOfValidStandard);
            // For 100 % efficiency the slope is −log2(10) ≈ −3.32 cycles per decade.
            Assert.InRange(stdCurve.Slope, -3.6, -3.05);
            Assert.InRange(stdCurve.Efficiency, 0.9, 1.1);
            Assert.True(stdCurve.RSquare > 0.99);

            foreach (int well in new[] { 16, 17 })
                Assert.InRange(result.GetWcResult(well, 0).Concentration, 2e4, 4.5e4);
            Assert.Equal(0, result.GetWcResult(24, 0).Concentration);

            var unknown = result.ScResults.Single(x => x.SampleId == "U1");
            // CtMean is the plain mean of the two replicate Cts.
            Assert.Equal((result.GetWcResult(16, 0).Ct + result.GetWcResult(17, 0).Ct) / 2, unknown.CtMean, 6);
            Assert.True(unknown.CtSD < 0.5);
            Assert.InRange(unknown.ConcentrationMean, 2e4, 4.5e4);
        }

        [Fact]
        public void StandardCurve_NeedsTwoConcentrations()
        {
            // Clearing wells 1-9 leaves well 0 as the only standard, so the curve has a single
            // concentration.
            var exper = CreateAnalysedExperiment(e =>
            {
                foreach (var well in e.Plate.Wells.Where(w => w.WellIndex > 0 && w.WellIndex < 10))
                    well.Tasks.Clear();
            });
            var result = exper.Analysis.Result;

            Assert.Equal(1, result.StandardResults.Single().NumberOfValidStandard);
            Assert.Equal(0, result.StandardResults.Single().Slope);
            Assert.True(result.GetWcResult(16, 0).Ct > 0);
            // The unknown still gets a Ct, but with no slope it gets no concentration.
            Assert.Equal(0, result.GetWcResult(16, 0).Concentration);
        }

        [Fact]
        public void CalculateCt_InterpolatesTheLastUpwardCrossing()
        {
            // Noise crosses the threshold at cycle 2 and falls back; the rise crosses between
            // cycles 5 and 6 (1-based), a quarter of the way.
            double[] curve = { 0, 12, 0, 0, 5, 25, 40 };
            // Between cycle 5 (5) and cycle 6 (25), the crossing lies at 5 + (10 − 5) / (25 − 5) =
            // 5.25.
            Assert.Equal(5.25, CtCalcAlg.CalculateCt(curve, 10), 6);
            // A curve that never reaches the threshold gets 0.
            Assert.Equal(0, CtCalcAlg.CalculateCt(new double[] { 1, 2, 3 }, 10));
            // A curve above the threshold from its first value has no upward crossing and also
            // gets 0.
            Assert.Equal(0, CtCalcAlg.CalculateCt(new double[] { 11, 12, 13 }, 10));
        }
    }
}
