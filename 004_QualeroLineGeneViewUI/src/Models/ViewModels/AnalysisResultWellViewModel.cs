/*
 * Wraps one plate well for the analysis plate view, together with the per-target result rows shown
 * in it. Two flags choose whether the cell shows analysis results, melt results or only the setup.
 * Every setter here raises its change notification even when the value is unchanged.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;

    /// <summary>
    /// 板上显示分析结果的孔: 孔与它各靶标的结果行.
    /// </summary>
    public class AnalysisResultWellViewModel : ViewModelBase
    {
        private List<WellInfoViewModel> wellInfoViewModelList;

        private bool isForAnalysis;

        private bool isForMelt;

        public AnalysisResultWellViewModel(WellViewModel wellViewModel)
        {
            this.WellViewModel = wellViewModel;
        }

        public WellViewModel WellViewModel { get; private set; }

        /// <summary>
        /// 孔内各靶标的结果行.
        /// </summary>
        public List<WellInfoViewModel> WellInfoViewModelList
        {
            get { return this.wellInfoViewModelList; }
            set
            {
                // Only assigning a whole new list notifies the binding; adding to or removing from
                // the current List raises nothing.
                this.wellInfoViewModelList = value;
                this.OnPropertyChanged("WellInfoViewModelList");
            }
        }

        /// <summary>
        /// 显示分析结果 (否则只显示设置).
        /// </summary>
        public bool IsForAnalysis
        {
            get { return this.isForAnalysis; }
            set
            {
                // Bindings re-evaluate on each assignment, including one with the same value.
                this.isForAnalysis = value;
                this.OnPropertyChanged("IsForAnalysis");
            }
        }

        /// <summary>
        /// 显示熔解结果.
        /// </summary>
        public bool IsForMelt
        {
            get { return this.isForMelt; }
            set
            {
                this.isForMelt = value;
                this.OnPropertyChanged("IsForMelt");
            }
        }
    }
}
