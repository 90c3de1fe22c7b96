/*
 * Pairs one assay display item with the detector selection entry that lists it. The back-reference
 * lets a handler of a checked assay reach its detector entry.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    /// <summary>
    /// 靶标选择列表中检测器的一个检测.
    /// </summary>
    public class AssaySelectViewModel : ViewModelBase
    {
        private bool isChecked;

        public AssaySelectViewModel(DetectorSelectViewModel detectorSelectViewModel, DetectorDisplayViewModels assay)
        {
            this.DetectorSelectViewModel = detectorSelectViewModel;
            this.Assay = assay;
        }

        public DetectorSelectViewModel DetectorSelectViewModel { get; private set; }

        public DetectorDisplayViewModels Assay { get; private set; }

        public bool IsChecked
        {
            get { return this.isChecked; }
            set
            {
                // Raises IsChecked on every assignment, even when the value is unchanged.
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }
    }
}
