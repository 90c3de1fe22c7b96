/*
 * Limits typing and pasting by testing the whole text as it would be once the input replaces the
 * selection; the mouse wheel steps the value by one, never going below zero.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A text box for a number: it takes digits and one decimal point, and the mouse wheel over the
    /// focused box steps the number up or down by one.
    /// </summary>
    public class ScrollAbleNumberTextBox : TextBox
    {
        public ScrollAbleNumberTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // The full resulting text is checked, so a second '.' is refused even though the
            // character alone is allowed.
            if (!isNumberText(getTextAfterInput(e.Text)))
                e.Handled = true;
            base.OnPreviewTextInput(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!IsKeyboardFocusWithin)
                return;
            double value;
            // Invariant culture matches the '.' that the input filter allows; text that cannot be
            // parsed counts as 0.
            if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                value = 0d;
            // The step is one whatever the wheel delta; "0.5" scrolled down gives -0.5, which
            // becomes 0.
            value += e.Delta > 0 ? 1d : -1d;
            if (value < 0d)
                value = 0d;
            Text = value.ToString(CultureInfo.InvariantCulture);
            CaretIndex = Text.Length;
            e.Handled = true;
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(typeof(string)) as string;
            if (text == null || !isNumberText(getTextAfterInput(text)))
                e.CancelCommand();
        }

        private string getTextAfterInput(string input)
        {
            string text = Text ?? string.Empty;
            int start = SelectionStart;
            // Text "12.5" with "2." selected (start 1, length 2) and input "9" gives "195".
            return text.Substring(0, start) + input + text.Substring(start + SelectionLength);
        }

        private static bool isNumberText(string text)
        {
            // Empty text passes, because All is true when there are no characters.
            return text.All(c => char.IsDigit(c) || c == '.') && text.Count(c => c == '.') <= 1;
        }
    }
}
