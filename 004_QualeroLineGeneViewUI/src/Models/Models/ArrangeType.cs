namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The order in which samples are given to the selected wells.
    /// </summary>
    public enum ArrangeType
    {
        /// <summary>Along each row first.</summary>
        Horizontal = 0,
        HorArrange = Horizontal,

        /// <summary>Down each column first.</summary>
        Vertical = 1,
    }
}
