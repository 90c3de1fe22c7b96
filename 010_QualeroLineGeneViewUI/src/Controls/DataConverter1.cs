/*
 * Shows numbers rounded to at most one decimal with a comma separator when the configured language
 * is Russian, and turns edited text back into dot-separated text. For any other language, or for
 * null or empty input, both directions return the value unchanged.
 */
using Qualero.LineGene.Services;
using System;
using System.Globalization;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter1 : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // The value is parsed and formatted with the current culture, then any dot becomes
                // a comma: 2.46 gives "2.5", then "2,5"; 3.0 gives "3".
                return double.Parse(value == null ? null : value.ToString()).ToString("0.#").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(value == null ? null : value.ToString()) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {
                // Commas become dots before invariant parsing, so "2,46" reads as 2.46 and returns
                // the string "2.5", not a double.
                return double.Parse((value == null ? null : value.ToString()).Replace(",", "."), CultureInfo.InvariantCulture).ToString("0.#", CultureInfo.InvariantCulture).Replace(",", ".");
            }
            return value;
        }
    }
}
