/*
 * Reads and writes the minimum-intensity setting of three plots through ViewStateHelper: the run
 * amplification plot, the analysis amplification plot and the analysis melt plot. Setters store
 * whatever value they are given, and each getter snaps the stored value onto the fixed ladder from
 * GetAllIntenisties. An out-of-range value is therefore corrected every time it is read, not when
 * it is written. The values 0 and 1 pass through unchanged, and 1 equals AutoFitMinIntensity.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 扩增曲线最小亮度助手
    /// </summary>
    public static class AmplificationPlotMinIntensityHelper
    {
        /// <summary>
        /// 自动调整的亮度
        /// </summary>
        public static int AutoFitMinIntensity = 1;

        /// <summary>
        /// 获取所有最小亮度
        /// </summary>
        /// <returns></returns>
        public static int[] GetAllIntenisties()
        {
            // A new array is built on every call, in descending order. This order decides ties in
            // GetValidIntensity.
            return new int[] {
                10000,
                8000,
                6000,
                4000,
                2000,
                1000,
                500
            };
        }

        public static int GetIntensityForRun(ViewState viewState)
        {
            int intensity = ViewStateHelper.GetMinIntensityForRunAmplificationPlot(viewState);
            
            // 检查是否合法
            return GetValidIntensity(intensity);
        }

        /// <summary>
        /// No validation happens here. Whatever is stored is snapped only when GetIntensityForRun
        /// reads it back.
        /// </summary>
        public static void SetIntensityForRun(ViewState viewState, int minIntensity)
        {
            ViewStateHelper.SetMinIntensityForRunAmplificationPlot(viewState, minIntensity);
        }

        public static int GetIntensityForQuanAnalysis(ViewState viewState)
        {
            int intensity = ViewStateHelper.GetMinIntensityForAnalysisAmplificationPlot(viewState);

            // 检查是否合法
            return GetValidIntensity(intensity);
        }

        public static void SetIntensityForQuanAnalysis(ViewState viewState, int minIntensity)
        {
            ViewStateHelper.SetMinIntensityForAnalysisAmplificationPlot(viewState, minIntensity);
        }

        public static int GetIntensityForMeltAnalysis(ViewState viewState)
        {
            int intensity = ViewStateHelper.GetMinIntensityForAnalysisMeltPlot(viewState);

            // 检查是否合法
            return GetValidIntensity(intensity);
        }

        public static void SetIntensityForMeltAnalysis(ViewState viewState, int minIntensity)
        {
            ViewStateHelper.SetMinIntensityForAnalysisMeltPlot(viewState, minIntensity);
        }

        private static int GetValidIntensity(int minIntensity)
        {
            // 自动或关闭
            if (minIntensity == 0 || minIntensity == 1) return minIntensity;
            
            // Picks the ladder value nearest to the input. For 3100 the gaps are 1100 to 2000 and
            // 900 to 4000, so the result is 4000. OrderBy is stable, so a tie keeps the earlier,
            // larger entry: 3000 gives 4000. Any negative input other than the special values ends
            // at 500.
            return GetAllIntenisties()
                .Select(x => new { Intensity = x, Delt = Math.Abs(x - minIntensity) })
                .OrderBy(x => x.Delt)
                .First().Intensity;
        }
    }
}
