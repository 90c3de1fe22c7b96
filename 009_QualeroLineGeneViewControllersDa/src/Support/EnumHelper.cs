namespace Qualero.LineGene.View.Commons.Util
{
    using System;

    /// <summary>
    /// Display texts of enum values.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// The localized text of a value: message "&lt;enum type&gt;.&lt;first declared name&gt;" (aliases share it).
        /// </summary>
        public static string GetLocalizationString(this Enum value)
        {
            return I18nHelper.GetEnumText(value);
        }
    }
}
