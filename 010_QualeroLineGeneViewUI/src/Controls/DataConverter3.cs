/*
 * Shows numbers with exactly two decimals and a comma separator when the configured language is
 * Russian, and turns edited text back into dot-separated text. Any other language, and null or
 * empty input, leave the value untouched.
 */
using Qualero.LineGene.Services;
using System;
using System.Globalization;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter3 : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // The "0.00" pattern pads: 1.5 becomes "1.50", then "1,50".
                return double.Parse(value == null ? null : value.ToString()).ToString("0.00").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // Input is rounded on the way back: "1,567" parses as 1.567 and returns "1.57".
                return double.Parse(value.ToString().Replace(",", "."), CultureInfo.InvariantCulture).ToString("0.00").Replace(",", ".");
            }
            return value;
        }
    }
}
