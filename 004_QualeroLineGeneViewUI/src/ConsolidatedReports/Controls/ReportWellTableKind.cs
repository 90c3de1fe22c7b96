namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// What a ReportWellTableControl lists for each well and target.
    /// </summary>
    public enum ReportWellTableKind
    {
        /// <summary>The plate setup: sample, target, task.</summary>
        Plate,
        /// <summary>The Ct and quantity results.</summary>
        CtResult,
        /// <summary>The melt peaks.</summary>
        MeltResult,
        /// <summary>The plate as read, without analysis results: the same table as Plate.</summary>
        PlateReadResult = Plate,
    }
}
