/*
 * Represents one row of wells with its zero-based number and a letter name. The wells are copied
 * into a new observable collection, so later changes to the source sequence do not reach it.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// 板的一行孔, 按列排列.
    /// </summary>
    public class RowWellViewModel : ViewModelBase
    {
        public RowWellViewModel(int rowNumber, IEnumerable<WellViewModel> wells)
        {
            this.RowNumber = rowNumber;
            this.RowWells = new ObservableCollection<WellViewModel>(wells);
        }

        /// <summary>
        /// 行号 (从 0 开始).
        /// </summary>
        public int RowNumber { get; private set; }

        /// <summary>
        /// 行名 (A, B, ...), 与孔名的行字母相同.
        /// </summary>
        public string RowName
        {
            // The name is the letter offset from 'A' by the row number. For example, row 0 gives A
            // and row 7 gives H.
            get { return ((char)('A' + this.RowNumber)).ToString(); }
        }

        public ObservableCollection<WellViewModel> RowWells { get; private set; }
    }
}
