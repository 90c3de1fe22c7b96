namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.IO;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;

    /// <summary>
    /// Builds a 96-well absolute-quantification experiment whose raw fluorescence holds simulated
    /// amplification curves: a hold stage, then 40 scanned cycles on channel 1 (FAM).
    /// </summary>
    internal static class AmplificationExperiment
    {
        public const int Cycles = 40;

        /// <summary>
        /// The simulated reaction: each ten-fold step of starting quantity moves the curve by
        /// log2(10) ≈ 3.32 cycles (100 % efficiency); 1e6 copies rise at cycle 15.
        /// </summary>
        public static double MidpointCycle(double quantity)
        {
            return 15 + (6 - Math.Log10(quantity)) * Math.Log(10, 2);
        }

        public static Experiment Create(out Assay assay)
        {
            var exper = new Experiment(ExperimentType.Absolute, 1, PlateType.Pt96);
            var fam = new Dye("FAM", 1, true);
            exper.Dyes.Add(fam);
            var detector = new Detector { Name = "GeneA" };
            assay = detector.AddAssay("GeneA", fam);
            exper.Detectors.Add(detector);

            var hold = new RunStage(RunStageType.PreDenaturation);
            hold.AddStep(95, 120, false);
            var cycling = new RunStage(RunStageType.ThermalCycling) { CycleCount = Cycles };
            cycling.AddStep(95, 10, false);
            cycling.AddStep(60, 30, true);
            exper.Program.Stages.Add(hold);
            exper.Program.Stages.Add(cycling);
            return exper;
        }

        public static void AddWell(Experiment exper, Assay assay, int wellIndex, string sampleId, AssayTaskType taskType, double knownConcentration)
        {
            var well = exper.Plate.Wells[wellIndex];
            well.SampleId = sampleId;
            well.AddAssayTask(assay, taskType, knownConcentration);
        }

        /// <summary>
        /// Fills the raw data: wells listed in <paramref name="quantities"/> amplify (plateau
        /// <paramref name="plateau"/>), all others stay flat on a slightly drifting baseline.
        /// </summary>
        public static void FillRawData(Experiment exper, System.Collections.Generic.IDictionary<int, double> quantities, double plateau, int seed)
        {
            var random = new Random(seed);
            int wellCount = exper.GetWellCount();
            double[] baselines = new double[wellCount];
            for (int w = 0; w < wellCount; w++)
                baselines[w] = 800 + random.NextDouble() * 400;

            for (int cycle = 0; cycle < Cycles; cycle++)
            {
                var flr = new RawFlrData(1, wellCount) { StageIndex = 1, CycleIndex = (byte)cycle, Temp = 60 };
                for (int w = 0; w < wellCount; w++)
                {
                    double y = baselines[w] + 0.8 * cycle + Noise(random) * 4;
                    double quantity;
                    if (quantities.TryGetValue(w, out quantity))
                        y += plateau / (1 + Math.Exp(-(cycle + 1 - MidpointCycle(quantity)) / 1.6));
                    flr.Intensities[0][w] = y;
                    flr.RawIntensities[0][w] = y;
                }
                exper.RawData.Add(flr);
            }
        }

        /// <summary>
        /// Fills two channels from two simulated runs: channel 1 as <see cref="FillRawData"/>
        /// gives it, channel 2 from a second run of <paramref name="secondQuantities"/>.
        /// </summary>
        public static void FillTwoChannelRawData(Experiment exper, System.Collections.Generic.IDictionary<int, double> firstQuantities, double firstPlateau, int firstSeed,
            System.Collections.Generic.IDictionary<int, double> secondQuantities, double secondPlateau, int secondSeed)
        {
            Assay unused;
            Experiment secondRun = Create(out unused);
            FillRawData(exper, firstQuantities, firstPlateau, firstSeed);
            FillRawData(secondRun, secondQuantities, secondPlateau, secondSeed);
            for (int i = 0; i < exper.RawData.Count; i++)
            {
                RawFlrData first = exper.RawData[i];
                var both = new RawFlrData(2, exper.GetWellCount()) { StageIndex = first.StageIndex, CycleIndex = first.CycleIndex, Temp = first.Temp };
                both.Intensities = new[] { first.Intensities[0], secondRun.RawData[i].Intensities[0] };
                both.RawIntensities = new[] { first.RawIntensities[0], secondRun.RawData[i].RawIntensities[0] };
                exper.RawData[i] = both;
            }
        }

        private static double Noise(Random random)
        {
            return random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5;
        }

        /// <summary>
        /// Loads the default analysis settings as the program does at start-up, from a
        /// calculate.cfg in a fresh folder.
        /// </summary>
        public static void LoadDefaultCalculateConfig()
        {
            string dir = Path.Combine(Path.GetTempPath(), "linegene-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            CalculateConfig.SetThreshold(Path.Combine(dir, "calculate.cfg"));
        }
    }
}
