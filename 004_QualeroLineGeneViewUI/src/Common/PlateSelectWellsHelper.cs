/*
 * Builds a popup under a plate's button that holds a text box and an OK button, and turns the
 * typed positions into a selection on the plate. Clicking the button opens the popup, which then
 * focuses the text box. Enter or OK calls selectTypedWells, which reads the plate's current wells,
 * resolves the text with FindWells and hands the result to the plate's SetSelectedCells. FindWells
 * splits the text into parts, reads each end with parsePosition and matches wells with isBetween.
 * Text that cannot be read, or that names no well, leaves the popup open with the text selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The "select wells" button of the plate grid: it opens a box where well positions are typed
    /// and selects those wells on the plate. A position is a well ("B3"), a range of wells ("A1-C4"
    /// or "A1:C4", the rectangle between the two), a row ("D") or a column ("7"); positions are
    /// separated by commas, semicolons or spaces.
    /// </summary>
    public class PlateSelectWellsHelper
    {
        /// <summary>
        /// Called again for each selection rather than read once, so the plate's well list is taken
        /// as it is at that moment.
        /// </summary>
        private readonly Func<List<WellViewModel>> plateWells;
        private readonly Action<List<WellViewModel>> selectWells;
        private readonly Popup popup;
        private readonly TextBox txtWells;

        /// <summary>
        /// Both public constructors wrap the plate's well list and its SetSelectedCells, so the
        /// same popup serves either kind of plate.
        /// </summary>
        public PlateSelectWellsHelper(PlateControl plate, Button button)
            : this(() => plate.WellViewModelList, plate.SetSelectedCells, button)
        {
        }

        public PlateSelectWellsHelper(WizardPlateControl plate, Button button)
            : this(() => plate.WellViewModelList, plate.SetSelectedCells, button)
        {
        }

        private PlateSelectWellsHelper(Func<List<WellViewModel>> plateWells, Action<List<WellViewModel>> selectWells, Button button)
        {
            this.plateWells = plateWells;
            this.selectWells = selectWells;

            txtWells = new TextBox { MinWidth = 160, Margin = new Thickness(0, 0, 4, 0) };
            txtWells.KeyDown += TxtWells_KeyDown;
            Button btnOk = new Button { Content = "OK", MinWidth = 50 };
            btnOk.Click += (s, e) => selectTypedWells();

            DockPanel line = new DockPanel();
            // The button is docked right and added first, so the text box, added last, fills the
            // rest of the line.
            DockPanel.SetDock(btnOk, Dock.Right);
            line.Children.Add(btnOk);
            line.Children.Add(txtWells);

            StackPanel panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(new TextBlock { Text = "Wells (e.g. A1-B6, C, 12):", Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(line);

            // StaysOpen false closes the popup when the user clicks elsewhere; the text box is
            // kept, so the typed text is still there at the next opening.
            popup = new Popup
            {
                Child = new Border { Child = panel, Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) },
                PlacementTarget = button,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
            };
            // Focus moves to the text box on each opening, so positions can be typed at once.
            popup.Opened += (s, e) => txtWells.Focus();
            button.Click += (s, e) => popup.IsOpen = true;
        }

        /// <summary>
        /// The wells of the plate that the positions name, in plate order; null when a position
        /// cannot be read.
        /// </summary>
        public static List<WellViewModel> FindWells(IEnumerable<WellViewModel> wells, string positions)
        {
            // The wells are read once into a list, because they are scanned for every part and
            // again for the final order.
            List<WellViewModel> all = wells.ToList();
            HashSet<WellViewModel> found = new HashSet<WellViewModel>();
            // Null reads as empty: there are no parts, so the result is an empty list, not null.
            string[] parts = (positions ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // Either '-' or ':' joins the two ends of a range; a part with two such signs has
                // three ends and is rejected below.
                string[] ends = part.Split('-', ':');
                int row1, col1, row2, col2;
                if (ends.Length == 1 && parsePosition(ends[0], out row1, out col1))
                {
                    // A single position becomes a range from itself to itself: "B3" gives rows 1
                    // to 1 and columns 2 to 2, and "D" gives rows 3 to 3 with any column.
                    row2 = row1;
                    col2 = col1;
                }
                else if (ends.Length == 2 && parsePosition(ends[0], out row1, out col1) && parsePosition(ends[1], out row2, out col2))
                {
                    // Both ends must name the same kinds: "A1-C4" and "A-C" pass, but "A1-C" sets
                    // column 0 against any (-1), which makes the whole text unreadable.
                    if ((row1 < 0) != (row2 < 0) || (col1 < 0) != (col2 < 0))
                        return null;
                }
                else
                {
                    // Any unreadable part, such as "A1-" whose second end is empty, rejects the
                    // whole text rather than being skipped.
                    return null;
                }
                foreach (WellViewModel well in all)
                {
                    // A well matches when its RowCount and ColCount both lie in the part's ranges.
                    if (isBetween(well.RowCount, row1, row2) && isBetween(well.ColCount, col1, col2))
                        found.Add(well);
                }
            }
            // The set drops wells that are named twice, as in "A1, A1-A3"; filtering the list
            // keeps plate order rather than typing order.
            return all.Where(found.Contains).ToList();
        }

        /// <summary>
        /// Reads "B3" (row 1, column 2), "B" (row 1, any column) or "3" (any row, column 2); -1
        /// stands for any.
        /// </summary>
        private static bool parsePosition(string text, out int row, out int col)
        {
            // Both start as any (-1), so a row-only or column-only text leaves the other at -1.
            row = -1;
            col = -1;
            text = text.Trim().ToUpperInvariant();
            if (text.Length == 0)
                return false;
            int digits = 0;
            if (char.IsLetter(text[0]))
            {
                // char.IsLetter also accepts letters outside A to Z, such as 'É', and these are
                // refused here, so only rows 0 to 25 can be read.
                if (text[0] < 'A' || text[0] > 'Z')
                    return false;
                row = text[0] - 'A';
                // digits is the index where the number starts: 1 after a row letter, 0 otherwise.
                digits = 1;
            }
            if (digits == text.Length)
                return true;
            int number;
            // Column numbers start at 1, so "B0" fails while "B12" gives column 11; a second
            // letter, as in "BB3", makes the number unreadable.
            if (!int.TryParse(text.Substring(digits), out number) || number < 1)
                return false;
            col = number - 1;
            return true;
        }

        /// <summary>
        /// Either end order works: columns 4 to 2 accept 2, 3 and 4. A negative first end means
        /// any, and FindWells has already made sure the second end is then negative too.
        /// </summary>
        private static bool isBetween(int value, int end1, int end2)
        {
            if (end1 < 0)
                return true;
            return value >= Math.Min(end1, end2) && value <= Math.Max(end1, end2);
        }

        private void TxtWells_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                selectTypedWells();
                // Marked as handled, so the Enter key goes no further than the text box.
                e.Handled = true;
            }
        }

        private void selectTypedWells()
        {
            // There is nothing to select while the plate has no well list.
            if (plateWells() == null)
                return;
            List<WellViewModel> wells = FindWells(plateWells(), txtWells.Text);
            if (wells == null || wells.Count == 0)
            {
                // The popup stays open with the text selected, so the next typing replaces it.
                txtWells.SelectAll();
                return;
            }
            popup.IsOpen = false;
            selectWells(wells);
        }
    }
}
