/*
 * Checks relative quantification in two ways. End to end, it simulates target and control
 * amplification from known quantities and runs the normal analysis. In isolation, it writes
 * replicate summaries into ScResults, runs only RelativeAnalysisAlgorithm and reads RqResult after
 * each call. The isolated cases trace ΔCt, ΔΔCt, standard-curve ratios and their bounds with exact
 * numbers. They also show which samples or targets drop out, how two endogenous controls combine,
 * the gene-study entry through RqAnalysisContext, and how MergedStudyExperiment re-links tasks to
 * its own detectors.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Algorithms.Relative;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// Relative quantification: the full analysis of a relative experiment (Ct step, then the
    /// relative step), the rules on replicate summaries, and the gene-study entry point.
    /// </summary>
    [Collection("CalculateConfig")]
    public class RelativeAnalysisTests
    {
        /// <summary>
        /// Target GeneA on FAM, endogenous control GAPDH on HEX, both in every well. Per sample
        /// (triplicates) the target and control quantities: "Ref" 1e5/1e5; "Up" 8e5/2e5 (twice
        /// the input, four-fold expression); "Down" 2.5e4/1e5 (a quarter). Standards 1e6..1e3 in
        /// duplicate carry both assays.
        /// </summary>
        internal static Experiment CreateAnalysedExperiment(RqAnalysisSetting setting)
        {
            AmplificationExperiment.LoadDefaultCalculateConfig();
            Assay target;
            // Create returns the experiment and its target assay; the lines below make it a
            // two-channel relative run, with GAPDH on HEX flagged as endogenous control.
            Experiment exper = AmplificationExperiment.Create(out target);
            exper.Properties.ExperimentType = ExperimentType.Relative;
            exper.Properties.ValidChannelCount = 2;
            Dye hex = new Dye("HEX", 2, true);
            exper.Dyes.Add(hex);
            Detector gapdh = new Detector { Name = "GAPDH", IsEndogenousControl = true };
            Assay control = gapdh.AddAssay("GAPDH", hex);
            exper.Detectors.Add(gapdh);
            exper.Analysis.Setting.RqSetting = setting;

            var targetQuantities = new Dictionary<int, double>();
            var controlQuantities = new Dictionary<int, double>();
            // Adds both assays to a well and records the quantities the simulated curves start
            // from.
            Action<int, string, AssayTaskType, double, double> addWell = (well, sampleId, taskType, targetQuantity, controlQuantity) =>
            {
                // Only standards get a known quantity; unknowns get 0.
                double known = taskType == AssayTaskType.Standard ? targetQuantity : 0;
                AmplificationExperiment.AddWell(exper, target, well, sampleId, taskType, known);
                AmplificationExperiment.AddWell(exper, control, well, sampleId, taskType, known);
                targetQuantities[well] = targetQuantity;
                controlQuantities[well] = controlQuantity;
            };
            for (int i = 0; i < 3; i++)
            {
                // Triplicates at wells 0–2, 8–10 and 16–18; the target-to-control ratio is 1 for
                // Ref, 4 for Up and 0.25 for Down.
                addWell(i, "Ref", AssayTaskType.Unknown, 1e5, 1e5);
                addWell(8 + i, "Up", AssayTaskType.Unknown, 8e5, 2e5);
                addWell(16 + i, "Down", AssayTaskType.Unknown, 2.5e4, 1e5);
            }
            for (int i = 0; i < 4; i++)
            {
                // 1e6, 1e5, 1e4 and 1e3, in wells 32–35 and again in 40–43.
                double quantity = Math.Pow(10, 6 - i);
                addWell(32 + i, "STD" + i, AssayTaskType.Standard, quantity, quantity);
                addWell(40 + i, "STD" + i, AssayTaskType.Standard, quantity, quantity);
            }

            // Two one-channel runs of simulated curves, joined into FAM and HEX.
            AmplificationExperiment.FillTwoChannelRawData(exper, targetQuantities, 6000, 7, controlQuantities, 5000, 11);

            // The normal analysis runs the Ct step, whose summaries the relative step then reads.
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            return exper;
        }

        private static RqSdResult Result(RqResult result, string sampleId)
        {
            return result.SdResults.Single(x => x.SampleId == sampleId && x.DetectorName == "GeneA");
        }

        [Fact]
        public void Analysis_DeltaDeltaCt_GivesFoldChangesAgainstControlAndReference()
        {
            // No names in the setting: the detector flagged as endogenous control is used.
            var exper = CreateAnalysedExperiment(new RqAnalysisSetting { Algorithm = RqAnalysisAlgorithm.DDCt, ReferenceSampleId = "Ref" });
            RqResult rq = exper.Analysis.Result.RqResult;

            // One target row per sample, in layout order, and none for the control.
            Assert.Equal(new[] { "Ref", "Up", "Down" }, rq.SdResults.Select(x => x.SampleId).ToArray());
            Assert.Equal(1, Result(rq, "Ref").Avg, 9);
            Assert.Equal(0, Result(rq, "Ref").DeltaDeltaCt, 9);

            RqSdResult up = Result(rq, "Up");
            var ctMeans = exper.Analysis.Result.ScResults.Where(x => x.SampleId == "Up").ToDictionary(x => x.DetectorName, x => x.CtMean);
            // ΔCt is the target's mean Ct minus the control's, both taken from the sample's
            // replicate summaries.
            Assert.Equal(ctMeans["GeneA"] - ctMeans["GAPDH"], up.DeltaCtMean, 9);
            // A four-fold ratio gives ΔΔCt ≈ −2 and RQ ≈ 2² = 4; the ranges leave room for the
            // simulated curves.
            Assert.InRange(up.DeltaDeltaCt, -2.2, -1.8);
            Assert.InRange(up.Avg, 3.5, 4.6);
            // Down has a quarter of Ref's ratio, so ΔΔCt ≈ +2 and RQ ≈ 0.25.
            Assert.InRange(Result(rq, "Down").DeltaDeltaCt, 1.8, 2.2);
            Assert.InRange(Result(rq, "Down").Avg, 0.22, 0.29);
        }

        [Fact]
        public void Analysis_StandardCurve_GivesNormalizedQuantityRatios()
        {
            var exper = CreateAnalysedExperiment(new RqAnalysisSetting
            {
                Algorithm = RqAnalysisAlgorithm.Std, ReferenceSampleId = "Ref", EndogenousControlDetectors = new[] { "GAPDH" },
            });
            RqResult rq = exper.Analysis.Result.RqResult;

            Assert.Equal(3, rq.SdResults.Count);
            // The normalised quantity is the target/control ratio divided by Ref's, so Ref is
            // exactly 1.
            Assert.Equal(1, Result(rq, "Ref").NormalizedQuantityMean, 9);
            Assert.InRange(Result(rq, "Up").NormalizedQuantityMean, 3.5, 4.6);
            // In this mode Avg is the normalised mean itself.
            Assert.Equal(Result(rq, "Up").NormalizedQuantityMean, Result(rq, "Up").Avg);
            Assert.InRange(Result(rq, "Down").Avg, 0.22, 0.29);
        }

        /// <summary>
        /// An experiment whose Ct step is done: target GeneA (FAM), endogenous control GAPDH
        /// (HEX), reference sample "Ref"; summaries are put on by <see cref="AddSummary"/>.
        /// </summary>
        private static Experiment CreateSummarisedExperiment(out Assay target, out Assay control)
        {
            // No wells or raw data: the relative step works from ScResults alone. GAPDH is not
            // flagged here but named in the setting.
            var exper = new Experiment(ExperimentType.Relative, 2, PlateType.Pt96);
            target = new Detector { Name = "GeneA" }.AddAssay("GeneA", new Dye("FAM", 1, true));
            control = new Detector { Name = "GAPDH" }.AddAssay("GAPDH", new Dye("HEX", 2, true));
            exper.Detectors.Add(target.Detector);
            exper.Detectors.Add(control.Detector);
            exper.Analysis.Setting.RqSetting = new RqAnalysisSetting { ReferenceSampleId = "Ref", EndogenousControlDetectors = new[] { "GAPDH" } };
            return exper;
        }

        private static void AddSummary(Experiment exper, string sampleId, Assay assay, double ctMean, double ctSD, double quantity, double quantitySD)
        {
            // One replicate summary; ConcentrationMean holds the quantity the standard-curve mode
            // uses.
            exper.Analysis.Result.ScResults.Add(new CtScResult(sampleId, assay, AssayTaskType.Unknown)
            {
                CtMean = ctMean, CtSD = ctSD, ConcentrationMean = quantity, ConcentrationSD = quantitySD,
            });
        }

        private static RqResult Analyse(Experiment exper, RqAnalysisAlgorithm algorithm)
        {
            // Sets the mode and reruns only the relative step, so one experiment can be analysed
            // in both modes.
            exper.Analysis.Setting.RqSetting.Algorithm = algorithm;
            new RelativeAnalysisAlgorithm().Execute(exper);
            return exper.Analysis.Result.RqResult;
        }

        private static void AssertValues(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], 9);
        }

        [Fact]
        public void MissingCtOrQuantity_LeavesTheSampleOrTargetOut()
        {
            Assay target, control;
            var exper = CreateSummarisedExperiment(out target, out control);
            Assay geneB = new Detector { Name = "GeneB" }.AddAssay("GeneB", new Dye("ROX", 3, true));
            exper.Detectors.Add(geneB.Detector);
            AddSummary(exper, "Ref", target, 25, 0, 100, 0);
            AddSummary(exper, "Ref", control, 20, 0, 100, 0);
            AddSummary(exper, "Ref", geneB, 0, 0, 0, 0);
            // NoTarget has a zero target Ct and NoControl no control row, so neither appears in
            // either mode.
            AddSummary(exper, "NoTarget", target, 0, 0, 0, 0);
            AddSummary(exper, "NoTarget", control, 20, 0, 100, 0);
            AddSummary(exper, "NoControl", target, 24, 0, 200, 0);
            AddSummary(exper, "S", target, 24, 0, 200, 0);
            AddSummary(exper, "S", control, 20, 0, 0, 0);
            AddSummary(exper, "S", geneB, 22, 0, 300, 0);

            // GeneB has no Ct in the reference sample, so it has no results at all; in
            // standard-curve mode S also drops out, its control having no quantity.
            RqResult rq = Analyse(exper, RqAnalysisAlgorithm.DDCt);
            // ΔΔCt mode needs only Cts, so S stays despite its zero control quantity.
            Assert.Equal(new[] { "Ref/GeneA", "S/GeneA" }, rq.SdResults.Select(x => x.SampleId + "/" + x.DetectorName).ToArray());
            rq = Analyse(exper, RqAnalysisAlgorithm.StandardCurve);
            Assert.Equal(new[] { "Ref/GeneA" }, rq.SdResults.Select(x => x.SampleId + "/" + x.DetectorName).ToArray());
        }

        [Fact]
        public void Bounds_SpanTheChosenNumberOfStandardDeviations()
        {
            Assay target, control;
            var exper = CreateSummarisedExperiment(out target, out control);
            // The SDs combine as root sums of squares: Ref √(0.3² + 0.4²) = 0.5, S √(0.6² + 0.8²)
            // = 1.
            AddSummary(exper, "Ref", target, 25, 0.3, 100, 10);
            AddSummary(exper, "Ref", control, 20, 0.4, 50, 0);
            AddSummary(exper, "S", target, 24, 0.6, 400, 40);
            AddSummary(exper, "S", control, 21, 0.8, 50, 5);

            // ΔCt 5 ± 0.5 and 3 ± 1: ΔΔCt -2, RQ 4 between 2^1 and 2^3.
            RqResult rq = Analyse(exper, RqAnalysisAlgorithm.DDCt);
            RqSdResult reference = Result(rq, "Ref");
            RqSdResult s = Result(rq, "S");
            AssertValues(new[] { 5, 0.5, 0, 1, Math.Pow(2, 0.5), Math.Pow(2, -0.5) },
                new[] { reference.DeltaCtMean, reference.DeltaCtSD, reference.DeltaDeltaCt, reference.Avg, reference.Max, reference.Min });
            // Each sample's bounds use only its own ΔCt SD: S spans 2^(2 ± 1) and Ref 2^(0 ± 0.5),
            // with no share of the other's SD.
            AssertValues(new double[] { 3, 1, -2, 4, 8, 2 }, new[] { s.DeltaCtMean, s.DeltaCtSD, s.DeltaDeltaCt, s.Avg, s.Max, s.Min });

            // Two SDs: 2^(2 ± 2) gives 16 and 1.
            exper.Analysis.Setting.RqSetting.StandardDeviations = 2;
            s = Result(Analyse(exper, RqAnalysisAlgorithm.DDCt), "S");
            AssertValues(new double[] { 16, 1 }, new[] { s.Max, s.Min });
            // A confidence level of 95 uses z ≈ 1.959964 in place of the SD count even though
            // StandardDeviations is still 2; compared to 4 places.
            exper.Analysis.Setting.RqSetting.ConfidenceLevel = 95;
            s = Result(Analyse(exper, RqAnalysisAlgorithm.DDCt), "S");
            Assert.Equal(Math.Pow(2, 2 + 1.959964), s.Max, 4);

            // Quantity ratios 2 (CV 0.1) and 8 (CV 0.1 and 0.1): normalised 1 ± 0.1 and 4 ± 4·√0.02.
            exper.Analysis.Setting.RqSetting.ConfidenceLevel = 0;
            exper.Analysis.Setting.RqSetting.StandardDeviations = 0;
            // With both options at 0, the standard-curve bounds come out as mean ± one SD, linear
            // rather than powers of 2.
            rq = Analyse(exper, RqAnalysisAlgorithm.StandardCurve);
            reference = Result(rq, "Ref");
            s = Result(rq, "S");
            // Ref's own CV of 0.1 does not enter S's SD; 4·√0.02 ≈ 0.566.
            double sd = 4 * Math.Sqrt(0.02);
            AssertValues(new[] { 1, 0.1, 1 }, new[] { reference.NormalizedQuantityMean, reference.NormalizedQuantityStdDev, reference.Avg });
            AssertValues(new[] { 4, sd, 4, 4 + sd, 4 - sd }, new[] { s.NormalizedQuantityMean, s.NormalizedQuantityStdDev, s.Avg, s.Max, s.Min });
        }

        [Fact]
        public void TwoEndogenousControls_AreAveraged()
        {
            Assay target, control;
            var exper = CreateSummarisedExperiment(out target, out control);
            Assay actb = new Detector { Name = "ACTB", IsEndogenousControl = true }.AddAssay("ACTB", new Dye("ROX", 3, true));
            exper.Detectors.Add(actb.Detector);
            // Both controls are named in the setting, and ACTB also carries the flag.
            exper.Analysis.Setting.RqSetting.EndogenousControlDetectors = new[] { "GAPDH", "ACTB" };
            AddSummary(exper, "Ref", target, 25, 0, 100, 0);
            AddSummary(exper, "Ref", control, 20, 0, 50, 0);
            AddSummary(exper, "Ref", actb, 22, 0, 200, 0);
            AddSummary(exper, "S", target, 24, 0, 800, 0);
            AddSummary(exper, "S", control, 21, 0.6, 100, 0);
            AddSummary(exper, "S", actb, 21, 0.8, 400, 0);

            // Control Ct: the mean (21 in both), SD √(0.6² + 0.8²) / 2; control quantity: the
            // geometric mean (100, then 200).
            RqResult rq = Analyse(exper, RqAnalysisAlgorithm.DDCt);
            // ACTB, as a control, gets no rows of its own.
            Assert.Equal(new[] { "GeneA" }, rq.SdResults.Select(x => x.DetectorName).Distinct().ToArray());
            // ΔCt is 25 − 21 = 4 for Ref and 24 − 21 = 3 for S, so ΔΔCt is −1 and RQ 2; S's target
            // SD is 0, so its ΔCt SD is the control SD √(0.36 + 0.64)/2 = 0.5.
            AssertValues(new[] { -1, 0.5, 2 }, new[] { Result(rq, "S").DeltaDeltaCt, Result(rq, "S").DeltaCtSD, Result(rq, "S").Avg });
            // The ratios are 100/100 = 1 for Ref and 800/200 = 4 for S, so S normalises to 4.
            Assert.Equal(4, Result(Analyse(exper, RqAnalysisAlgorithm.StandardCurve), "S").Avg, 9);
        }

        [Fact]
        public void Study_FillsTheStudyResultFromTheMergedExperiment()
        {
            Assay target, control;
            // Only the two assays are used; the experiment built here is not analysed.
            CreateSummarisedExperiment(out target, out control);
            // The study's own setting is used: reference S, the control found by its flag.
            var study = new GeneStudyInfo
            {
                MergedExperiment = new MergedStudyExperiment(),
                RqSetting = new RqAnalysisSetting { Algorithm = RqAnalysisAlgorithm.DeltaDeltaCt, ReferenceSampleId = "S" },
                RqResult = new RqResult(),
            };
            study.MergedExperiment.Detectors.Add(target.Detector);
            study.MergedExperiment.Detectors.Add(control.Detector);
            // Flagged after being added; the study's setting names no control, so this flag is
            // what selects it.
            control.Detector.IsEndogenousControl = true;
            study.MergedExperiment.ScResults.Add(new CtScResult("Ref", target, AssayTaskType.Unknown) { CtMean = 25 });
            study.MergedExperiment.ScResults.Add(new CtScResult("Ref", control, AssayTaskType.Unknown) { CtMean = 20 });
            study.MergedExperiment.ScResults.Add(new CtScResult("S", target, AssayTaskType.Unknown) { CtMean = 24 });
            study.MergedExperiment.ScResults.Add(new CtScResult("S", control, AssayTaskType.Unknown) { CtMean = 21 });

            // The context wraps the study, so the step reads the merged experiment's summaries and
            // the study's setting and fills study.RqResult.
            new RelativeAnalysisAlgorithm().Execute(new RqAnalysisContext(study));

            // With S as reference, Ref's ΔCt of 5 against S's 3 gives ΔΔCt 2 and RQ 2^-2 = 0.25,
            // while S is 1; rows come in Ref, S order.
            AssertValues(new[] { 0.25, 1 }, study.RqResult.SdResults.Select(x => x.Avg).ToArray());
        }

        [Fact]
        public void MergedExperiment_PointsTasksOfLaterRunsAtTheKeptDetector()
        {
            // Two distinct detectors sharing the name GeneA, one kept in the merged experiment and
            // one belonging to a run.
            Assay first = new Detector { Name = "GeneA" }.AddAssay("GeneA", new Dye("FAM", 1, true));
            Assay second = new Detector { Name = "GeneA" }.AddAssay("GeneA", new Dye("FAM", 1, true));
            var runWell = new Well(5);
            runWell.AddAssayTask(second, AssayTaskType.Unknown, 0);
            var merged = new MergedStudyExperiment();
            merged.Detectors.Add(first.Detector);
            var well = new Well(0);
            // The merged well starts out holding the run's own task object.
            well.Tasks.Add(runWell.Tasks[0]);
            merged.Wells.Add(well);

            // Re-links the merged wells' tasks to the merged experiment's detector with the same
            // name.
            MergedStudyExperiment.AssociateRelatedObjects(merged);

            Assert.Same(first.Detector, well.Tasks[0].Detector);
            Assert.Same(first, well.Tasks[0].AssayTasks.Single().Assay);
            Assert.Equal(AssayTaskType.Unknown, well.Tasks[0].AssayTasks.Single().TaskType);
            // The run's task still points at its own detector, so the merged well must now hold a
            // different task object.
            Assert.Same(second.Detector, runWell.Tasks[0].Detector);
        }
    }
}
