using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The samples of an experiment as a check list: checking one sets it on the selected wells.
    /// </summary>
    public partial class SampleSelectControl : UserControl
    {
        private ExperimentViewModel experimentViewModel;
        private string displayCol;

        public SampleSelectControl()
        {
            InitializeComponent();
            SampleList = new ObservableCollection<SampleSelectViewModel>();
            lbSamples.ItemsSource = SampleList;
        }

        /// <summary>
        /// Raised when the user checks or unchecks a sample; CheckSample is that sample.
        /// </summary>
        public event RoutedEventHandler Sample_Checked;

        /// <summary>
        /// Asked before a sample is checked; false leaves it unchecked.
        /// </summary>
        public Func<SampleSelectViewModel, bool> CheckCanSelect { get; set; }

        /// <summary>
        /// The sample the user checked or unchecked last.
        /// </summary>
        public SampleSelectViewModel CheckSample { get; private set; }

        public ObservableCollection<SampleSelectViewModel> SampleList { get; private set; }

        /// <summary>
        /// The sample column shown for each sample (the sample name when empty); a sample without
        /// that value is shown by its ID.
        /// </summary>
        public string DisplayCol
        {
            get { return displayCol; }
            set
            {
                displayCol = value;
                foreach (SampleSelectViewModel item in SampleList)
                {
                    item.DisplayName = getDisplayName(item.Sample);
                }
            }
        }

        public bool IsSampleEnabled
        {
            get { return lbSamples.IsEnabled; }
            set { lbSamples.IsEnabled = value; }
        }

        /// <summary>
        /// Lists the samples of the experiment and follows its sample list.
        /// </summary>
        public void InitDataBind(ExperimentViewModel experimentViewModel)
        {
            if (this.experimentViewModel != null)
            {
                this.experimentViewModel.SampleInfoViewModel.Samples.CollectionChanged -= Samples_CollectionChanged;
            }
            this.experimentViewModel = experimentViewModel;
            experimentViewModel.SampleInfoViewModel.Samples.CollectionChanged += Samples_CollectionChanged;
            reloadSamples();
        }

        /// <summary>
        /// Shows a check state without raising Sample_Checked.
        /// </summary>
        public void SetSampleCheckStatus(SampleSelectViewModel sample, bool? isChecked)
        {
            sample.IsChecked = isChecked;
        }

        private void Samples_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            reloadSamples();
        }

        private void reloadSamples()
        {
            SampleList.Clear();
            foreach (SampleViewModel sample in experimentViewModel.SampleInfoViewModel.Samples)
            {
                SampleSelectViewModel item = new SampleSelectViewModel(sample);
                item.DisplayName = getDisplayName(sample);
                SampleList.Add(item);
            }
        }

        private string getDisplayName(SampleViewModel sample)
        {
            string value = string.IsNullOrEmpty(displayCol) ? sample.SampleName : sample.Sample.Get(displayCol);
            return string.IsNullOrEmpty(value) ? sample.SampleId : value;
        }

        private void chkSample_Click(object sender, RoutedEventArgs e)
        {
            SampleSelectViewModel item = ((FrameworkElement)sender).DataContext as SampleSelectViewModel;
            if (item == null)
                return;
            if (item.IsChecked == true && CheckCanSelect != null && !CheckCanSelect(item))
            {
                item.IsChecked = false;
                return;
            }
            CheckSample = item;
            if (Sample_Checked != null)
            {
                Sample_Checked(this, e);
            }
        }
    }
}
