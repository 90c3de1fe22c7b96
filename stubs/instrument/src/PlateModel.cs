// Stand-in for the real-time PCR instrument: its model of the plate loaded in the block, which
// turns the starting quantity of each well into the fluorescence the optics would read.
namespace Qualero.LineGene.Stubs.Instrument
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The loaded plate. A well with a starting quantity amplifies along a sigmoid whose midpoint
    /// comes one log2(10) ≈ 3.32 cycles earlier per ten-fold more copies (1e6 copies rise at cycle
    /// 15); in a melt its product denatures around a well-dependent Tm. Empty wells stay flat.
    /// Readings are scaled by the channel gain (each gain step multiplies by the gain zoom) and
    /// clipped to the 16-bit range of the detector.
    /// </summary>
    public class PlateModel
    {
        public const double Plateau = 9000;
        public const int DefaultGain = 4;

        private readonly double[] _quantities;
        private readonly Random _random;

        public PlateModel(int wellCount, IDictionary<int, double> quantities, bool onlyListedWells, int seed)
        {
            _quantities = new double[wellCount];
            if (!onlyListedWells)
            {
                // Default plate: a ten-fold dilution series 1e7 … 1e0 in the first eight wells,
                // four unknowns after it, the rest empty.
                for (int i = 0; i < 8 && i < wellCount; i++)
                    _quantities[i] = Math.Pow(10, 7 - i);
                double[] unknowns = new double[] { 5e5, 2e4, 8e2, 3e3 };
                for (int i = 0; i < unknowns.Length && 8 + i < wellCount; i++)
                    _quantities[8 + i] = unknowns[i];
            }
            foreach (KeyValuePair<int, double> pair in quantities)
            {
                if (pair.Key >= 0 && pair.Key < wellCount) _quantities[pair.Key] = pair.Value;
            }
            _random = new Random(seed);
        }

        public int WellCount
        {
            get { return _quantities.Length; }
        }

        public double GetQuantity(int well)
        {
            return _quantities[well];
        }

        /// <summary>
        /// Cycle (1-based) at which the curve of a well reaches half its plateau.
        /// </summary>
        public static double MidpointCycle(double quantity, int channel)
        {
            return 15 + (6 - Math.Log10(quantity)) * Math.Log(10, 2) + 0.4 * channel;
        }

        /// <summary>
        /// Melting temperature of the product in a well.
        /// </summary>
        public static double MeltTemp(int well, int channel)
        {
            return 82 + 1.5 * (well % 3) + 0.3 * channel;
        }

        /// <summary>
        /// Readings [well][sample] at the end of cycle (0-based) of an amplification stage.
        /// </summary>
        public double[][] ReadAmplification(int channel, int cycle, byte gain, double gainZoom, int sampleCount)
        {
            double[][] readings = new double[WellCount][];
            for (int w = 0; w < WellCount; w++)
            {
                double signal = Baseline(w) + 2 * cycle;
                double quantity = _quantities[w];
                if (quantity > 0)
                    signal += Plateau / (1 + Math.Exp(-(cycle + 1 - MidpointCycle(quantity, channel)) / 1.6));
                readings[w] = Samples(signal, gain, gainZoom, sampleCount);
            }
            return readings;
        }

        /// <summary>
        /// Readings [well][sample] at a temperature of a melt.
        /// </summary>
        public double[][] ReadMelt(int channel, double temp, byte gain, double gainZoom, int sampleCount)
        {
            double[][] readings = new double[WellCount][];
            for (int w = 0; w < WellCount; w++)
            {
                double signal = Baseline(w) * (1 - 0.002 * (temp - 60));
                if (_quantities[w] > 0)
                    signal += Plateau / (1 + Math.Exp((temp - MeltTemp(w, channel)) / 0.8));
                readings[w] = Samples(signal, gain, gainZoom, sampleCount);
            }
            return readings;
        }

        private static double Baseline(int well)
        {
            return 800 + 15 * (well % 7);
        }

        private double[] Samples(double signal, byte gain, double gainZoom, int sampleCount)
        {
            double zoom = gainZoom > 0 ? gainZoom : 2;
            double scaled = signal * Math.Pow(zoom, gain - DefaultGain);
            double[] samples = new double[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                double noisy = scaled * (1 + (_random.NextDouble() - 0.5) * 0.004);
                samples[i] = Math.Round(Math.Max(0, Math.Min(ushort.MaxValue, noisy)));
            }
            return samples;
        }
    }
}
