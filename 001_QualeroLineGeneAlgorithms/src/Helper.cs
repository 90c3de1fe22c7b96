/*
 * Formats concentration values as display strings and defines a plain struct that carries the
 * temperature range, integer baseline bounds and noise threshold of a melt analysis.
 */
namespace Qualero.LineGene.Algorithms
{
    public class Helper
    {
        public static string Format(double concentration, string formatStr = null)
        {
            if (concentration != 0)
            {
                if (formatStr.IsNullOrEmpty())
                {
                    // With the default pattern, 12345 becomes "1.23e+04" and 0.000456 becomes
                    // "4.56e-04", using the current culture's decimal separator.
                    return concentration.ToString("0.00e+00");
                }
                else
                {
                    return concentration.ToString(formatStr);
                }
               
            }
            else
            {
                // Zero bypasses any pattern and yields "0", not "0.00e+00".
                return "0";
            }
        }

    }

    public struct MeltParamInfo
    {
        public double StartTemp;
        public double EndTemp;
        public double MinTemperature;
        public double MaxTemperature;
        public int BeginBaseline;
        public int EndBaseline; 
        public double NoiseThreshold;

        public MeltParamInfo(double StartTemp, double EndTemp, double MinTemperature, double MaxTemperature,
            int BeginBaseline, int EndBaseline, double NoiseThreshold)
        {
            this.StartTemp = StartTemp;
            this.EndTemp = EndTemp;
            this.MinTemperature = MinTemperature;
            this.MaxTemperature = MaxTemperature;
            this.BeginBaseline = BeginBaseline;
            this.EndBaseline = EndBaseline;
            this.NoiseThreshold = NoiseThreshold;
        }
    }
}
