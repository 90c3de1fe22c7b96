// Stand-in for the outside DynamicDataDisplay library: viewport restrictions, which a viewport passes
// every new visible rectangle through (Viewport2D.Restrictions).
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    public abstract class ViewportRestrictionBase
    {
        /// <summary>The visible rectangle to use instead of newDataRect.</summary>
        public abstract Rect Apply(Rect oldDataRect, Rect newDataRect, Viewport2D viewport);
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Common.Auxiliary
{
    /// <summary>Holds the namespace that the user interface's files name; none of them calls it.</summary>
    public static class MathHelper
    {
    }
}
