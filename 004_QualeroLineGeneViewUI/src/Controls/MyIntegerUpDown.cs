using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The integer up/down box of the program's forms (run program cycles and gradients, alarm
    /// seconds): the toolkit's IntegerUpDown, whose Value stays within Minimum..Maximum.
    /// </summary>
    public class MyIntegerUpDown : IntegerUpDown
    {
    }
}
