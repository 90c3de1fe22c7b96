namespace Qualero.LineGene.Models
{
    /// <summary>
    /// Order of the wells in the exported tables: Horizontal goes row by row (A1, A2, ...), any other value
    /// goes column by column (A1, B1, ...). The export dialog sets Horizontal or Vertical.
    /// </summary>
    public enum ExperExportWellArrangeMethod
    {
        Horizontal = 0,
        Vertical = 1,
        By = 2,
    }
}
