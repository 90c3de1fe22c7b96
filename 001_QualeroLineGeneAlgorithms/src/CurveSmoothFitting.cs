/*
 * Smooths curve values in place, so every method here changes the caller's array. FittingRawData
 * and Fitting repeat the same three passes twice: SmoothPeak flattens single-point spikes and
 * dips, SmoothSlope evens out sudden slope changes, and SmoothCurve slides a four-point quadratic
 * fit from SecondDegreeCurveFitting along the curve. Fitting first pulls an outlying first point
 * onto the second, and FittingRawData finishes with one more SmoothCurve pass. Fitting_MA is a
 * moving average, and Smoothslope_bl subtracts a linear baseline.
 */
namespace Qualero.LineGene.Algorithms
{
    using System;
    using System.Linq;

    /// <summary>
    /// 平滑拟合曲线
    /// </summary>
    public static class CurveSmoothFitting
    {
        public  static void FittingRawData(double[] yValues)
        {
            for (int n = 0; n < 2; n++)
            {
                //去尖峰
                SmoothPeak(yValues);

                //平滑斜率
                SmoothSlope(yValues);

                //平滑曲线
                SmoothCurve(yValues);
            }

            //最后平滑曲线一次.
            SmoothCurve(yValues);

        }

        public static void Fitting_MA(double[] yValues)
        {
            
            int count=yValues.Length;

            double[] Ay = new double[count];

            for (int i = 0; i < count; i++)
            {
                if (i == 0)
                {
                    Ay[0] = yValues[0];
                }
                if (i == count - 1)
                {
                    Ay[count - 1] = yValues[count - 1];
                }
                // Skip with a negative count skips nothing, so at i = 0 the average covers indices
                // 0 to 2; elsewhere it is the three values centred on i, and at the last index
                // Take returns only two.
                Ay[i] = yValues.Skip(i - 1).Take(3).ToArray().Average();
            }
            for (int i = 0; i < count; i++)
            {
                if (i == 0)
                {
                    yValues[0] = Ay[0];
                }
                yValues[i] = Ay.Skip(i - 1).Take(2).ToArray().Average();

            }

        }

        public static void Fitting(double[] yValues)
        {
 
            // Replaces the first point when its step to the second is more than three times the
            // next step. For 10, 4, 3: |10-4|/3 = 2 > 1, so the curve starts 4, 4, 3. Needs at
            // least three values.
            if ((Math.Abs(yValues[0] - yValues[1]) / 3) > Math.Abs(yValues[1] - yValues[2]))
                yValues[0] = yValues[1];

            SmoothCurve(yValues);


            for (int n = 0; n < 2; n++)
            {
                //去尖峰
                SmoothPeak(yValues);

                //平滑斜率
                SmoothSlope(yValues);

                //平滑曲线
                SmoothCurve(yValues);
            }
            
            
        }

        public static void SmoothPeak(double[] yValues)
        {
            if (yValues.Length < 3) return;

            double a = 0.0;
            double b = yValues[0];
            double c = yValues[1];
            for (int i = 2; i < yValues.Length; i++)
            {
                a = b;
                b = c;
                c = yValues[i];

                // A local maximum or minimum, ties included, becomes the mean of its neighbours,
                // so 1, 5, 2 turns into 1, 1.5, 2; b carries the replaced value forward as the
                // next a.
                if (b >= a && b >= c || b <= a && b <= c)
                {
                    b = (a + c)/2;
                    yValues[i - 1] = b;
                }

            }
        }
        

        /// <summary>
        /// Same walk as SmoothPeak, but only local maxima are flattened.
        /// </summary>
        private static void SmoothPeak_Up(double[] yValues)
        {
            if (yValues.Length < 3) return;

            double a = 0.0;
            double b = yValues[0];
            double c = yValues[1];
            for (int i = 2; i < yValues.Length; i++)
            {
                a = b;
                b = c;
                c = yValues[i];

                if (b >= a && b >= c)
                {
                    b = (a + c) / 2;
                    yValues[i - 1] = b;
                }

            }
        }
        /// <summary>
        /// Same walk as SmoothPeak, but only local minima are flattened.
        /// </summary>
        private static void SmoothPeak_Down(double[] yValues)
        {
            if (yValues.Length < 3) return;

            double a = 0.0;
            double b = yValues[0];
            double c = yValues[1];
            for (int i = 2; i < yValues.Length; i++)
            {
                a = b;
                b = c;
                c = yValues[i];

                if ( b <= a && b <= c)
                {
                    b = (a + c) / 2;
                    yValues[i - 1] = b;
                }

            }
        }


