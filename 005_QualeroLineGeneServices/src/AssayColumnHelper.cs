/*
 * Holds the fixed assay column names and turns each one into a localized header.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class AssayColumnHelper
    {
        private static string[] _assayColumnNames = 
        {
            "MasterMix",
            "Primer",
            "Probe",
            "Supplies",
            "Number"
        };

        /// <summary>
        /// 列名
        /// </summary>
        public static string[] ColumnNames
        {
            // Returns the shared static array itself, so writing into it changes the names every
            // later caller sees.
            get { return _assayColumnNames; }
        }

        /// <summary>
        /// 按指定列名获取显示的标题
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static string GetHeader(string columnName)
        {
            // The message key is the column name with an "Assay." prefix; for example, "Primer"
            // looks up "Assay.Primer".
            return I18nHelper.GetMessage("Assay." + columnName);
        }
    }
}
