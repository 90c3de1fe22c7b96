namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// Where a page stands in its group's list, for the look of its navigation button.
    /// </summary>
    public enum ItemPosition
    {
        First,
        Middle,
        Last,
    }
}
