/*
 * Extension methods that keep view preferences as strings in a ViewState's Settings under fixed
 * keys. Each getter accepts a null ViewState and falls back to the matching value in Default when
 * the key is absent, empty or not a number. The setters read viewState.Settings directly, so they
 * need a non-null ViewState. The Default values are mutable static fields, so changing one alters
 * the fallback for every later read.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
	/// <summary>
	/// 界面状态助手类
	/// </summary>
    public static class ViewStateHelper
	{
        /// <summary>
        /// 界面状态默认值
        /// </summary>
        public struct Default
        {
            /// <summary>
            /// 板图样本列显示列名
            /// </summary>
            public static string PlateSampleColumnName = KnownColumns.SampleName;

            /// <summary>
            /// 运行对话框扩增曲线图最小Y轴显示荧光强度
            /// </summary>
            public static int MinIntensityForRunAmplificationPlot = 8000;

            /// <summary>
            /// 分析窗口扩增曲线图最小Y轴显示荧光强度
            /// </summary>
            public static int MinIntensityForAnalysisAmplificationPlot = 1;

            /// <summary>
            /// 分析窗口融解曲线图最小Y轴显示荧光强度
            /// </summary>
            public static int MinIntensityForAnalysisMeltPlot = 8000;
        }

        #region 板图中样本列显示列名

        /// <summary>
        /// 获取板图中样本列显示列名
        /// </summary>
        public static string GetPlateSampleColumnName(this ViewState viewState)
        {
            string columnName = null;
            // A missing or empty setting falls back to the default sample column name.
            if (viewState != null) columnName = viewState.Settings.Get("PlateSampleColumnName");
            if (string.IsNullOrEmpty(columnName))
            {
                columnName = Default.PlateSampleColumnName;
            }
            return columnName;
        }

        /// <summary>
        /// 设置板图中样本列显示列名
        /// </summary>
        public static void SetPlateSampleColumnName(this ViewState viewState, string columnName)
        {
            // The column name is stored as given, so null or empty is saved and reads back as the
            // default.
            viewState.Settings.Set("PlateSampleColumnName", columnName);
        }

        #endregion

        #region 运行对话框扩增曲线图最小Y轴显示荧光强度

        /// <summary>
        /// 获取运行对话框扩增曲线图最小Y轴显示荧光强度
        /// </summary>
        public static int GetMinIntensityForRunAmplificationPlot(this ViewState viewState)
        {
            // GetAsInt returns the stored value only when it parses as an int; otherwise the
            // default of 8000 is used.
            if (viewState != null)
                return viewState.Settings.GetAsInt("MinIntensityForRunAmplificationPlot",
                    Default.MinIntensityForRunAmplificationPlot);
            return Default.MinIntensityForRunAmplificationPlot;
        }

        /// <summary>
        /// 设置运行对话框扩增曲线图最小Y轴显示荧光强度
        /// </summary>
        public static void SetMinIntensityForRunAmplificationPlot(this ViewState viewState, int minIntensity)
        {
            // Stored as text so that GetAsInt can parse it back.
            viewState.Settings.Set("MinIntensityForRunAmplificationPlot", minIntensity.ToString());
        }

        #endregion

        #region 分析窗口扩增曲线图最小Y轴显示荧光强度

        /// <summary>
        /// 获取分析窗口扩增曲线图最小Y轴显示荧光强度
        /// </summary>
        public static int GetMinIntensityForAnalysisAmplificationPlot(this ViewState viewState)
        {
            // The analysis amplification default is 1, unlike the 8000 used by the two other
            // plots.
            if (viewState != null)
                return viewState.Settings.GetAsInt("MinIntensityForAnalysisAmplificationPlot",
                    Default.MinIntensityForAnalysisAmplificationPlot);
            return Default.MinIntensityForAnalysisAmplificationPlot;
        }

        /// <summary>
        /// 设置分析窗口扩增曲线图最小Y轴显示荧光强度
        /// </summary>
        public static void SetMinIntensityForAnalysisAmplificationPlot(this ViewState viewState, int minIntensity)
        {
            viewState.Settings.Set("MinIntensityForAnalysisAmplificationPlot", minIntensity.ToString());
        }

        #endregion

        #region 分析窗口融解曲线图最小Y轴显示荧光强度

        /// <summary>
        /// 获取分析窗口融解曲线图最小Y轴显示荧光强度
        /// </summary>
        public static int GetMinIntensityForAnalysisMeltPlot(this ViewState viewState)
        {
            // Same parse-or-default path as the other getters, with 8000 as the fallback.
            if (viewState != null)
                return viewState.Settings.GetAsInt("MinIntensityForAnalysisMeltPlot",
                    Default.MinIntensityForAnalysisMeltPlot);
            return Default.MinIntensityForAnalysisMeltPlot;
        }

        /// <summary>
        /// 设置分析窗口融解曲线图最小Y轴显示荧光强度
        /// </summary>
        public static void SetMinIntensityForAnalysisMeltPlot(this ViewState viewState, int minIntensity)
        {
            viewState.Settings.Set("MinIntensityForAnalysisMeltPlot", minIntensity.ToString());
        }

        #endregion

        /// <summary>
        /// "12000" yields 12000, while "abc", an empty string or a missing key yields defaultValue.
        /// </summary>
        private static int GetAsInt(this StringProperties properties, string key, int defaultValue)
        {
            string text = properties.Get(key);
            if (!string.IsNullOrEmpty(text))
            {
                int value;
                if (int.TryParse(text, out value)) return value;
            }

            return defaultValue;
        }
	}
}
