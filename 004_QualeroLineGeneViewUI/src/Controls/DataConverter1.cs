/*
 * When the configured language is RU, Convert shows a number with up to two decimals and a comma
 * separator, and ConvertBack turns the comma back into a point and returns an invariant string.
 * Null or empty input, or any other language, passes through unchanged.
 */
using System;
using System.Windows.Data;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter1 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {

                return Double.Parse(v).ToString("0.##").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {

                // Here "2,5" becomes "2.5", parses to 2.5 and comes back as the string "2.5", not
                // a double. Extra decimals are rounded: "2,456" gives "2.46".
                return Double.Parse(v.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".");
            }
            return value;
        }
    }
}
