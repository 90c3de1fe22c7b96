/*
 * Builds a view model for every well on the experiment's plate and groups them into one row object
 * per plate row, each row ordered by column. Row and column counts are read from the plate type on
 * each access. Lookups by well number search across all rows.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.View.Models.Models;

    /// <summary>
    /// 板的孔, 按行排列 (每行一项).
    /// </summary>
    public class PlateViewModel : ObservableCollection<RowWellViewModel>
    {
        public PlateViewModel(ExperimentViewModel experimentViewModel)
        {
            this.ExperimentViewModel = experimentViewModel;
            PlateType plateType = this.Experiment.Plate.PlateType;
            // ToList creates the well view models once. Without it, each row's Where would run the
            // Select again and create a new set of view models for the whole plate.
            var wells = this.Experiment.Plate.Wells.Select(x => new WellViewModel(experimentViewModel, x)).ToList();
            // Row n gets the wells whose RowCount equals n, sorted by ColCount. A row with no
            // matching wells is added empty, and a well whose row lies outside 0 to RowCount-1
            // lands in no row.
            for (int row = 0; row < plateType.RowCount; row++)
            {
                this.Add(new RowWellViewModel(row, wells.Where(x => x.RowCount == row).OrderBy(x => x.ColCount)));
            }
        }

        public ExperimentViewModel ExperimentViewModel { get; private set; }

        public Experiment Experiment
        {
            get { return this.ExperimentViewModel.Experiment; }
        }

        public int RowCount
        {
            get { return this.Experiment.Plate.PlateType.RowCount; }
        }

        public int ColumnCount
        {
            get { return this.Experiment.Plate.PlateType.ColumnCount; }
        }

        /// <summary>
        /// 孔号为 wellIndex 的孔; 没有时为 null.
        /// </summary>
        public WellViewModel GetWellByIndex(int wellIndex)
        {
            // Scans the rows in order and returns the first well with that number.
            return this.SelectMany(x => x.RowWells).FirstOrDefault(x => x.WellIndex == wellIndex);
        }
    }
}
