/*
 * Tests that an experiment file keeps its contents through ExperimentFileHelper. An analysed
 * experiment is saved and loaded, and the copy is compared for setup, raw data, analysis results
 * and run state. CreateAnalysedExperiment builds that experiment from the editor's defaults plus
 * simulated amplification frames copied into the thermal cycling stage, then analyses it; the
 * other experiment-file test class reuses it. Further tests cover the file name recorded on save
 * and load, the upgrade run on a file stamped with an older version, and a path that does not
 * exist.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Tests.Algorithms;
    using Xunit;

    /// <summary>
    /// xUnit runs tests that share a collection name one after another, never in parallel with each
    /// other.
    /// </summary>
    [Collection("CalculateConfig")]
    public class ExperimentFileTests
    {
        private static string NewPath(string extension)
        {
            ServicesFixture.EnsureStarted();
            // A fresh GUID file name for each call keeps a test from reading a file that another
            // test wrote.
            return Path.Combine(ServicesFixture.WorkRoot, "experiment", Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// An absolute experiment made through the editor: a standard and an unknown sample, raw
        /// amplification data, analysed.
        /// </summary>
        internal static Experiment CreateAnalysedExperiment()
        {
            ServicesFixture.EnsureStarted();
            // Well 0 is given a standard task with a known concentration of 1e5 and well 1 an
            // unknown task with none.
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            Detector detector = exper.Detectors[0];
            Assay assay = detector.Assays[0];
            exper.Samples.Add(exper.CreateSample("S1"));
            exper.Samples.Add(exper.CreateSample("U1"));
            exper.Plate.Wells[0].SampleId = "S1";
            exper.Plate.Wells[0].AddAssayTask(assay, AssayTaskType.Standard, 1e5);
            exper.Plate.Wells[1].SampleId = "U1";
            exper.Plate.Wells[1].AddAssayTask(assay, AssayTaskType.Unknown, 0);

            // The simulation quantities are keyed by well index: well 0 gets 1e5, the same as the
            // standard's known concentration, and well 1 gets 1e3.
            var quantities = new System.Collections.Generic.Dictionary<int, double> { { 0, 1e5 }, { 1, 1e3 } };
            // The out argument replaces the local assay, so from here on the channel index used to
            // place intensities is the simulated assay's.
            Experiment simulated = AmplificationExperiment.Create(out assay);
            AmplificationExperiment.FillRawData(simulated, quantities, 5000, 5);
            // First throws if the default program has no thermal cycling stage; the copied frames
            // are tagged with that stage's index.
            int stageIndex = exper.Program.Stages.IndexOf(exper.Program.Stages.First(x => x.StageType == RunStageType.ThermalCycling));
            foreach (RawFlrData flr in simulated.RawData)
            {
                // Each frame is copied into a record sized for this experiment's channels and
                // wells, and only the simulated channel 0 is carried over, into the assay's
                // channel.
                var copy = new RawFlrData(AppConsts.ChannelCount, exper.GetWellCount()) { StageIndex = (byte)stageIndex, CycleIndex = flr.CycleIndex, Temp = flr.Temp };
                copy.Intensities[assay.ChannelIndex] = flr.Intensities[0];
                copy.RawIntensities[assay.ChannelIndex] = flr.RawIntensities[0];
                exper.RawData.Add(copy);
            }
            // The run info gets its own deep copy of the program, so later edits to exper.Program
            // do not change it.
            exper.RunInfo.Program = exper.Program.DeepClone();
            // Analysis fills exper.Analysis from the raw data just added; the tests read their Ct
            // values from it.
            ServiceHelper.GetAnalysisService().AutoAnalyze(exper);
            return exper;
        }

        [Fact]
        public void SaveAndLoad_KeepsSetupRawDataAndAnalysis()
        {
            Experiment exper = CreateAnalysedExperiment();
            string path = NewPath(".fqd");

            ExperimentFileHelper.Save(path, exper);
            Experiment loaded = ExperimentFileHelper.Load(path);

            // The version string that Save wrote into the file properties is read back by Load.
            Assert.Equal("20120829", loaded.Properties.Properties.Get("FileVersion"));
            Assert.Equal(exper.Properties.Name, loaded.Properties.Name);
            Assert.True(loaded.Plate.AreEqual(exper.Plate));
            Assert.Equal(new[] { "S1", "U1" }, loaded.Samples.Select(x => x.SampleId).ToArray());
            Assert.Equal(exper.Program.Stages.Count, loaded.Program.Stages.Count);
            // One value is spot-checked: frame 10, first channel, second well.
            Assert.Equal(exper.RawData[10].Intensities[0][1], loaded.RawData[10].Intensities[0][1]);
            // The Ct must match the saved one and be positive, which shows the analysis result was
            // stored and not only the setup.
            Assert.Equal(exper.Analysis.Result.GetWcResult(1, 0).Ct, loaded.Analysis.Result.GetWcResult(1, 0).Ct);
            Assert.True(loaded.Analysis.Result.GetWcResult(1, 0).Ct > 0);
            // Assert.Same shows that loading links the well's task to the experiment's own
            // detector object, not to a separate copy.
            Assert.Same(loaded.Detectors[0], loaded.Plate.Wells[1].Tasks[0].Detector);
            Assert.Equal(RunStatus.AnalysisCompleted, loaded.RunState);

            // A file saved while the run was going is analysed again when it is opened.
            exper.Analysis.Result.GetWcResult(1, 0).Ct = 0;
            // With the Ct cleared and the run marked Running, the assertion below can only pass if
            // opening the file analyses it again.
            exper.RunState = RunStatus.Running;
            ExperimentFileHelper.Save(path, exper);
            loaded = ExperimentFileHelper.Load(path);
            Assert.Equal(RunStatus.AnalysisCompleted, loaded.RunState);
            Assert.True(loaded.Analysis.Result.GetWcResult(1, 0).Ct > 0);
        }

        [Fact]
        public void SaveAndLoad_SetTheFileName()
        {
            string path = NewPath(".fqd");
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            exper.Samples.Add(exper.CreateSample("S1"));

            ExperimentFileHelper.Save(path, exper);
            Experiment loaded = ExperimentFileHelper.Load(path);

            // Save also records the path on the experiment it was given, not only on the loaded
            // copy.
            Assert.Equal(path, exper.FileName);
            Assert.Equal(path, loaded.FileName);
            var provider = new Qualero.LineGene.Services.Impl.SampleAssayValueProvider(loaded);
            provider.SetSampleAssay(loaded.Samples[0], loaded.Detectors[0].Assays[0]);
            // The provider's file-name column shows only the file name part of the path, without
            // its folder.
            Assert.Equal(Path.GetFileName(path), provider.GetColumnValue(new ColumnDef { Name = KnownColumns.FileName }));
        }

        [Fact]
        public void Load_RunsTheUpgradeChainOnAnOlderFile()
        {
            // Clearing the results and the analysis setting and stamping an older version makes
            // the experiment look like an old file.
            Experiment exper = CreateAnalysedExperiment();
            exper.Analysis.Result.ScResults.Clear();
            exper.Analysis.Setting = null;
            exper.Properties.Properties.Set("FileVersion", "20111220");
            string path = NewPath(".fqd");
            // Writing through the model file directly stores the older version stamp as set above.
            ModelFileHelper.CreateModelFile<Experiment>(path).Save(exper);

            Experiment loaded = ExperimentFileHelper.Load(path);

            // After the upgrade the cleared results are rebuilt and the default negative judgement
            // applies to all targets.
            Assert.NotEmpty(loaded.Analysis.Result.ScResults);
            Assert.Equal(NegativeJudgementTargets.All, loaded.AnalysisSetting2.DefaultNegativeJudgementSetting.Judgement);
        }

        [Fact]
        public void Load_MissingFileThrows()
        {
            // NewPath only builds a name and never creates the file, so Load sees a missing file.
            Assert.Throws<FileNotFoundException>(() => ExperimentFileHelper.Load(NewPath(".fqd")));
        }
    }
}
