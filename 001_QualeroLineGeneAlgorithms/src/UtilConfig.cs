/*
 * Holds two process-wide, writable export path strings, both empty until assigned.
 */
namespace Qualero.LineGene.Algorithms
{
    public static class UtilConfig
    {
        public static string export_to_excel_path = "";
        public static string export_to_txt_path = "";

    }
}
