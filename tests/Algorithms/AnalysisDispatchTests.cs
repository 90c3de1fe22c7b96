/*
 * Runs whole analyses through AlgorithmManager on a plate of simulated curves and checks the
 * results: Cts, the standard curve and replicate means from the full analysis, Ct algorithms
 * looked up by name, QC rules applied after analysis, and the run algorithm's per-well averaging.
 * Each test builds its own experiment, so no analysis result is shared between tests.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Algorithms.QC;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// The xUnit collection keeps these tests from running in parallel with other tests in it that
    /// also call the static CalculateConfig.SetThreshold.
    /// </summary>
    [Collection("CalculateConfig")]
    public class AnalysisDispatchTests
    {
        /// <summary>
        /// Standards of 1e6, 1e4 and 1e2 copies in wells 0-2 rise at about cycles 15, 21.6 and
        /// 28.3, and the two unknowns (1e3) rise at about 25.0; seed 11 makes the noise the same on
        /// every call.
        /// </summary>
        private static Experiment CreateAbsoluteExperiment()
        {
            // Loads the default analysis settings before any analysis runs on this experiment.
            AmplificationExperiment.LoadDefaultCalculateConfig();
            Assay assay;
            var exper = AmplificationExperiment.Create(out assay);
            var quantities = new Dictionary<int, double>();
            double[] standards = { 1e6, 1e4, 1e2 };
            for (int i = 0; i < standards.Length; i++)
            {
                AmplificationExperiment.AddWell(exper, assay, i, "STD" + i, AssayTaskType.Standard, standards[i]);
                quantities[i] = standards[i];
            }
            // The positive well is given a known concentration of 0 but still amplifies, because
            // quantities[10] gives it a curve for 1e5 copies (midpoint about cycle 18.3).
            AmplificationExperiment.AddWell(exper, assay, 10, "P", AssayTaskType.Positive, 0);
            quantities[10] = 1e5;
            // The water well gets no entry in quantities, so its curve is only baseline, drift and
            // noise and is expected to yield Ct 0.
            AmplificationExperiment.AddWell(exper, assay, 11, "NTC", AssayTaskType.Water, 0);
            AmplificationExperiment.AddWell(exper, assay, 12, "U", AssayTaskType.Unknown, 0);
            AmplificationExperiment.AddWell(exper, assay, 13, "U", AssayTaskType.Unknown, 0);
            quantities[12] = 1e3;
            quantities[13] = 1e3;
            AmplificationExperiment.FillRawData(exper, quantities, 6000, 11);
            return exper;
        }

        [Fact]
        public void FullAnalysis_GivesCtsStandardCurveAndReplicateMeans()
        {
            var exper = CreateAbsoluteExperiment();
            // The program has no melt stage, so the melt result is expected to hold no assay
            // results.
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.PcrAnalysisSettingChanged).Execute(exper);

            var result = exper.Analysis.Result;
            Assert.True(result.GetWcResult(0, 0).Ct > 0);
            Assert.Equal(0, result.GetWcResult(11, 0).Ct);
            // The simulation moves the curve 3.32 cycles per ten-fold step, which is 100 %
            // efficiency, so the fitted value should land near 1.
            Assert.InRange(result.StandardResults.Single().Efficiency, 0.85, 1.15);
            var unknown = result.ScResults.Single(x => x.SampleId == "U");
            // The unknowns were simulated at 1e3 copies, so the mean concentration must fall
            // within a factor of two of that.
            Assert.InRange(unknown.ConcentrationMean, 500, 2000);
            Assert.Empty(result.MeltResult.AssayResults);
        }

        [Fact]
        public void CtAlgorithm_UnknownNamesFallBackToLinregAndSecondDerivativeUsesTheKnee()
        {
            var manager = (IAnalysisAlgorithmManagerEx)AlgorithmManager.Analysis;
            Assert.Equal(new[] { "Default", "high_sensitivity", "Linreg", "MaxSecondDerivative", "Absolute", "Relative" },
                manager.GetCtAlgorithmInfos().Select(x => x.Name).ToArray());
            // A name that isn't registered gives an algorithm of the same type as "Linreg".
            Assert.IsType(manager.GetCtAlgorithm("Linreg").GetType(), manager.GetCtAlgorithm("no such algorithm"));

            var linreg = CreateAbsoluteExperiment();
            manager.GetCtAlgorithm("Linreg").Execute(linreg);
            var knee = CreateAbsoluteExperiment();
            manager.GetCtAlgorithm("MaxSecondDerivative").Execute(knee);

            // The knee (maximum of the second derivative) lies above the threshold crossing.
            Assert.True(knee.Analysis.Result.GetWcResult(0, 0).Ct > linreg.Analysis.Result.GetWcResult(0, 0).Ct);
            Assert.Equal(0, knee.Analysis.Result.GetWcResult(11, 0).Ct);
        }

        [Fact]
        public void Qc_ChecksControlsStandardCurveAndReplicates()
        {
            var exper = CreateAbsoluteExperiment();
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            var setting = new QcSetting();
            // Adds the default rule of each known QC role.
            foreach (var role in KnownQcRules.AllRoleIds)
                setting.Rules.Add(KnownQcRules.GetDefaultRule(role));

            var results = new QcAlg().Execute(exper, setting);

            Assert.True(results.Single(x => x.RoleId == KnownQcRules.NegativeControl).IsPassed);
            Assert.True(results.Single(x => x.RoleId == KnownQcRules.PositiveControl).IsPassed);
            Assert.True(results.Single(x => x.RoleId == KnownQcRules.StandardCurveRSquare).IsPassed);
            // Only "U" has more than one well; each standard sample name is used once.
            Assert.Equal("U", results.Single(x => x.RoleId == KnownQcRules.ReplicateCtSD).SampleId);

            // The positive well rises near cycle 18, so a maximum of 5 is expected to fail when
            // this rule alone is run.
            var strict = new QcRule { RoleId = KnownQcRules.PositiveControl, MaxValue = 5 };
            Assert.False(new QcAlg().ExecuteRule(exper, setting, strict).Single().IsPassed);
        }

        [Fact]
        public void RunAlgorithm_AveragesEachWellsSamplesWithoutTheExtremes()
        {
            // Two wells of four readings each: for the first well, dropping 10 and 100 leaves 12
            // and 14, mean 13; the second well's four 5s give 5.
            var flr = new RunChannelFlr { Flrs = new double[] { 10, 12, 14, 100, 5, 5, 5, 5 } };
            Assert.Equal(new[] { 13.0, 5.0 }, AlgorithmManager.RunAlgorithm.Execute(flr));
        }
    }
}
