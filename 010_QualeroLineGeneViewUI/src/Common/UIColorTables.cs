/*
 * Holds WPF media colors for genotype calls, converted by ColorHelper from the core ColorTables.
 * The Genotype fields start with fixed colors, but the outer class's static constructor overwrites
 * all five with the converted core colors. Selected is not overwritten and stays blue.
 */
using Qualero.LineGene.View;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;

namespace Qualero.LineGene.View.UI.Common
{
    public static class UIColorTables
    {
        static UIColorTables()
        {
            UIColorTables.Genotype.Undetermined = ColorHelper.DrawingColor2MediaColor(ColorTables.Genotype.Undetermined);
            UIColorTables.Genotype.Homozygote1 = ColorHelper.DrawingColor2MediaColor(ColorTables.Genotype.Homozygote1);
            UIColorTables.Genotype.Homozygote2 = ColorHelper.DrawingColor2MediaColor(ColorTables.Genotype.Homozygote2);
            UIColorTables.Genotype.Heterozygote = ColorHelper.DrawingColor2MediaColor(ColorTables.Genotype.Heterozygote);
            UIColorTables.Genotype.NTC = ColorHelper.DrawingColor2MediaColor(ColorTables.Genotype.NTC);
        }

        public struct Genotype
        {
            public static System.Windows.Media.Color Undetermined = System.Windows.Media.Colors.Black;
            public static System.Windows.Media.Color Homozygote1 = System.Windows.Media.Colors.Red;
            public static System.Windows.Media.Color Homozygote2 = System.Windows.Media.Colors.Orange;
            public static System.Windows.Media.Color Heterozygote = System.Windows.Media.Colors.Green;
            public static System.Windows.Media.Color NTC = System.Windows.Media.Colors.Turquoise;

            public static readonly System.Windows.Media.Color Selected = System.Windows.Media.Colors.Blue;

            /// <summary>
            /// Reading a Genotype field runs this constructor, which forces UIColorTables' static
            /// constructor to run. Touching a nested type does not initialize its outer class, so
            /// without this call readers would see only the default colors.
            /// </summary>
            static Genotype()
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(UIColorTables).TypeHandle);
            }
        }
    }
}
