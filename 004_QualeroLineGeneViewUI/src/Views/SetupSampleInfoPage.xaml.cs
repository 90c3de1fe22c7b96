using System.Linq;
using System.Windows;
using System.Windows.Data;
using Microsoft.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The sample page of the setup group: the experiment's samples, added by ID and deleted, their
    /// name and the other sample columns of the column setting edited in the grid.
    /// </summary>
    public partial class SetupSampleInfoPage : PcrSubPageBase
    {
        public SetupSampleInfoPage()
        {
            InitializeComponent();
        }

        private ExperimentViewModel ExperimentViewModel
        {
            get { return MainPage.BaseDocument.ExperimentViewModel; }
        }

        protected override void setEnable(PcrDocument doc)
        {
            base.setEnable(doc);
            spButtons.IsEnabled = !doc.IsRunning;
        }

        /// <summary>
        /// A column for each sample column after the ID and the name (the colour is the sample's
        /// mark, not edited here), as PadSampleInfoWindow edits them; the sex is chosen among
        /// SampleHelper.GetSexSelectItems.
        /// </summary>
        public override void PageNavigated()
        {
            while (dgSamples.Columns.Count > 2)
            {
                dgSamples.Columns.RemoveAt(2);
            }
            string[] shown = { KnownColumns.SampleId, KnownColumns.SampleName, KnownColumns.Color };
            foreach (ColumnDef column in MainPage.BaseDocument.Experiment.ColumnSetting.GetSampleColumns().Where(x => !shown.Contains(x.Name)))
            {
                Binding binding = new Binding("Sample.Properties[" + column.Name + "]");
                if (column.Name == KnownColumns.Sex)
                {
                    dgSamples.Columns.Add(new DataGridComboBoxColumn { Header = column.GetLocalizedName(), ItemsSource = SampleHelper.GetSexSelectItems(), SelectedItemBinding = binding });
                }
                else
                {
                    dgSamples.Columns.Add(new DataGridTextColumn { Header = column.GetLocalizedName(), Binding = binding });
                }
            }
            base.PageNavigated();
        }

        /// <summary>
        /// The plate shows the samples as edited here: the sample list is read again and the wells
        /// show their samples again.
        /// </summary>
        public override bool RequireNavigateOut()
        {
            dgSamples.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            ExperimentViewModel.SampleInfoViewModel.Reload();
            foreach (WellViewModel well in ExperimentViewModel.PlateSettingViewModel.Wells.SelectMany(x => x.RowWells).Where(x => x.Sample != null))
            {
                well.Sample = ExperimentViewModel.SampleInfoViewModel.Samples.FirstOrDefault(x => x.Sample == well.Sample.Sample) ?? well.Sample;
            }
            return base.RequireNavigateOut();
        }

        /// <summary>
        /// Adds the sample of the typed ID; with no ID typed, the ID after the last sample's. An ID
        /// already listed only selects that sample.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var samples = ExperimentViewModel.SampleInfoViewModel.Samples;
            string sampleId = txtSampleId.Text.Trim();
            if (sampleId.Length == 0)
            {
                SampleViewModel last = samples.LastOrDefault();
                sampleId = last == null ? SampleHelper.GenerateSampleId("S", 1)[0] : SampleHelper.GenerateSampleId(last.SampleId, 2)[1];
                while (samples.Any(x => x.SampleId == sampleId))
                {
                    sampleId = SampleHelper.GenerateSampleId(sampleId, 2)[1];
                }
            }

            SampleViewModel sample = samples.FirstOrDefault(x => x.SampleId == sampleId);
            if (sample == null)
            {
                sample = new SampleViewModel(MainPage.BaseDocument.Experiment.CreateSample(sampleId));
                samples.Add(sample);
            }
            dgSamples.SelectedItem = sample;
            dgSamples.ScrollIntoView(sample);
            txtSampleId.Text = string.Empty;
        }

        /// <summary>
        /// Deletes the selected samples; the wells that held one keep no sample.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgSamples.SelectedItems.OfType<SampleViewModel>().ToList();
            if (selected.Count == 0)
            {
                return;
            }
            PlateViewModel wells = ExperimentViewModel.PlateSettingViewModel.Wells;
            foreach (SampleViewModel sample in selected)
            {
                foreach (WellViewModel well in wells.SelectMany(x => x.RowWells).Where(x => x.SampleId == sample.SampleId))
                {
                    well.Sample = null;
                }
                ExperimentViewModel.SampleInfoViewModel.Samples.Remove(sample);
            }
            ExperimentViewModel.OnContentChanged();
        }
    }
}
