/*
 * Clamps fluorescence intensities to a floor of 1; Round also rounds values of 1 or more to two
 * decimals, so 3.14159 becomes 3.14.
 */
namespace Qualero.LineGene.Algorithms
{
    using System;

    public static class IntensityHelper
    {
        public static double Round(double intensity)
        {
            if (intensity < 1)
                return 1;
            else
                return Math.Round(intensity, 2);
        }

        public static double GetValidIntensity(double intensity)
        {
            return intensity < 1 ? 1 : intensity;
        }
    }
}
