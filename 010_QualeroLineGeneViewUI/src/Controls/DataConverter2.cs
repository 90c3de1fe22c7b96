/*
 * Shows numbers with exactly one decimal and a comma separator when the configured language is
 * Russian, and converts edited text back to dot-separated text. Other languages, and null or empty
 * values, pass through unchanged.
 */
using Qualero.LineGene.Services;
using System;
using System.Globalization;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter2 : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // The "0.0" pattern keeps a trailing zero: 3 becomes "3.0", then "3,0".
                return double.Parse(value == null ? null : value.ToString()).ToString("0.0").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // Either separator parses, so "2,5" and "2.5" both read as 2.5; the result stays a
                // string.
                return double.Parse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture).ToString("0.0").Replace(",", ".");
            }
            return value;
        }
    }
}
