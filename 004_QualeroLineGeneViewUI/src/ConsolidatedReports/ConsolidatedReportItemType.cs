namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /// <summary>
    /// The sections a consolidated report can hold, in the order they are offered. Each name is
    /// also the key of its title ("ConsolidatedReportItemType." + name).
    /// </summary>
    public enum ConsolidatedReportItemType
    {
        ExperimentBaseInfo,
        RunProgram,
        Detector,
        PlotPlate,
        TablePlate,
        Sample,
        AmpCurve,
        TableQuanResult,
        StandardCurve,
        PlotSnpResult,
        TableSnpResult,
        PlotRelativeResult,
        TableRelativeResult,
        MeltingCurve,
        DerivativeMeltingCurve,
        MeltResult,
        HRMAlignedResult,
        HRMDifferenceResult,
    }
}
