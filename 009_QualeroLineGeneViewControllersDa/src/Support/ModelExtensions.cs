namespace Qualero.LineGene.Models
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Qualero.LineGene.View.Commons.Util;

    /// <summary>
    /// Members that the Excel export reads and the models do not declare; they are computed from what the models hold.
    /// </summary>
    public static class ExcelExportModelExtensions
    {
        extension(AssayTask assayTask)
        {
            /// <summary>The task's display text (the localized task type), e.g. "Unknown", "Standard".</summary>
            public string TaskName => EnumHelper.GetLocalizationString(assayTask.TaskType);
        }

        /// <summary>
        /// The replicate (sample) result that a well result belongs to: same sample, detector, channel and task type.
        /// </summary>
        public static CtScResult GetCtScResult(this Experiment exper, CtWcResult wcResult)
        {
            if (wcResult == null)
                return null;
            return exper.Analysis.Result.ScResults.FirstOrDefault(x => x.SampleId == wcResult.SampleId
                && x.DetectorName == wcResult.DetectorName && x.ChannelIndex == wcResult.ChannelIndex
                && x.TaskType == wcResult.TaskType);
        }

        /// <summary>
        /// Column (X) and row (Y), zero-based, of a well, as <see cref="Plate.GetWellName"/> names it: the models
        /// number the wells row by row (A1 = 0, A2 = 1 ... A12 = 11, B1 = 12).
        /// </summary>
        public static Point GetWellLocation(this PlateType plateType, int wellIndex)
        {
            return new Point(wellIndex % plateType.ColumnCount, wellIndex / plateType.ColumnCount);
        }

        /// <summary>The melt result of a detector on a channel, or null.</summary>
        public static MeltAssayResult Find(this List<MeltAssayResult> assayResults, string detectorName, int channelIndex)
        {
            return assayResults.FirstOrDefault(x => x.DetectorName == detectorName && x.ChannelIndex == channelIndex);
        }
    }

    /// <summary>
    /// Well melt results gathered from several assay results.
    /// </summary>
    public class MeltWcResultCollection : List<MeltWcResult>
    {
        public void Add(IEnumerable<MeltWcResult> results)
        {
            AddRange(results);
        }
    }
}
