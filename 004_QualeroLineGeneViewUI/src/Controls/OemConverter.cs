/*
 * A WPF value converter that switches the decimal separator when the configured application
 * language is Russian. For example, 3.14 is shown as "3,14" and typed back as "3.14". The culture
 * argument is ignored: only the language setting in the app config decides.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Qualero.LineGene.Services;


namespace Qualero.LineGene.View.UI.Controls {
    /// <summary>
    /// russia have diferent localization,is ',' for '.'
    /// </summary>
    public class OemConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Only a non-empty string form is rewritten; null and empty values pass through
            // untouched.
            string result = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(result) && AppHelper.Config.Setting.LangName == I18nHelper.RU) {
                // Every '.' is replaced, not just the first. The result is a string even when the
                // input was a number.
                return result.Replace(".", ",");
            }
            // In any other language the original object is returned unchanged, not its string
            // form.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            string result = value == null ? null : value.ToString();
            if (!string.IsNullOrEmpty(result) && AppHelper.Config.Setting.LangName == I18nHelper.RU) {
                // Reverses Convert, turning every ',' back into '.' so the value can be parsed.
                return result.Replace(",", ".");
            }
            return value;
        }
    }
}
