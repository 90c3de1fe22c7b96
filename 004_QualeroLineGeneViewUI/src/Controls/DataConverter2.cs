/*
 * When the language is RU, Convert shows a number with exactly three decimals and a comma
 * separator, and ConvertBack returns an invariant string with three decimals. Null or empty input,
 * or any other language, is returned unchanged.
 */
using System;
using System.Windows.Data;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter2 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // Trailing zeros are kept, so 1.5 is shown as "1,500".
                return Double.Parse(v).ToString("0.000").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {

                // Here "1,5" becomes "1.5", parses to 1.5 and comes back as the string "1.500".
                return Double.Parse(v.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".");
            }
            return value;
        }
    }
}
