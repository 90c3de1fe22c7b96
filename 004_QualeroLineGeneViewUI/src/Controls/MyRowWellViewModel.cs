/*
 * Pairs a row view model with its own list of AnalysisResultWellViewModel objects, one per entry
 * in the row's RowWells. The list is filled only in the constructor. RowNumber is always read from
 * whatever RowWellViewModel currently holds.
 */
using System.Collections.Generic;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    public class MyRowWellViewModel
    {
        List<AnalysisResultWellViewModel> _rowWells = new List<AnalysisResultWellViewModel>();
        public List<AnalysisResultWellViewModel> RowWells
        {
            get { return this._rowWells; }
        }

        /// <summary>
        /// Reads through to RowWellViewModel on every access, so assigning another row changes this
        /// value while RowWells keeps the wells built from the first row.
        /// </summary>
        public int RowNumber
        {
            get { return this.RowWellViewModel.RowNumber; }
        }

        public RowWellViewModel RowWellViewModel { get; set; }

        public MyRowWellViewModel(RowWellViewModel rwvm)
        {
            this.RowWellViewModel = rwvm;
            foreach (var c in rwvm.RowWells)
            {
                this.RowWells.Add(new AnalysisResultWellViewModel(c));
            }
        }
    }
}