        private static void SmoothSlope(double[] yValues)
        {
            int count = yValues.Length;
            if (count < 4) return;

            double[] xLast = { 0.0, yValues[0], yValues[1], yValues[2] };
            double[] slope = new double[3];
            for (int i = 3; i < count; i++)
            {
                xLast[0] = xLast[1];
                xLast[1] = xLast[2];
                xLast[2] = xLast[3];
                xLast[3] = yValues[i];

                slope[0] = xLast[1] - xLast[0];
                slope[1] = xLast[2] - xLast[1];
                slope[2] = xLast[3] - xLast[2];
                // A middle step larger or smaller than both of its neighbouring steps is removed
                // by moving the shared point to the midpoint. Otherwise a step more than 1.5 times
                // the previous one is replaced by two thirds of the previous step plus a third of
                // its own, and the cast drops the fraction.
                if (slope[1] > slope[2] && slope[1] > slope[0] || slope[1] < slope[2] && slope[1] < slope[0])
                {
                    xLast[2] = (xLast[1] + xLast[3]) / 2;
                    yValues[i - 1] = xLast[2];
                }


                else if (slope[1] > slope[0] * 3.0 / 2.0)
                {
                    xLast[1] = xLast[0] + (int)(slope[0] * 2.0 / 3.0 + slope[1] / 3.0);
                    yValues[i - 2] = xLast[1];
                }
                else if (slope[2] > slope[1] * 3.0 / 2.0)
                {
                    xLast[2] = xLast[1] + (int)(slope[1] * 2.0 / 3.0 + slope[2] / 3.0);
                    yValues[i - 1] = xLast[2];
                }

            }
        }



        public static void SmoothCurve(double[] yValues)
        {
            int x = 0;
            
            double[] a= new double[yValues.Length+6];
            // Three copies of the first and last values pad each end so the four-point window also
            // reaches the edges; the padding is dropped when the values are copied back.
            a[0]=a[1]=a[2]= yValues[0];
            a[a.Length-3]= a[a.Length-2] = a[a.Length-1] = yValues[yValues.Length-1];
            Array.Copy(yValues, 0, a, 3, yValues.Length);
            double[] fittedResults = a.Select(y => (double)++x).ToArray(); 
         

            // Each window uses x = 1..4 wherever it sits, and the fit overwrites a[i..i+3], so
            // later windows see already smoothed points. For x = 1..4 the determinant is 80, above
            // the 0.01 cutoff, so the fit is applied.
            for (int i=0;i<a.Length-3;i++)
            {
                fittedResults[i] = 1;
                fittedResults[i + 1] = 2;
                fittedResults[i + 2] = 3;
                fittedResults[i + 3] = 4;
                SecondDegreeCurveFitting.Fitting(fittedResults, a, i, 4);
            }

            Array.Copy(a, 3, yValues, 0, yValues.Length);          
            
        }

        public static void Smoothslope_bl(double[] yValues, double slope,int fdm, short endpoint = 0)
        {
            if (yValues.Length < 3) return;
            for (int i = 0; i < yValues.Length; i++)
            { 
                    // Removes slope*(i+1) from each point, so slope 0.5 turns y[0] = 10 into 9.5.
                    // Past index fdm, and from index 2 on, a value below its predecessor is raised
                    // to it, so that tail never decreases.
                    yValues[i] = yValues[i] - slope * (i + 1);

                if (i > fdm && i > 1)
                {
                    if (yValues[i] < yValues[i - 1])
                    {
                        yValues[i] = yValues[i - 1];
                    }

                }
            }
        }

    }

    
}
