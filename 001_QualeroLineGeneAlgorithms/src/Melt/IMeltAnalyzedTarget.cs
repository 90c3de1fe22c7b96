/*
 * Bundles what the melt analysis of one assay needs: the assay and its channel, the wells to
 * analyze, calibrated melt readings, settings, the result to fill and a logger.
 */
namespace Qualero.LineGene.Algorithms.Melt
{
    using System.Collections.Generic;
    using Qualero.LineGene.Commons.Log;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 正在做熔解分析的检测: 孔、熔解荧光、设置与结果.
    /// </summary>
    public interface IMeltAnalyzedTarget
    {
        Assay Assay { get; }

        ExperimentType ExperimentType { get; }

        int ChannelIndex { get; }

        IList<AnalyzedWell> Wells { get; }

        IEnumerable<RawFlrData> MeltData { get; }

        MeltAnalysisSetting MeltSetting { get; }

        MeltAssayResult MeltResult { get; }

        ILogger Logger { get; }
    }
}
