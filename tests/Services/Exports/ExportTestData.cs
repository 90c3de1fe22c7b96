/*
 * Builds the shared fixtures for the export tests: a started configuration, a fresh temporary
 * directory per call, a column setting and a fully analysed experiment. Every intensity comes from
 * one formula, SmoothedIntensity, so tests can compute the values they expect (curves,
 * fluorescence strings) instead of storing them. CreateAnalysedExperiment fills the plate, raw
 * readings and results to match each other: wells 0 to 2, channels 0 and 1, and the ten cycles of
 * stage 1. AddMeltData is meant to be called on an experiment that already exists, because it
 * appends after the stages already present.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;

    /// <summary>
    /// An analysed 16-well absolute experiment for the export tests: detector GeneA with a FAM and a
    /// HEX assay, a hold stage then <see cref="Cycles"/> scanned cycles, two samples in three wells
    /// and results filled in by hand (FAM has Ct values, HEX has none).
    /// </summary>
    internal static class ExportTestData
    {
        /// <summary>
        /// Length of every analysed curve and number of cycling readings added to RawData.
        /// </summary>
        public const int Cycles = 10;

        /// <summary>
        /// The services' configuration, started once for all services tests.
        /// </summary>
        public static IAppConfig EnsureConfig()
        {
            // The fixture is started first so that AppHelper.Config is set up before it is read;
            // repeated calls go through the same EnsureStarted.
            ServicesFixture.EnsureStarted();
            return AppHelper.Config;
        }

        public static string NewTempDir(string prefix)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call yields a new
            // directory name under the system temp folder; nothing here deletes it afterwards.
            string dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static ColumnSetting CreateColumnSetting()
        {
            // Columns carrying all three flags appear in sample sheets, query records and query
            // conditions alike.
            const ColumnHelper.Categoies SampleAndQuery = ColumnHelper.Categoies.Sample | ColumnHelper.Categoies.Query | ColumnHelper.Categoies.QueryCond;
            var setting = new ColumnSetting();
            // The order of these calls is the column order in exported files: the sample sheet
            // tests expect SampleId first, SampleName second and Age at cell 4 after Color and
            // Name.
            AddColumn(setting, KnownColumns.SampleId, ColumnDataType.String, SampleAndQuery);
            AddColumn(setting, KnownColumns.SampleName, ColumnDataType.String, ColumnHelper.Categoies.Sample | ColumnHelper.Categoies.Query);
            AddColumn(setting, KnownColumns.Color, ColumnDataType.Color, ColumnHelper.Categoies.Sample);
            AddColumn(setting, KnownColumns.Name, ColumnDataType.String, SampleAndQuery);
            AddColumn(setting, KnownColumns.Age, ColumnDataType.Integer, SampleAndQuery);
            AddColumn(setting, KnownColumns.SamplingTime, ColumnDataType.Date, SampleAndQuery);
            AddColumn(setting, KnownColumns.TestItem, ColumnDataType.String, ColumnHelper.Categoies.Query | ColumnHelper.Categoies.QueryCond);
            AddColumn(setting, KnownColumns.Dye, ColumnDataType.String, ColumnHelper.Categoies.Query);
            AddColumn(setting, KnownColumns.Ct, ColumnDataType.Float, ColumnHelper.Categoies.Query | ColumnHelper.Categoies.QueryCond);
            AddColumn(setting, KnownColumns.CalculatedConcentration, ColumnDataType.Float, ColumnHelper.Categoies.Query);
            // Fluorescence has no category flags, yet the query export still fills it with the
            // joined curve values.
            AddColumn(setting, KnownColumns.Fluorescence, ColumnDataType.String, ColumnHelper.Categoies.None);
            return setting;
        }

        private static void AddColumn(ColumnSetting setting, string name, ColumnDataType dataType, ColumnHelper.Categoies categories)
        {
            setting.Columns.Add(new ColumnDef { Name = name, DataType = dataType, Categories = categories });
        }

        public static Experiment CreateAnalysedExperiment(ExperimentType experimentType)
        {
            var exper = new Experiment(experimentType, 2, PlateType.Pt16);
            exper.Properties.Name = "Run1";
            exper.ColumnSetting = CreateColumnSetting();
            var fam = new Dye("FAM", 1, true);
            var hex = new Dye("HEX", 2, true);
            exper.Dyes.Add(fam);
            exper.Dyes.Add(hex);
            var detector = new Detector { Name = "GeneA" };
            // Both assays are kept so that each well gets one task per dye and the sample results
            // can refer to them.
            Assay famAssay = detector.AddAssay("A-FAM", fam);
            Assay hexAssay = detector.AddAssay("A-HEX", hex);
            exper.Detectors.Add(detector);

            // The hold stage is index 0 and cycling is index 1, which is why the cycling readings
            // below use StageIndex = 1.
            var hold = new RunStage(RunStageType.PreDenaturation);
            hold.AddStep(95, 120, false);
            var cycling = new RunStage(RunStageType.ThermalCycling) { CycleCount = Cycles };
            cycling.AddStep(95, 10, false);
            cycling.AddStep(60, 30, true);
            exper.Program.Stages.Add(hold);
            exper.Program.Stages.Add(cycling);
            // RunInfo refers to the same program instance, so stages added later through
            // exper.Program also show there.
            exper.RunInfo.Program = exper.Program;
            exper.RunInfo.SerialNo = "612345";
            // The inspection tests format this start time into the date caption.
            exper.RunInfo.StartTime = new DateTime(2024, 5, 6, 8, 30, 0);
            exper.RunState = RunStatus.Finished;

            var s1 = new Sample("S1") { SampleName = "Serum" };
            s1.Set(KnownColumns.Name, "Zhang San");
            s1.Set(KnownColumns.Age, "35");
            s1.Set(KnownColumns.SamplingTime, "2024-05-01");
            var s2 = new Sample("S2") { SampleName = "Plasma" };
            // A comma and double quotes in one value test CSV quoting on the round trip.
            s2.Set(KnownColumns.Name, "Li, \"Si\"");
            s2.Set(KnownColumns.Age, "7");
            s2.Set(KnownColumns.SamplingTime, "2024-05-03");
            exper.Samples.Add(s1);
            exper.Samples.Add(s2);

            // Three wells, each with tasks for both assays, give six tasks in all: S1 is a
            // standard at known concentration 1000 in well 0, and S2 is an unknown with replicates
            // in wells 1 and 2.
            AddWell(exper, 0, "S1", AssayTaskType.Standard, 1000, famAssay, hexAssay);
            AddWell(exper, 1, "S2", AssayTaskType.Unknown, 0, famAssay, hexAssay);
            AddWell(exper, 2, "S2", AssayTaskType.Unknown, 0, famAssay, hexAssay);

            // One reading per cycle; the raw value is always 0.5 above the stored one, e.g.
            // channel 1, well 2, cycle 3 gives 232 and 232.5.
            for (int cycle = 0; cycle < Cycles; cycle++)
            {
                var flr = new RawFlrData(2, 16) { StageIndex = 1, CycleIndex = (byte)cycle, Temp = 60 };
                for (int ch = 0; ch < 2; ch++)
                {
                    for (int w = 0; w < 16; w++)
                    {
                        flr.Intensities[ch][w] = SmoothedIntensity(ch, w, cycle);
                        flr.RawIntensities[ch][w] = SmoothedIntensity(ch, w, cycle) + 0.5;
                    }
                }
                exper.RawData.Add(flr);
            }

            // FAM results per well; HEX gets Ct 0 below, which the query tests treat as having no
            // Ct.
            double[] cts = { 20.123, 25.46, 25.74 };
            double[] concentrations = { 1000, 31.5, 28.25 };
            for (int w = 0; w < 3; w++)
            {
                for (int ch = 0; ch < 2; ch++)
                {
                    var curve = new double[Cycles];
                    for (int cycle = 0; cycle < Cycles; cycle++)
                        curve[cycle] = SmoothedIntensity(ch, w, cycle) - 100 * (ch + 1);
                    exper.Analysis.CtData.SetIntensities(ch, w, curve);
                }
                exper.Analysis.Result.WcResults.Add(new CtWcResult(w, 0) { Ct = cts[w], Concentration = concentrations[w] });
                exper.Analysis.Result.WcResults.Add(new CtWcResult(w, 1) { Ct = 0 });
            }
            // S2's FAM values combine wells 1 and 2: mean Ct (25.46 + 25.74) / 2 = 25.6 with SD
            // 0.28 / √2 ≈ 0.198; mean concentration (31.5 + 28.25) / 2 = 29.875 with SD 3.25 / √2
            // ≈ 2.298.
            exper.Analysis.Result.ScResults.Add(new CtScResult("S1", famAssay, AssayTaskType.Standard) { CtMean = 20.123, ConcentrationMean = 1000 });
            exper.Analysis.Result.ScResults.Add(new CtScResult("S2", famAssay, AssayTaskType.Unknown) { CtMean = 25.6, CtSD = 0.198, ConcentrationMean = 29.875, ConcentrationSD = 2.298 });
            // The HEX sample results keep their default values, matching the wells' missing Ct.
            exper.Analysis.Result.ScResults.Add(new CtScResult("S1", hexAssay, AssayTaskType.Standard));
            exper.Analysis.Result.ScResults.Add(new CtScResult("S2", hexAssay, AssayTaskType.Unknown));
            return exper;
        }

        /// <summary>
        /// The stored (smoothed) intensity; the unsmoothed one is 0.5 higher.
        /// </summary>
        public static double SmoothedIntensity(int channelIndex, int wellIndex, int cycle)
        {
            // Adds 100 per channel counted from one, 10 per cycle and the well index, e.g. channel
            // 0, well 0, cycle 0 gives 100; wells stay distinct only while the index is below 10.
            return 100 * (channelIndex + 1) + 10 * cycle + wellIndex;
        }

        private static void AddWell(Experiment exper, int wellIndex, string sampleId, AssayTaskType taskType, double knownConcentration, params Assay[] assays)
        {
            // Wells are indexed from 0, so well 0 is the one the inspection tests name A1.
            Well well = exper.Plate.Wells[wellIndex];
            well.SampleId = sampleId;
            foreach (Assay assay in assays)
                well.AddAssayTask(assay, taskType, knownConcentration);
        }

        /// <summary>
        /// Adds a melt stage and readings to it (two temperatures).
        /// </summary>
        public static void AddMeltData(Experiment exper)
        {
            // A 60 to 95 melt whose second step is flagged like the scanned cycling step.
            var melt = new RunStage(RunStageType.MeltCurve);
            melt.AddStep(60, 10, false);
            melt.AddStep(95, 10, true);
            exper.Program.Stages.Add(melt);
            // The index is taken from the current stage count, so after CreateAnalysedExperiment
            // the melt stage is 2.
            byte stageIndex = (byte)(exper.Program.Stages.Count - 1);
            for (int i = 0; i < 2; i++)
                exper.RawData.Add(new RawFlrData(2, 16) { StageIndex = stageIndex, Temp = 60 + i });
        }
    }
}
