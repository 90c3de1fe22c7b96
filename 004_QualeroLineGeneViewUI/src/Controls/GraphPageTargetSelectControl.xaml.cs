using System;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The target chooser above the melt and HRM graphs: all targets, a detector or one of its
    /// assays of the experiment's plate.
    /// </summary>
    public partial class GraphPageTargetSelectControl : UserControl
    {
        private Experiment experiment;
        private bool isBinding;

        public GraphPageTargetSelectControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The chosen item changed.
        /// </summary>
        public event Action<TargetSelectItem> OnTargetSelectChanged;

        /// <summary>
        /// The chosen target changed: its detector (null for all targets) and its text.
        /// </summary>
        public event Action<DetectorViewModel, string> OnTargetItemChanged;

        /// <summary>
        /// The experiment whose plate targets are offered; the first is chosen when none was.
        /// Offering them raises no event: the owner reads SelectedItem when it draws.
        /// </summary>
        public Experiment Experiment
        {
            get { return this.experiment; }
            set
            {
                this.experiment = value;
                this.isBinding = true;
                try
                {
                    ComboBoxHelper.BindTargetSelectComboBox(this.cmbTarget, value, true);
                    if (this.cmbTarget.SelectedIndex == -1 && this.cmbTarget.Items.Count > 0)
                        this.cmbTarget.SelectedIndex = 0;
                }
                finally
                {
                    this.isBinding = false;
                }
            }
        }

        public TargetSelectItem SelectedItem
        {
            get { return this.cmbTarget.SelectedItem as TargetSelectItem; }
        }

        private void cmbTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TargetSelectItem item = this.SelectedItem;
            if (item == null || this.isBinding)
                return;
            if (this.OnTargetItemChanged != null)
            {
                Detector detector = item.IsAssay ? item.Assay.Detector : item.Detector;
                this.OnTargetItemChanged(detector == null ? null : new DetectorViewModel(detector), item.Text);
            }
            if (this.OnTargetSelectChanged != null)
                this.OnTargetSelectChanged(item);
        }
    }
}
