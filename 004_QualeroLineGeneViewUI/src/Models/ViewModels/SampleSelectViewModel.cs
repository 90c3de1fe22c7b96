/*
 * Wraps a sample for a selectable list. It has an editable display text, taken from the sample
 * name at construction, and a three-state check mark that starts unchecked. Both setters raise
 * change notices.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    /// <summary>
    /// 样本列表中的一项: 样本、显示的文本与是否选中.
    /// </summary>
    public class SampleSelectViewModel : ViewModelBase
    {
        private string displayName;

        private bool? isChecked = false;

        public SampleSelectViewModel(SampleViewModel sampleViewModel)
        {
            this.SampleViewModel = sampleViewModel;
            // Copied once, so a later change to the sample's name does not change the text shown.
            this.displayName = sampleViewModel.SampleName;
        }

        public SampleViewModel SampleViewModel { get; private set; }

        /// <summary>
        /// 孔中设置的样本 (即 SampleViewModel).
        /// </summary>
        public SampleViewModel Sample
        {
            get { return this.SampleViewModel; }
        }

        public string SampleId
        {
            // Read through the wrapped sample on each access, unlike DisplayName.
            get { return this.SampleViewModel.SampleId; }
        }

        /// <summary>
        /// 显示的文本 (默认为样本名称).
        /// </summary>
        public string DisplayName
        {
            get { return this.displayName; }
            set
            {
                this.displayName = value;
                this.OnPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// 选中状态; 选中的孔中只有部分孔是这个样本时为 null.
        /// </summary>
        public bool? IsChecked
        {
            get { return this.isChecked; }
            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }
    }
}
