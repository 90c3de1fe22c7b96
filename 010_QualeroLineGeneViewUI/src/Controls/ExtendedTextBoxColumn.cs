/*
 * A grid text column that applies one horizontal alignment, left by default, to both its display
 * cells and its edit box, and caps the edit box at MaxLength characters.
 */
using System.Windows;
using System.Windows.Controls;
using Sys = System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A text column whose cells are aligned as set and whose editor takes at most MaxLength
    /// characters (0: no limit).
    /// </summary>
    public class ExtendedTextBoxColumn : Microsoft.Windows.Controls.DataGridTextColumn
    {
        public ExtendedTextBoxColumn()
        {
            HorizontalAlignment = HorizontalAlignment.Left;
        }

        public int MaxLength { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        protected override FrameworkElement GenerateElement(Sys.DataGridCell cell, object dataItem)
        {
            FrameworkElement element = base.GenerateElement(cell, dataItem);
            // The display element is aligned as a whole, whereas the edit box below aligns its
            // text content.
            element.HorizontalAlignment = HorizontalAlignment;
            return element;
        }

        protected override FrameworkElement GenerateEditingElement(Sys.DataGridCell cell, object dataItem)
        {
            FrameworkElement element = base.GenerateEditingElement(cell, dataItem);
            var box = element as TextBox;
            // Only a TextBox editor is adjusted; any other editing element is returned as the base
            // made it.
            if (box != null)
            {
                // A TextBox MaxLength of 0 means no limit, which is why the default of 0 leaves
                // input unrestricted.
                box.MaxLength = MaxLength;
                box.HorizontalContentAlignment = HorizontalAlignment;
            }
            return element;
        }
    }
}
