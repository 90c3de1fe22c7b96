/*
 * Estimates a PCR annealing temperature from one or two primer sequences. Each non-empty primer
 * gets a melting temperature from a TmCalculator, and a missing primer is marked NaN. The two
 * values are then combined into an annealing value and a plain average. When both primers are
 * present, CalculateAnnealing takes their mean if they lie close together and otherwise the lower
 * one raised by the fudge factor; Calculate then lowers the annealing value by 4 in every case.
 * Invalid sequences surface as ApplicationException thrown from TmCalculator, whose messages come
 * from GetErrorMessage.
 */
using System;
using System.Linq;

namespace Qualero.LineGene.Services.ExperimentEditHelpers
{
    /// <summary>
    /// Result holder: Forward or Reverse is NaN when that primer is empty, and Anneling and Average
    /// are NaN only when both primers are empty.
    /// </summary>
    public class TaCalculatedTemperature
    {
        public double Forward { get; set; }
        public double Reverse { get; set; }
        public double Anneling { get; set; }
        public double Average { get; set; }
    }

    public static class TaCalculator
    {
        /// <summary>
        /// 如果正向引物和逆向引物的差值不超过4度就是 (正向引物温度+反向引物温度)/2 否则是小一点的那个 
        /// </summary>
        const double c_MaxTmSpread = 4;
        /// <summary>
        /// 这是为了减少平台效应  
        /// </summary>
        const double c_FudgeFactor = 2;
        /// <summary>
        /// 计算 退火温度(Ta)
        /// </summary>
        /// <param name="forwardPrimer">正向引物</param>
        /// <param name="reversePrimver">反向引物</param>
        /// <returns>退火温度（超出范围为Double.NaN)</returns>
        public static TaCalculatedTemperature Calculate(string forwardPrimer, string reversePrimver)
        {
            // One calculator serves both primers; each CalculateTm call resets its counters first.
            TmCalculator calCulator = new TmCalculator();

            var result = new TaCalculatedTemperature();
            if (!string.IsNullOrEmpty(forwardPrimer))
                result.Forward = calCulator.CalculateTm(forwardPrimer);
            else result.Forward = Double.NaN;

            if (!string.IsNullOrEmpty(reversePrimver))
                result.Reverse = calCulator.CalculateTm(reversePrimver);
            else result.Reverse = Double.NaN;

            if (!double.IsNaN(result.Forward) && !double.IsNaN(result.Reverse))
            {
                CalculateAnnealing(result);
            }
            else if (!double.IsNaN(result.Forward))
            {
                result.Anneling = result.Forward;
            }
            else
            {
                result.Anneling = result.Reverse;
            }
            // Example: Tm 60 and 58 differ by 2, so the mean 59 becomes 55. Tm 60 and 54 differ by
            // 6, so 54 + 2 = 56 becomes 52. A NaN value stays NaN.
            result.Anneling -= 4;

            if (double.IsNaN(result.Reverse))
            {
                result.Average = result.Forward;
            }
            else
            {
                if (double.IsNaN(result.Forward))
                {
                    result.Average = result.Reverse;
                }
                else
                {
                    result.Average = (result.Forward + result.Reverse) / 2;
                }
            }
            return result;
        }
        private static void CalculateAnnealing(TaCalculatedTemperature result)
        {
            double difference = result.Forward - result.Reverse;
            difference = Math.Abs(difference);
            double ave = (result.Forward + result.Reverse) / 2;
            if (difference > c_MaxTmSpread)
            {
                if (result.Forward < result.Reverse)
                {
                    result.Anneling = result.Forward + c_FudgeFactor;  //by adding 2 degrees, we hope to reduce the plateau effect 
                }
                else
                {
                    result.Anneling = result.Reverse + c_FudgeFactor;
                }
            }
            else
            {
                result.Anneling = ave;
            }
        }
        internal static string GetErrorMessage(string key)
        {
            // Keys get a "TaCalculator." prefix, so TmCalculator's error keys are looked up under
            // this class's name.
            return I18nHelper.GetMessage("TaCalculator." + key);
        }
    }
}
