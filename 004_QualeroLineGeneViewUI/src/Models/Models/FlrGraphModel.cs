using System.Text;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// One curve of a graph with the well, target and results it was drawn from. Setting
    /// GraphColorDisplayType recolours the curve.
    /// </summary>
    public class FlrGraphModel
    {
        private GraphColorDisplayType graphColorDisplayType;

        public FlrGraphModel()
        {
            this.Genotype = SnpGenotype.Undetermined;
        }

        public LineGraph LineGraph { get; set; }

        /// <summary>
        /// The markers drawn at points of the curve (e.g. its melt peaks), or null.
        /// </summary>
        public LineAndMarker<MarkerPointsGraph> LineAndMarker { get; set; }

        public WellViewModel WellInfo { get; set; }

        public Assay Assay { get; set; }

        /// <summary>
        /// Which graph of the control the curve is on (the controls use 0 to 3).
        /// </summary>
        public int Tag { get; set; }

        /// <summary>
        /// The melt result the curve shows; null for curves drawn from other results.
        /// </summary>
        public MeltWcResult WdMeltResult { get; set; }

        /// <summary>
        /// The genotype the curve has in genotype colouring; Undetermined until a result gives one.
        /// </summary>
        public SnpGenotype Genotype { get; set; }

        /// <summary>
        /// The Ct result of the curve's well and channel, or null when there is none.
        /// </summary>
        public CtWcResult WdAnalysisResult
        {
            get
            {
                if (this.WellInfo == null || this.Assay == null || this.WellInfo.ExperimentViewModel == null)
                    return null;
                Experiment experiment = this.WellInfo.ExperimentViewModel.Experiment;
                if (experiment == null || experiment.Analysis == null || experiment.Analysis.Result == null)
                    return null;
                return experiment.Analysis.Result.GetWcResult(this.WellInfo.WellIndex, this.Assay.ChannelIndex);
            }
        }

        public GraphColorDisplayType GraphColorDisplayType
        {
            get { return this.graphColorDisplayType; }
            set
            {
                this.graphColorDisplayType = value;
                if (this.LineGraph != null)
                    this.LineGraph.Stroke = new SolidColorBrush(this.GetColor(value));
                if (this.LineAndMarker != null && this.LineAndMarker.MarkerGraph.Marker != null)
                {
                    PointMarker marker = this.LineAndMarker.MarkerGraph.Marker;
                    marker.Fill = new SolidColorBrush(this.GetColor(value));
                    this.LineAndMarker.MarkerGraph.Marker = marker;
                }
            }
        }

        /// <summary>
        /// The target of the curve as shown in its tooltip, e.g. "HBV (FAM)".
        /// </summary>
        public string GetWellTargetInfoString()
        {
            if (this.Assay == null)
                return string.Empty;
            var sb = new StringBuilder();
            if (this.Assay.Detector != null)
                sb.Append(this.Assay.Detector.Name);
            if (!string.IsNullOrWhiteSpace(this.Assay.Name))
            {
                if (sb.Length > 0)
                    sb.Append(" - ");
                sb.Append(this.Assay.Name);
            }
            if (!string.IsNullOrEmpty(this.Assay.DyeName))
                sb.AppendFormat(" ({0})", this.Assay.DyeName);
            return sb.ToString().Trim();
        }

        private Color GetColor(GraphColorDisplayType type)
        {
            switch (type)
            {
                case GraphColorDisplayType.DetectorColor:
                    if (this.Assay != null && this.Assay.RenderSetting != null)
                    {
                        return ColorHelper.DrawingColor2MediaColor(this.Assay.RenderSetting.BackColor);
                    }
                    break;
                case GraphColorDisplayType.GenotypeColor:
                    return GetGenotypeColor(this.Genotype);
            }
            return this.WellInfo != null ? this.WellInfo.WellColor : Colors.Black;
        }

        private static Color GetGenotypeColor(SnpGenotype genotype)
        {
            switch (genotype)
            {
                case SnpGenotype.Undetermined:
                    return UIColorTables.Genotype.Undetermined;
                case SnpGenotype.Homozygote1:
                    return UIColorTables.Genotype.Homozygote1;
                case SnpGenotype.Homozygote2:
                    return UIColorTables.Genotype.Homozygote2;
                case SnpGenotype.Heterozygote:
                    return UIColorTables.Genotype.Heterozygote;
                default:
                    return UIColorTables.Genotype.NTC;
            }
        }
    }
}
