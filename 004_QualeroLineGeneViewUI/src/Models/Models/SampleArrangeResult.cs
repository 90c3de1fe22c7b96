using System.Collections.Generic;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The samples chosen in the sample setup window, in order, and how to lay them on the
    /// selected wells.
    /// </summary>
    public class SampleArrangeResult
    {
        public ArrangeType ArrangeType { get; set; }

        public List<string> SampleList { get; set; }
    }
}
