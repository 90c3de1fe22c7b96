/*
 * When the language is RU, Convert shows a number in scientific notation with a two-decimal
 * mantissa, a signed exponent of at least two digits and a comma separator. ConvertBack parses the
 * comma form and returns it with a point.
 */
using System;
using System.Windows.Data;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Controls
{
    public class DataConverter4 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {

                // For example, 12340 becomes "1.23e+04" and then "1,23e+04".
                return Double.Parse(v).ToString("0.00e+00").Replace(".", ",");
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(v) && AppHelper.Config.Setting.LangName == I18nHelper.RU)
            {

                // Double.Parse with the invariant culture accepts the exponent, so "1,23e+04"
                // parses to 12300 and comes back as "1.23e+04".
                return Double.Parse(v.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture).ToString("0.00e+00").Replace(",", ".");
            }
            return value;
        }
    }
}
