using System.Collections.Generic;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The page of a document's tab that hosts the sub-pages of its page groups.
    /// </summary>
    public interface IPcrMainPage
    {
        PcrDocument BaseDocument { get; }

        ICollection<PageGroup> PageGroups { get; }

        /// <summary>
        /// The URI of the sub-page shown now; null before the first navigation.
        /// </summary>
        string CurrentUri { get; }

        void StartBusy(string str);

        void StopBusy();
    }
}
