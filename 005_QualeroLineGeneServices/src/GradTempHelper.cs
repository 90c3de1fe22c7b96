/*
 * Spreads gradient anneal temperatures between a minimum and a maximum. Calculate gives 12 column
 * values by adding weighted steps from min, and its weights sum to the divisor, so the last value
 * lands on max. Calculate48 gives 24 values by stepping up from min and down from max over half
 * the span each, filling the array from both ends.
 */
namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 梯度温度帮助类（旧版72孔、热循环仪）
    /// </summary>
    public static class GradTempHelper
    {
        /// <summary>
        /// 计算温度
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static double[] Calculate(double min, double max)
        {
            // 各列的退火温度比例
            double[] annealRatios = {
                                        0,
                                        0.98,
                                        1.26,
                                        1.38,
                                        1.52,
                                        1.00,
                                        0.72,
                                        1.19,
                                        1.18,
                                        1.77,
                                        0.96,
                                        0.43
                                    };
            // 比例的和
            double ratioSum = 12.39;

            // If min is above max the temperatures fall; if they are equal, every value equals
            // min.
            double delt = max - min;
            // One output per ratio, 12 in all; element 0 is min because its ratio is 0.
            double[] ret = new double[annealRatios.Length];
            ret[0] = min;
            for (int i = 1; i < annealRatios.Length; i++)
            {
                // Cumulative sum. With min 50 and max 62.39 the span equals the ratio sum, so each
                // step equals its ratio: 50, 50.98, 52.24, ..., and the last value is 62.39.
                ret[i] = ret[i - 1] + annealRatios[i] * delt / ratioSum;
            }
            return ret;
        }

        /// <summary>
        /// 计算温度(九通)
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static double[] Calculate48(double min, double max)
        {
            double[][] annealRatios = {
                                        new double[]{
                                                        0,
                                                        0.2,
                                                        0.3,
                                                        0.6,
                                                        0.8,
                                                        1.0,
                                                        1.2,
                                                        1.4,
                                                        1.7,
                                                        1.5,
                                                        1.2,
                                                        1.4
                                                    },
                                        new double[]{
                                                        0,
                                                        0.1,
                                                        0.2,
                                                        0.6,
                                                        0.9,
                                                        1.0,
                                                        1.2,
                                                        1.6,
                                                        1.8,
                                                        1.6,
                                                        1.3,
                                                        1.4
                                                    }
                                    };

            // Both halves use half the span; Ta0 scales the rise from min and Ta1 the fall from
            // max.
            double Ta0 = (max - min) / 2;
            double Ta1 = (max - min) / 2;
            double[] ret = new double[2];
            double[] Ta = new double[2];
            Ta[0] = min;
            Ta[1] = max;

            // The 12 lower values go to indexes 0..11 and the 12 upper values to 23 down to 12, so
            // with min below max the array ascends.
            double[] temp48 = new double[24];
            for(int i = 0; i < 12; i++)
            {
                // Each half steps by its ratio times half the span over 12.1. With min 50 and max
                // 74.2 the half span is 12.1, so index 11 reaches 50 + 11.3 = 61.3 and index 12
                // reaches 74.2 - 11.7 = 62.5; the halves do not meet at the midpoint 62.1.
                ret[0] = Ta[0] + annealRatios[0][i] * Ta0 / (12.1);
                ret[1] = Ta[1] - annealRatios[1][i] * Ta1 / (12.1);
                temp48[i] = ret[0];
                temp48[23 - i] = ret[1];
                Ta[0] = ret[0];
                Ta[1] = ret[1];
            }
            return temp48;
        }
    }
}
