/*
 * When the language is RU, Convert shows a number with exactly two decimals and a comma separator,
 * and ConvertBack returns a two-decimal string with a point. Null or empty input, or any other
 * language, is returned unchanged.
 */
using System;
using System.Windows.Data;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter3 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                return Double.Parse(v).ToString("0.00").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {

                // The formatting uses the current culture, and the trailing Replace turns a comma
                // separator back into a point: "0,5" parses to 0.5 and returns "0.50".
                return Double.Parse(v.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture).ToString("0.00").Replace(",", ".");
            }
            return value;
        }
    }
}
