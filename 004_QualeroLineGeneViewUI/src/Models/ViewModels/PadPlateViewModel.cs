/*
 * Reflows a plate's wells, ordered by well number, into rows of ColumnCount wells regardless of
 * their plate row. This gives simple mode a flat sequence of wells.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// 简易 (平板) 模式的孔: 板上的孔按孔号顺序排成行, 每行 ColumnCount 个.
    /// </summary>
    public class PadPlateViewModel : ObservableCollection<RowWellViewModel>
    {
        public PadPlateViewModel(PlateViewModel plate)
        {
            this.ColumnCount = plate.ColumnCount;
            // These are the same WellViewModel objects as in the plate, so both views show one
            // state per well.
            var wells = plate.SelectMany(x => x.RowWells).OrderBy(x => x.WellIndex).ToList();
            // The last row may be short. For example, 10 wells with 4 columns give rows of 4, 4
            // and 2.
            for (int row = 0; row * this.ColumnCount < wells.Count; row++)
            {
                this.Add(new RowWellViewModel(row, wells.Skip(row * this.ColumnCount).Take(this.ColumnCount)));
            }
        }

        public int ColumnCount { get; private set; }
    }
}
