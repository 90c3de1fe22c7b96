using System.Threading;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// Hands out a new number for each built page group, so that group keys stay unique across
    /// the open documents.
    /// </summary>
    public static class GroupIndexKeeper
    {
        private static int lastIndex;

        public static int NextIndex()
        {
            return Interlocked.Increment(ref lastIndex);
        }
    }
}
