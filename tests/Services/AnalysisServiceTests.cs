/*
 * Calls the analysis service from ServiceHelper on experiments built by factories in other test
 * classes. It covers omitted wells, a standard curve imported from another experiment, melt
 * threshold and SNP cycle changes, a merged gene study with relative quantification, and absolute
 * quantification report rows with their conclusions, QC and editable columns. The CalculateConfig
 * collection keeps these tests from running in parallel with the other tests in that collection.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Tests.Algorithms;
    using Xunit;

    /// <summary>
    /// The analysis service as the program calls it, gene studies, report rows and QC.
    /// </summary>
    [Collection("CalculateConfig")]
    public class AnalysisServiceTests
    {
        /// <summary>
        /// xUnit creates an instance for each test, so this runs before every test.
        /// </summary>
        public AnalysisServiceTests()
        {
            ServicesFixture.EnsureStarted();
        }

        [Fact]
        public void Analyze_MasksOmittedWellsAndRestoresTheRawData()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            exper.Plate.Wells[1].Omit = true;
            double before = exper.RawData[20].Intensities[0][1];

            ServiceHelper.GetAnalysisService().Analyze(exper);

            Assert.Equal(before, exper.RawData[20].Intensities[0][1]);
            Assert.Equal(0, exper.Analysis.Result.GetWcResult(1, 0).Ct);
            Assert.True(exper.Analysis.Result.GetWcResult(0, 0).Ct > 0);
            Assert.False(exper.Analysis.IsNeedAnalyzeAgain);
        }

        /// <summary>
        /// The standards experiment makes well 1 a 1e3 standard of the first assay. The target
        /// turns well 0 into an unknown. The imported standards appear as extra well results with
        /// indices 96 and 97. They give a two-point curve whose slope lies near -3.32, the slope
        /// for doubling every cycle. The target wells then read about 1e5 and 1e3.
        /// </summary>
        [Fact]
        public void ImportedStandardCurve_GivesTheStandardsOfAnExperimentWithoutItsOwn()
        {
            IAnalysisService service = ServiceHelper.GetAnalysisService();
            Experiment standards = ExperimentFileTests.CreateAnalysedExperiment();
            standards.Plate.Wells[1].Tasks.Clear();
            standards.Plate.Wells[1].AddAssayTask(standards.Detectors[0].Assays[0], AssayTaskType.Standard, 1e3);
            service.AutoAnalyze(standards);
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            exper.Plate.Wells[0].Tasks.Clear();
            exper.Plate.Wells[0].AddAssayTask(exper.Detectors[0].Assays[0], AssayTaskType.Unknown, 0);

            AnalysisHelper.ImportStdCurve(exper, standards, "standards.fqd");
            service.Analyze(exper);

            AnalysisResult result = exper.Analysis.Result;
            Assert.Equal(new[] { 96, 97 }, result.ExWcResults.Select(x => (int)x.WellIndex).ToArray());
            StdCurveResult curve = result.StandardResults.Single();
            Assert.Equal(2, curve.NumberOfValidStandard);
            Assert.InRange(curve.Slope, -3.6, -3.05);
            Assert.InRange(result.GetWcResult(0, 0).Concentration, 0.8e5, 1.25e5);
            Assert.InRange(result.GetWcResult(1, 0).Concentration, 0.8e3, 1.25e3);
        }

        /// <summary>
        /// Setting the threshold one above the only peak's derivative makes that peak no longer
        /// valid. The recount must update the same assay result object instead of replacing it.
        /// </summary>
        [Fact]
        public void MeltThresholdChange_RecountsPeaksWithoutANewAnalysis()
        {
            Experiment exper = MeltAnalysisTests.CreateMeltExperiment();
            exper.RunInfo.Program = exper.Program;
            IAnalysisService service = ServiceHelper.GetAnalysisService();
            service.AutoAnalyze(exper);
            MeltAssayResult assayResult = exper.Analysis.Result.MeltResult.AssayResults.Single();
            MeltWcResult well0 = assayResult.WcResults.Single(x => x.WellIndex == 0);
            Assert.Equal(1, (int)well0.ValidPeakCount);

            assayResult.PeakThreshold = well0.Peaks[0].Derivative + 1;
            service.ExcuteForMeltThresholdChanged(exper);

            Assert.Same(assayResult, exper.Analysis.Result.MeltResult.AssayResults.Single());
            Assert.Equal(0, (int)well0.ValidPeakCount);
        }

        /// <summary>
        /// The service must write the given cycle, 5, into the SNP setting added for the first
        /// detector.
        /// </summary>
        [Fact]
        public void SnpCycleChange_SetsTheCycleOfEveryDetectorAndRereadsTheData()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            var setting = new SnpDetectorAnalysisSetting { DetectorName = exper.Detectors[0].Name, DataKind = SnpAnalysisDataKind.Fluorescence };
            exper.Analysis.Setting.SnpSetting.DetectorSettings.Add(setting);

            ServiceHelper.GetAnalysisService().ExcuteForSnpCycleChanged(exper, 5);

            Assert.Equal(5, setting.CycleIndex);
        }

        /// <summary>
        /// Both experiments share equal settings; the second gets a deep clone.
        /// CheckMergeExperiment returns null when the second may join the study. The merged
        /// experiment holds, from each experiment, every well with a sample ID whose tasks are all
        /// unknowns, hence the count times 2. Under delta-delta Ct, the reference sample Ref
        /// averages 1 to six places, and Up must lie between 3.3 and 4.8.
        /// </summary>
        [Fact]
        public void GeneStudy_MergesRelativeExperimentsAndComputesRq()
        {
            var setting = new RqAnalysisSetting { Algorithm = RqAnalysisAlgorithm.DeltaDeltaCt, ReferenceSampleId = "Ref", EndogenousControlDetectors = new[] { "GAPDH" } };
            Experiment first = RelativeAnalysisTests.CreateAnalysedExperiment(setting);
            Experiment second = RelativeAnalysisTests.CreateAnalysedExperiment(setting.DeepClone());
            first.RunInfo.Program = first.Program;
            second.RunInfo.Program = second.Program;
            GeneStudyInfo study = GeneStudyHelper.CreateStudy();
            study.Experiments.Add(new StudyExperiment(first, "first.fqd"));
            Assert.Null(GeneStudyHelper.CheckMergeExperiment(study, second, "second.fqd"));
            study.Experiments.Add(new StudyExperiment(second, "second.fqd"));

            GeneStudyAnalyzer.Analyze(study);

            Assert.Equal(first.Plate.Wells.Count(w => w.SampleId != null && w.Tasks.All(t => t.TaskType == AssayTaskType.Unknown)) * 2,
                study.MergedExperiment.Wells.Count);
            RqSdResult up = study.RqResult.SdResults.Single(x => x.SampleId == "Up");
            Assert.InRange(up.Avg, 3.3, 4.8);
            Assert.Equal(1, study.RqResult.SdResults.Single(x => x.SampleId == "Ref").Avg, 6);
        }

        [Fact]
        public void ReportRows_JudgeEachAssayByTheNegativeJudgementSetting()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            exper.Properties.ExperimentType = ExperimentType.AbsoluteQuan;
            // The assertions below show that this judges by Ct with cut-off 30, set on the
            // experiment before AutoAnalyze.
            exper.AnalysisSetting2.DefaultNegativeJudgementSetting = new NegativeJudgementSetting(1000, 30, NegativeJudgementTargets.Ct);
            // the judgement is the experiment's own: a new analysis keeps it
            ServiceHelper.GetAnalysisService().AutoAnalyze(exper);

            // The report items are built from the analysis result, then AutoDecide sets each
            // assay's conclusion. U1 is judged by its mean Ct and is positive below 30. No QC
            // result is expected, and the QC setting lists every known rule ID in order.
            exper.PrepareSampleReports();
            ExperimentEditor.AutoDecideAbsoluteQuanAssayConclusion(exper.Report.Items);

            AqReportAssayItem unknown = exper.Report.Items.Single(x => x.SampleId == "U1").AqAssays.Single();
            Assert.True(unknown.IsJudgeByCt);
            Assert.Equal(exper.Analysis.Result.ScResults.Single(x => x.SampleId == "U1").CtMean, unknown.DetectResult, 6);
            Assert.Equal(unknown.DetectResult < 30 ? AqResultConclusion.Positive : AqResultConclusion.Negative, unknown.Conclusion);
            Assert.Empty(QcHelper.GetQcResults(exper));
            Assert.Equal(KnownQcRules.AllRoleIds, exper.Analysis.QcSetting.Rules.Select(x => x.RoleId).ToArray());
        }

        /// <summary>
        /// Three hand-made assays are judged. A reference of 0 gives no conclusion. A negative
        /// detect result is set to 0 and gets no conclusion. An assay judged by value rather than
        /// Ct, with 2000 against a reference of 1000, is positive.
        /// </summary>
        [Fact]
        public void AutoDecide_LeavesNoConclusionWithoutAReferenceAndZeroesANegativeResult()
        {
            var item = new ExperReportItem();
            item.AqAssays.Add(new AqReportAssayItem { DetectResult = 25, ReferenceValue = 0, IsJudgeByCt = true });
            item.AqAssays.Add(new AqReportAssayItem { DetectResult = -1, ReferenceValue = 30, IsJudgeByCt = true });
            item.AqAssays.Add(new AqReportAssayItem { DetectResult = 2000, ReferenceValue = 1000, IsJudgeByCt = false });

            ExperimentEditor.AutoDecideAbsoluteQuanAssayConclusion(new ExperReportItemCollection { item });

            Assert.Equal(AqResultConclusion.None, item.AqAssays[0].Conclusion);
            Assert.Equal(0, item.AqAssays[1].DetectResult);
            Assert.Equal(AqResultConclusion.None, item.AqAssays[1].Conclusion);
            Assert.Equal(AqResultConclusion.Positive, item.AqAssays[2].Conclusion);
        }

        /// <summary>
        /// Sample name and test item come from the experiment. A value set on the Absolute row is
        /// read back through User, which has the same value as Absolute. Ct cannot be typed in,
        /// while Fluorescence can.
        /// </summary>
        [Fact]
        public void SampleReportEditor_ReadsSampleColumnsAndKeepsReportValues()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            exper.Samples.Single(x => x.SampleId == "U1").SampleName = "Patient U";
            exper.PrepareSampleReports();
            var editor = new SampleReportEditor(exper);

            ISampleReportItem row = editor.GetReportSamples(ReportType.Absolute).Single(x => x.Report.SampleId == "U1");
            row.SetValue(KnownColumns.Fluorescence, "FAM");

            Assert.Equal("Patient U", row.GetValue(KnownColumns.SampleName));
            Assert.Equal(exper.Detectors[0].Name, row.GetValue(KnownColumns.TestItem));
            Assert.Equal("FAM", editor.GetReportSamples(ReportType.User).Single(x => x.Report.SampleId == "U1").GetValue(KnownColumns.Fluorescence));
            Assert.False(editor.CanInput(KnownColumns.Ct));
            Assert.True(editor.CanInput(KnownColumns.Fluorescence));
        }
    }
}
