/*
 * Both overrides read the same MinValue and MaxValue: typing is filtered as the editor receives
 * characters, and clamping happens only at commit, so a typed value outside the limits is accepted
 * until then. By default the limits are the whole int range, so nothing is clamped.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sys = System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A text column for whole numbers: its editor takes digits only, and a value outside
    /// MinValue..MaxValue is brought to the nearer limit when the edit is committed.
    /// </summary>
    public class IntTextBoxColumn : ExtendedTextBoxColumn
    {
        public IntTextBoxColumn()
        {
            MinValue = int.MinValue;
            MaxValue = int.MaxValue;
        }

        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        protected override FrameworkElement GenerateEditingElement(Sys.DataGridCell cell, object dataItem)
        {
            FrameworkElement element = base.GenerateEditingElement(cell, dataItem);
            TextBox box = element as TextBox;
            if (box != null)
            {
                // Removing before adding keeps at most one subscription, even if the base class
                // hands back a TextBox that was already hooked.
                box.PreviewTextInput -= Box_PreviewTextInput;
                box.PreviewTextInput += Box_PreviewTextInput;
            }
            return element;
        }

        protected override bool CommitCellEdit(FrameworkElement editingElement)
        {
            TextBox box = editingElement as TextBox;
            if (box != null)
            {
                long value;
                // Parsing as long means text past the int range still gets clamped instead of
                // refused. For example, with MaxValue 100, "250" becomes "100", and "99999999999"
                // also becomes "100".
                if (long.TryParse(box.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                {
                    if (value < MinValue)
                        value = MinValue;
                    else if (value > MaxValue)
                        value = MaxValue;
                    box.Text = value.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    // Text that is no number is refused: the cell stays in edit.
                    return false;
                }
            }
            return base.CommitCellEdit(editingElement);
        }

        private void Box_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool negativeAllowed = MinValue < 0;
            // '-' passes anywhere in the text, but a misplaced one like "1-2" fails the parse at
            // commit.
            if (!e.Text.All(c => char.IsDigit(c) || (negativeAllowed && c == '-')))
                e.Handled = true;
        }
    }
}
