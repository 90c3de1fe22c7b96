using System.Collections.Generic;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// Builds the navigation groups (and their pages) of one kind of document.
    /// </summary>
    public interface IPageGroupProvider
    {
        ICollection<PageGroup> GetPageGroups();
    }
}
