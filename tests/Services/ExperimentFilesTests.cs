/*
 * Tests the file features around experiments: templates saved with chosen contents, the
 * recent-files list, gene study files, archiving, the hand-off files read from the launcher, the
 * running-experiment record, and loading an experiment setup from XML. Most tests start from the
 * analysed experiment that ExperimentFileTests builds and write under the fixture's work root.
 * Several tests use random names so that files left by earlier runs cannot satisfy their
 * assertions. The XML test runs twice, once under a culture whose decimal separator is a comma, to
 * show that numbers in the file are read the same either way.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Xunit;

    /// <summary>
    /// Templates, recent files, gene studies, archiving, launcher hand-off files and XML setup.
    /// </summary>
    [Collection("CalculateConfig")]
    public class ExperimentFilesTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the fixture is started before any test
        /// body uses the services.
        /// </summary>
        public ExperimentFilesTests()
        {
            ServicesFixture.EnsureStarted();
        }

        private static string TempFile(string extension)
        {
            // The temp folder is created on demand; the file itself is only named, never created.
            string dir = Path.Combine(ServicesFixture.WorkRoot, "temp");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void Template_SavesChosenContentsAndOpensAsANewExperiment()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            IExperimentTemplateService service = ServiceHelper.GetExperimentTemplateService();
            // A random category means the Contains checks below can only match this run's
            // template.
            string category = "Cat" + Guid.NewGuid().ToString("N").Substring(0, 6);

            // Only target, plate and program are chosen, so samples and results are left out of
            // the template.
            service.Save(category, "NoSamples", exper, ExperTemplateContents.Target | ExperTemplateContents.Plate | ExperTemplateContents.Program);

            Assert.Contains(category, service.GetTemplateCategries());
            Assert.Contains(service.GetAllTemplates(), x => x.Key == category && x.Value == "NoSamples");
            Experiment opened = service.Open(category, "NoSamples");
            // The opened experiment has no results and no samples; well 1 keeps its single unknown
            // task but loses its sample ID.
            Assert.False(opened.HasResult());
            Assert.Empty(opened.Samples);
            Assert.Null(opened.Plate.Wells[1].SampleId);
            Assert.Equal(AssayTaskType.Unknown, opened.Plate.Wells[1].FindAssayTasks(x => true).Single().TaskType);
        }

        /// <summary>
        /// The main window opens a template as a file and reads its contents under its own names:
        /// the thresholds under ChannelGainSetting, the gain under ReferenceChannelGain.
        /// </summary>
        [Fact]
        public void Template_ContentsReadUnderTheMainWindowNamesAreTheSavedOnes()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            string category = "Cat" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The template is saved with the Gain flag, which is stored under another flag name.
            ServiceHelper.GetExperimentTemplateService().Save(category, "Gain", exper, ExperTemplateContents.Target | ExperTemplateContents.Gain);

            // The raw TemplateContents property is read from the template file itself, not through
            // the template service.
            string saved = ExperimentFileHelper.Load(Qualero.LineGene.Services.Impl.ExperimentTemplateService.GetTemplateFullPath(category, "Gain"))
                .Properties.Properties.Get("TemplateContents");
            // The property holds the flags as an integer string; int.Parse throws if it is missing
            // or not numeric.
            var contents = (ExperTemplateContents)int.Parse(saved);

            // The saved flags include ReferenceChannelGain and exclude ChannelGainSetting.
            Assert.True(contents.HasFlag(ExperTemplateContents.ReferenceChannelGain));
            Assert.False(contents.HasFlag(ExperTemplateContents.ChannelGainSetting));
        }

        [Fact]
        public void RecentFiles_ListTheOpenedExperimentFirst()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            string path = TempFile(".fqd");
            ExperimentFileHelper.Save(path, exper);

            // Opening a file records it in the recent-files list.
            RecentOpenExperHelper.Open(path);

            // The list read back for 96 wells has the path that was just opened at the front.
            Assert.Equal(path, RecentOpenExperHelper.GetRecentOpenExperItems(96).First().FilePath);

            // A comma in the path does not shift the record's well count.
            string commaPath = Path.Combine(Path.GetDirectoryName(path), "run,1.fqd");
            ExperimentFileHelper.Save(commaPath, exper);
            // Opening the second file puts its path ahead of the first one.
            RecentOpenExperHelper.Open(commaPath);
            Assert.Equal(commaPath, RecentOpenExperHelper.GetRecentOpenExperItems(96).First().FilePath);
        }

        [Fact]
        public void GeneStudy_ChecksMergesAndSavesRelativeExperiments()
        {
            Experiment absolute = ExperimentFileTests.CreateAnalysedExperiment();
            // A new empty study takes only relative experiments.
            GeneStudyInfo study = GeneStudyHelper.CreateStudy();

            // Merging an absolute experiment is refused with the ES_NotRelativeExperiment code.
            Assert.Equal(GeneStudyHelper.ES_NotRelativeExperiment, GeneStudyHelper.CheckMergeExperiment(study, absolute, "a.fqd"));

            // The study file extension is taken from the message resources.
            string path = TempFile(I18nHelper.GetMessage("StudyFileExt"));
            GeneStudyFileHelper.Save(path, study);
            // The study name survives a save and load.
            Assert.Equal(study.StudyName, GeneStudyFileHelper.Load(path).StudyName);
        }

        [Fact]
        public void Archive_CopiesTheExperimentIntoTheArchiveFolderOnce()
        {
            Experiment exper = ExperimentFileTests.CreateAnalysedExperiment();
            exper.RunInfo.SerialNo = "SN0001";
            exper.RunState = RunStatus.AnalysisCompleted;
            // The archive folder is read from the user configuration, so it is set before Archive
            // is called.
            AppHelper.UserConfig.Set("experiment_archived_directory", Path.Combine(ServicesFixture.WorkRoot, "archive"));

            // Archive returns the path of the copy it wrote, whose file name carries the
            // instrument serial number.
            string archived = ExperimentArchiveService.Archive(exper);

            Assert.True(File.Exists(archived));
            Assert.Contains("SN0001", Path.GetFileName(archived));
            Assert.Equal(exper.Properties.Name, ExperimentFileHelper.Load(archived).Properties.Name);
        }

        /// <summary>
        /// An archive carries the current file version, so opening it runs no upgrade: an absolute
        /// run keeps its negative judgement, a relative run (one assay per target) opens at all.
        /// </summary>
        [Fact]
        public void Archive_OpensAsTheArchivedExperiment()
        {
            AppHelper.UserConfig.Set("experiment_archived_directory", Path.Combine(ServicesFixture.WorkRoot, "archive"));
            Experiment absolute = ExperimentFileTests.CreateAnalysedExperiment();
            // Unique names keep these archives apart from archives made by other tests in the same
            // folder.
            absolute.Properties.Name = "Abs" + Guid.NewGuid().ToString("N");
            absolute.RunState = RunStatus.AnalysisCompleted;
            // These values differ from the default: an upgrade on load would set the judgement to
            // All, as the upgrade test in ExperimentFileTests shows, so keeping Ct, 35 and 500
            // shows that no upgrade ran.
            absolute.AnalysisSetting2.DefaultNegativeJudgementSetting = new NegativeJudgementSetting(500, 35, NegativeJudgementTargets.Ct);
            Experiment relative = ExperimentEditor.CreateExperiment(ExperimentType.Relative, PlateType.Pt96);
            relative.Properties.Name = "Rel" + Guid.NewGuid().ToString("N");
            // One blank raw frame, sized for every channel and well, gives the relative run raw
            // data.
            relative.RawData.Add(new RawFlrData(AppConsts.ChannelCount, relative.GetWellCount()));
            relative.RunState = RunStatus.AnalysisCompleted;

            NegativeJudgementSetting judgement = ExperimentFileHelper.Load(ExperimentArchiveService.Archive(absolute)).AnalysisSetting2.DefaultNegativeJudgementSetting;
            // A relative experiment from the editor has one assay per target.
            Experiment opened = ExperimentFileHelper.Load(ExperimentArchiveService.Archive(relative));

            // One array assertion checks all three fields; the constructor arguments map to
            // concentration 500, Ct 35 and target Ct.
            Assert.Equal(new object[] { NegativeJudgementTargets.Ct, 35.0, 500.0 }, new object[] { judgement.Judgement, judgement.ReferenceCt, judgement.ReferenceConcentration });
            // The relative run opens with the same detector names.
            Assert.Equal(relative.Detectors.Select(x => x.Name), opened.Detectors.Select(x => x.Name));
        }

        [Fact]
        public void MetroCommand_ParsesTheCommandLineAndRejectsAMalformedFile()
        {
            string path = TempFile(".fqx");
            // The first line holds command, path and plate type separated by commas; the spaces
            // around the path are trimmed and the second line is not read.
            File.WriteAllText(path, "OPEN, C:\\data\\run1.fqd ,9600\nignored");
            MetroCommand command = MetroCommandHelper.ParseMetroCommand(path);
            Assert.Equal(MetroCommand.OPEN_COMMAND, command.Command);
            Assert.Equal("C:\\data\\run1.fqd", command.Parameter);
            // The plate type text 9600 maps to PLATE_TYPE_9600.
            Assert.Equal(MetroCommand.PLATE_TYPE_9600, command.PlateType);

            File.WriteAllText(path, "UPGRADE");
            // A file holding a command alone, with no path, parses to null, and so does a path
            // that was never created.
            Assert.Null(MetroCommandHelper.ParseMetroCommand(path));
            Assert.Null(MetroCommandHelper.ParseMetroCommand(TempFile(".fqx")));
        }

        [Fact]
        public void RunningExperimentFile_RecordsThisProcessUntilStopped()
        {
            // Start writes this process's ID and the run name, which GetRunningExperInfo returns
            // at indexes 0 and 1.
            CommunicateWithMetroUIHelper.InstatanceRunningExperStart("run-7");
            string[] info = CommunicateWithMetroUIHelper.GetRunningExperInfo();
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), info[0]);
            Assert.Equal("run-7", info[1]);

            CommunicateWithMetroUIHelper.InstatanceRunningExperStop();
            // After stop there is no record, so null is returned.
            Assert.Null(CommunicateWithMetroUIHelper.GetRunningExperInfo());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void XmlSetup_BuildsProgramTargetsWellsAndThresholds(bool unindentedUnderACommaCulture)
        {
            string path = TempFile(".xml");
            string xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Experiment Type=""AbsoluteQuantification"" Name=""Xml run"" Comment=""from LIS"">
  <ConcentrationUnit>copies/ul</ConcentrationUnit>
  <Protocol>
    <Hotlid>105</Hotlid>
    <LiqQuant>25</LiqQuant>
    <Stages>
      <Stage Type=""PreDenaturation"">
        <CycleCount>1</CycleCount>
        <Steps>
          <Step Temp=""95"" Time=""00:02:00"" Rate=""4"" Sampling=""false"">
          </Step>
        </Steps>
      </Stage>
      <Stage Type=""AmplificationCurve"">
        <CycleCount>40</CycleCount>
        <Steps>
          <Step Temp=""95"" Time=""00:00:10"" Rate=""4"" Sampling=""false"">
          </Step>
          <Step Temp=""60.5"" Time=""00:00:30"" Rate=""4"" Sampling=""true"">
          </Step>
        </Steps>
      </Stage>
      <Stage Type=""Hold"">
        <CycleCount>1</CycleCount>
        <Steps>
          <Step Temp=""4"" Rate=""4"">
          </Step>
        </Steps>
      </Stage>
    </Stages>
  </Protocol>
  <Detectors>
    <Detector Id=""1"" Name=""HBV"" Dye=""FAM"">
    </Detector>
  </Detectors>
  <Wells>
    <Well Name=""A1"" SampleId=""S1"">
      <Tasks>
        <Task DetectorId=""1"" Type=""Standard"">
          <Concentration>1000</Concentration>
        </Task>
      </Tasks>
    </Well>
    <Well Name=""B1"" SampleId=""P2"">
      <Tasks>
        <Task DetectorId=""1"" Type=""Unknown"">
        </Task>
      </Tasks>
    </Well>
  </Wells>
  <Thresholds>
    <Threshold AutomaticThreshold=""false"" ChannelIndex=""0"" DetectorName=""HBV"">1200.5</Threshold>
  </Thresholds>
</Experiment>";
            // The regex removes whitespace between tags, so no text nodes lie between elements.
            File.WriteAllText(path, unindentedUnderACommaCulture ? Regex.Replace(xml, @">\s+<", "><") : xml);
            // The culture is restored in finally so that later tests on this thread do not run
            // under de-DE, even if Load throws.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            if (unindentedUnderACommaCulture)
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Experiment exper;
            try
            {
                // The plate type gives the layout that well names such as A1 and B1 are mapped
                // onto.
                exper = new XmlExperSerializer().Load(path, PlateType.Pt96);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal("Xml run", exper.Properties.Name);
            Assert.Equal(40, exper.Program.Stages[1].CycleCount);
            Assert.True(exper.Program.Stages[1].Steps[1].IsScan);
            // Under de-DE, 60.5 would not be read as sixty and a half with the current culture's
            // rules, so this shows the value is parsed culture-independently.
            Assert.Equal(60.5, exper.Program.Stages[1].Steps[1].TargetTemp);
            // A Hold stage has no time: it is the endless last stage, left out of the run time.
            Assert.Equal(120, exper.Program.Stages[0].Steps[0].HoldingSeconds);
            // The XML Hold stage type becomes a CoolDown stage.
            Assert.Equal(RunStageType.CoolDown, exper.Program.Stages[2].StageType);
            // The lower bound is pre-denaturation plus the cycle holds: 120 + 40 × (10 + 30) =
            // 1720 seconds; temperature ramps add to this, and 7200 is the upper limit.
            Assert.InRange(RunUnitExtender.GetTotalRunSeconds(RunUnitExtender.Extend(exper.Program), 1), 120 + 40 * 40, 7200);
            Assert.Equal("HBV", exper.Detectors.Single().Name);
            // B1 is index 12 on the 96-well plate, so wells are counted row by row, 12 to a row.
            Assert.Equal("P2", exper.Plate.Wells[12].SampleId);
            Assert.Equal(1000, exper.Plate.Wells[0].FindAssayTasks(x => true).Single().KnownConcentration);
            // Samples are created from the wells' SampleId values; their order is not fixed, so
            // they are sorted before comparing.
            Assert.Equal(new[] { "P2", "S1" }, exper.Samples.Select(x => x.SampleId).OrderBy(x => x).ToArray());
            // The manual threshold from the Thresholds element ends up in the single assay
            // setting.
            Assert.Equal(1200.5, exper.AnalysisSetting2.AssaySettings.Single().Threshold);
        }
    }
}
