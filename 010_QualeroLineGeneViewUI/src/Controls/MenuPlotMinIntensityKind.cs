/*
 * Distinguishes the run plot from the two analysis plots, Quan and Melt, for a minimum-intensity
 * menu.
 */
namespace Qualero.LineGene.View.UI.Controls
{
    public enum MenuPlotMinIntensityKind
    {
        Run,
        AnalysisQuanPlot,
        AnalysisMeltPlot
    }
}
