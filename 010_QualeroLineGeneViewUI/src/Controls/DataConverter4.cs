/*
 * Shows numbers with up to two decimals, dropping trailing zeros, using a comma separator when the
 * configured language is Russian. Edited text is converted back to dot-separated text. Other
 * languages, and null or empty values, pass through as is.
 */
using Qualero.LineGene.Services;
using System;
using System.Globalization;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter4 : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // 2.456 becomes "2.46", then "2,46"; 2.0 becomes "2" with no separator.
                return double.Parse(value == null ? null : value.ToString()).ToString("0.##").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // Parsing and formatting both use the invariant culture, so the returned string
                // uses a dot whatever the machine's locale.
                return double.Parse((value == null ? null : value.ToString()).Replace(",", "."), CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture).Replace(",", ".");
            }
            return value;
        }
    }
}
