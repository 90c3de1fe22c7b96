using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI
{
    public static class GradientHelper
    {
        /// <summary>
        /// Whether the gradient temperatures of a step are shown. The gradient is spread over the
        /// plate columns (96 and 48 well blocks); the 16 well block has none.
        /// </summary>
        public static bool IsVisible()
        {
            return !AppCommon.PlateType.AreEqual(PlateType.Pt16);
        }
    }
}
