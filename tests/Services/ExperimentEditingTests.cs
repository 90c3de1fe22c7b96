/*
 * Tests of the editing services, run after the shared startup has loaded settings, dyes, columns
 * and messages. Most tests build an experiment through the ExperimentEditor factories, then check
 * its program, plate, editing helpers, setup import, calibration purposes, target library, Ta
 * calculation and passive reference dye list. The class is in the "CalculateConfig" collection, so
 * xUnit does not run it in parallel with the other classes of that collection. The target library
 * test writes library files that later editors read back from disk.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Xunit;

    [Collection("CalculateConfig")]
    public class ExperimentEditingTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this startup call comes before each test.
        /// </summary>
        public ExperimentEditingTests()
        {
            ServicesFixture.EnsureStarted();
        }

        [Fact]
        public void Startup_ReadsSettingsAndCreatesConfigFiles()
        {
            // The values below come from the settings the shared startup read; a different test
            // configuration changes them.
            string configDir = AppHelper.Config.GetConfigDir();

            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(configDir, "calculate.cfg")));
            Assert.Equal(6611, TcpPortConfig.TcpPort);
            Assert.Equal(4, AppHelper.Config.GetValidChannelCount());
            Assert.Equal(4, DyeHelper.UsedDyes.Count);
            Assert.Contains(KnownColumns.SampleName, ColumnHelper.ColumnSetting.SampleColumnNames());
            Assert.Equal(".fqd", I18nHelper.GetMessage("PcrFileExt.Experiment"));
            Assert.True(AppHelper.IsSingleMode);
        }

        /// <summary>
        /// Every key that the services build from a name has its English text: the column captions
        /// (sample sheets, reports, the designer's known controls), the file extensions, the texts
        /// of enum values.
        /// </summary>
        [Fact]
        public void Messages_HaveAnEnglishTextForEveryKeyTheServicesBuild()
        {
            // Each public field of KnownColumns gives a key of "Column." plus the field's value;
            // GetValue(null) reads static fields only.
            var keys = typeof(KnownColumns).GetFields().Select(x => "Column." + x.GetValue(null)).ToList();
            keys.AddRange(new[] { "Experiment", "Template", "Archived", "Old.Absolute" }.Select(x => "PcrFileExt." + x));
            // For each value of the enum type, builds the prefix plus the name I18nHelper gives
            // that value.
            Func<string, Type, string[]> enumKeys = (prefix, type) => Enum.GetValues(type).Cast<Enum>().Select(x => prefix + I18nHelper.GetEnumName(x)).ToArray();
            keys.AddRange(enumKeys("ExperimentStopReason.", typeof(ExperimentStopReason)));
            keys.AddRange(enumKeys("InspectionSchedule.AssayTaskType.", typeof(AssayTaskType)));
            keys.AddRange(enumKeys("ExportToText.AssayTaskType.", typeof(AssayTaskType)));
            keys.AddRange(enumKeys("ExportToText.SnpGenotype.", typeof(SnpGenotype)));
            keys.AddRange(enumKeys("SnpGenotype.", typeof(SnpGenotype)));
            keys.AddRange(enumKeys("AqResultConclusion.", typeof(AqResultConclusion)));
            keys.AddRange(enumKeys("Report.Ct.", typeof(AqResultConclusion)));
            keys.AddRange(enumKeys("GainType.", typeof(GainType)));

            // A key with no text comes back from GetMessage unchanged, so any key equal to its
            // result has no English text.
            Assert.Empty(keys.Where(x => I18nHelper.GetMessage(x) == x));
            Assert.Equal(".fqj", I18nHelper.GetMessage("PcrFileExt.Old.Absolute"));
        }

        [Fact]
        public void CreateExperiment_BuildsProgramDyesAndDetectorsByType()
        {
            // An absolute experiment gets a pre-denaturation stage and a cycling stage, four dyes,
            // one detector and the normal purpose.
            Experiment absolute = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            Assert.Equal(new[] { RunStageType.PreDenaturation, RunStageType.ThermalCycling }, absolute.Program.Stages.Select(x => x.StageType).ToArray());
            Assert.Equal(4, absolute.Dyes.Count);
            Assert.Single(absolute.Detectors);
            Assert.Equal(ExperimentPurpose.Normal, absolute.Properties.Purpose);

            Experiment melt = ExperimentEditor.CreateExperiment(ExperimentType.MeltCurveAssay, PlateType.Pt48);
            Assert.Equal(RunStageType.MeltCurve, melt.Program.Stages.Last().StageType);
            Assert.Equal(48, melt.GetWellCount());
        }

        /// <summary>
        /// Wells are numbered row by row: index = row * ColumnCount + column.
        /// </summary>
        [Fact]
        public void Plate_NumbersTheWellsRowByRow()
        {
            // Worked example: index 27 = 2 * 12 + 3, so row 2 (C) and column 3 give C4, and row 2
            // holds indexes 24 to 35; GetWellLocation returns the column as X and the row as Y.
            Plate plate = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96).Plate;
            Assert.Equal(new[] { "A1", "A12", "B1", "C4", "H12" }, new[] { 0, 11, 12, 27, 95 }.Select(i => plate.Wells[i].Name).ToArray());
            Assert.Equal(Enumerable.Range(24, 12), plate.GetRowWells(2).Select(w => (int)w.WellIndex));
            Assert.Equal(new System.Drawing.Point(3, 2), PlateType.Pt96.GetWellLocation(27));
        }

        [Fact]
        public void Editing_AddsDetectorsAssaysSamplesStagesAndSteps()
        {
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Relative, PlateType.Pt96);
            // CreateDetector and CreateAssay only build objects, so the test adds them to their
            // lists itself; CreateAssay already links the assay to its detector.
            Detector detector = exper.CreateDetector();
            exper.Detectors.Add(detector);
            Assay assay = exper.CreateAssay(detector);
            detector.Assays.Add(assay);
            Sample sample = exper.CreateSample("P-01");
            // This melt stage is only created and is not added to the program; CreateRunStep
            // builds a step from the stage's last step.
            RunStage stage = exper.CreateRunStage(RunStageType.MeltCurve);
            RunStep step = exper.CreateRunStep(stage.Steps.Last());
            exper.Program.Stages.Add(exper.CreateRunStage(RunStageType.Infinite));
            // Extend flattens the program into run units, and the appended endless stage becomes
            // the last unit.
            var units = RunUnitExtender.Extend(exper.Program);

            Assert.Same(detector, assay.Detector);
            Assert.NotEqual(exper.Detectors[0].Name, detector.Name);
            Assert.Equal("P-01", sample.SampleId);
            Assert.False(string.IsNullOrEmpty(sample.Get(KnownColumns.SamplingTime)));
            Assert.NotEmpty(stage.Steps);
            Assert.NotNull(step);
            // The endless last stage keeps 8 °C and is left out of the run time.
            Assert.Equal(8, exper.Program.Stages.Last().Steps.Single().TargetTemp);
            Assert.True(units.Last().IsInfinite);
            // The total must be at least 20 + 40 * 35 = 1420 s and at most 7200 s.
            Assert.InRange(RunUnitExtender.GetTotalRunSeconds(units, 1), 20 + 40 * 35, 7200);
        }

        [Fact]
        public void ImportSetup_CopiesPlateTargetsAndSamplesOfTheSameType()
        {
            // The source is an analysed experiment from the file tests; its setup is copied by the
            // option flags given.
            Experiment source = ExperimentFileTests.CreateAnalysedExperiment();
            Experiment dest = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);

            dest.ImportSetup(source, ImportFileSetupOptions.Plate | ImportFileSetupOptions.Target | ImportFileSetupOptions.Sample);

            // After the import, well 1 carries the source's sample U1 and a single Unknown task.
            Assert.Equal("U1", dest.Plate.Wells[1].SampleId);
            Assert.Equal(AssayTaskType.Unknown, dest.Plate.Wells[1].FindAssayTasks(x => true).Single().TaskType);
            Assert.Contains(dest.Samples, x => x.SampleId == "S1");

            Experiment relative = ExperimentEditor.CreateExperiment(ExperimentType.Relative, PlateType.Pt96);
            // Importing into an experiment of another type (relative) throws ApplicationException.
            Assert.Throws<ApplicationException>(() => relative.ImportSetup(source, ImportFileSetupOptions.Plate));
        }

        [Fact]
        public void CalibrationExperiments_HaveTheirPurposeAndTasks()
        {
            // Each calibration factory sets a purpose that the matching ExperimentPurpose check
            // recognises; the crosstalk correction experiment also has detectors F1 and F2 and
            // ends in a melt stage.
            Assert.True(ExperimentPurpose.IsBaselineMeasurement(ExperimentEditor.CreateBaselineMeasurementExperiment(PlateType.Pt96)));
            Experiment crosstalk = ExperimentEditor.CreateCrosstalkCorrectionParameterMeasurementExperiment(PlateType.Pt96);
            Assert.True(ExperimentPurpose.IsCrosstalkCorrectionParameterMeasurement(crosstalk));
            Assert.Equal(new[] { "F1", "F2" }, crosstalk.Detectors.Select(x => x.Name).ToArray());
            Assert.Equal(RunStageType.MeltCurve, crosstalk.Program.Stages.Last().StageType);
            Assert.True(ExperimentPurpose.IsCrosstalkGainParameterMeasurement(ExperimentEditor.CreateCrosstalkGainParameterMeasurementExperiment(PlateType.Pt96)));
            Assert.True(ExperimentPurpose.IsReferenceGainMeasurement(ExperimentEditor.CreateReferenceGainMeasurementExperiment(PlateType.Pt96)));
            Assert.True(ExperimentPurpose.IsWellCalMeasurement(ExperimentEditor.CreateWellCofeeMeasurementExperiment(PlateType.Pt96)));
        }

        [Fact]
        public void TargetLibrary_SavesAndReopensTheDetectorsOfEachType()
        {
            // Each editor loads the library for its experiment type, so SNP detectors do not show
            // in the HRM library.
            var editor = new TargetLibraryEditor(ExperimentType.Snp, PlateType.Pt96);
            editor.CurrentDetector = editor.CreateDetector();
            editor.CurrentDetector.Name = "rs123";
            editor.Detectors.Add(editor.CurrentDetector);
            // Backup, change and restore bring the name back to "rs123" before the save.
            editor.BackupCurrentDetector();
            editor.CurrentDetector.Name = "changed";
            editor.RestoreCurrentDetector();
            editor.Save();

            // A new editor reads the library back from disk, which shows what the save wrote.
            var reopened = new TargetLibraryEditor(ExperimentType.Snp, PlateType.Pt96);
            Assert.Contains(reopened.Detectors, x => x.Name == "rs123");
            Assert.DoesNotContain(new TargetLibraryEditor(ExperimentType.Hrm, PlateType.Pt96).Detectors, x => x.Name == "rs123");

            // a target whose dye is no longer in the dye list is not shown, and a save keeps it in the library
            reopened.CurrentDetector = reopened.CreateDetector();
            reopened.CurrentDetector.Name = "removed dye";
            // "GONE" is a dye name outside the dye list, so editors opened later hide this target.
            reopened.CurrentDetector.Assays[0].Dye = new Dye("GONE", 1, false);
            reopened.Detectors.Add(reopened.CurrentDetector);
            reopened.Save();
            var withoutTheDye = new TargetLibraryEditor(ExperimentType.Snp, PlateType.Pt96);
            Assert.DoesNotContain(withoutTheDye.Detectors, x => x.Name == "removed dye");
            // Saving the editor that hides the target still keeps it in the SNP detector file,
            // read here directly through the config file.
            withoutTheDye.Save();
            Detector kept = AppHelper.ConfigFile.GetSnpDetectorFile().Load().Model.Single(x => x.Name == "removed dye");
            Assert.Equal("GONE", kept.Assays[0].DyeName);
        }

        [Fact]
        public void TaCalculator_GivesTmAndAnnealingAndRejectsABadPrimer()
        {
            // Both primer melting temperatures must lie from 50 to 70 degrees, and the annealing
            // temperature below the lower of them.
            TaCalculatedTemperature result = TaCalculator.Calculate("AGCGTACGTTAGCATGCAGT", "TTGCAGGCATCGATCGGTAA");

            Assert.InRange(result.Forward, 50, 70);
            Assert.InRange(result.Reverse, 50, 70);
            Assert.True(result.Anneling < Math.Min(result.Forward, result.Reverse));
            // A primer with a letter outside the DNA bases throws ApplicationException with the
            // localized invalid-DNA message.
            var error = Assert.Throws<ApplicationException>(() => TaCalculator.Calculate("AGCTXX", null));
            Assert.Equal(I18nHelper.GetMessage("TaCalculator.InvalidDNAString"), error.Message);
        }

        /// <summary>
        /// The base-info page offers the passive reference dyes of this method: every dye of a new
        /// experiment, only the chosen one once it has data.
        /// </summary>
        [Fact]
        public void PassiveReferenceDyes_AllDyesBeforeTheRun_OnlyTheChosenOneWithData()
        {
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            string dye = exper.Dyes.First().Name;
            // Before any data the list is an empty entry for no dye, followed by every dye name of
            // the experiment.
            Assert.Equal(new[] { string.Empty }.Concat(exper.Dyes.Select(x => x.Name)).ToArray(), exper.GetAvailablePassiveReferenceDyes());

            exper.Properties.PassiveReferenceDyeName = dye;
            // One raw frame sized for the channel count and well count is enough to count as data,
            // leaving only the empty entry and the chosen dye.
            exper.RawData.Add(new RawFlrData(AppConsts.ChannelCount, exper.GetWellCount()));
            Assert.Equal(new[] { string.Empty, dye }, exper.GetAvailablePassiveReferenceDyes());
        }
    }
}
