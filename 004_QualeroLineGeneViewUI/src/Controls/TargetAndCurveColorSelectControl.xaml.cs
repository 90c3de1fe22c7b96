/*
 * Lets the user choose a target and a curve colouring, and raises OnTargetSelectChanged and
 * OnGraphColorDisplayChanged for those choices. The target combo is filled again through
 * ComboBoxHelper when Experiment or Detectors is set, and when the detector list changes, using
 * the run variant when IsForRun is true. IsForRun is read only during those refills, so it has to
 * be set before Experiment takes effect. Selection events from a refill are held back by
 * isBinding, but colour events are not.
 */
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The target chooser and curve colouring of the run fluorescence page.
    /// </summary>
    public partial class TargetAndCurveColorSelectControl : UserControl
    {
        public delegate void TargetSelectChanged(TargetSelectItem item);

        public delegate void GraphColorDisplayChanged(GraphColorDisplayType type);

        private Experiment experiment;
        private DetectorViewModels detectors;
        /// <summary>
        /// True only during InitComboSelectValue, so selection changes made by the refill are not
        /// reported as user choices.
        /// </summary>
        private bool isBinding;

        public TargetAndCurveColorSelectControl()
        {
            this.InitializeComponent();
        }

        public event TargetSelectChanged OnTargetSelectChanged;

        public event GraphColorDisplayChanged OnGraphColorDisplayChanged;

        /// <summary>
        /// For a run the passive reference dye is offered too.
        /// </summary>
        public bool IsForRun { get; set; }

        public Experiment Experiment
        {
            get { return this.experiment; }
            set
            {
                this.experiment = value;
                this.InitComboSelectValue();
            }
        }

        /// <summary>
        /// The detectors of the experiment: the targets are offered again when they change.
        /// </summary>
        public DetectorViewModels Detectors
        {
            get { return this.detectors; }
            set
            {
                // The old list is left first, so its changes no longer refill this combo.
                if (this.detectors != null)
                    this.detectors.CollectionChanged -= this.detectors_CollectionChanged;
                this.detectors = value;
                if (this.detectors != null)
                    this.detectors.CollectionChanged += this.detectors_CollectionChanged;
                this.InitComboSelectValue();
            }
        }

        public TargetSelectItem SelectedItem
        {
            get { return this.cmbTarget.SelectedItem as TargetSelectItem; }
        }

        public GraphColorDisplayType SelectedType
        {
            // Index 1 means detector colour and any other index, including -1, means well colour;
            // setting DetectorColor selects 1 and anything else selects 0.
            get { return this.cmbColor.SelectedIndex == 1 ? GraphColorDisplayType.DetectorColor : GraphColorDisplayType.WellColor; }
            set { this.cmbColor.SelectedIndex = value == GraphColorDisplayType.DetectorColor ? 1 : 0; }
        }

        /// <summary>
        /// Offers the targets of the experiment again, keeping the chosen one where it still is.
        /// This raises no event: the page reads SelectedItem when it filters the curves.
        /// </summary>
        public void InitComboSelectValue()
        {
            // Without an experiment the combo is left as it is, so targets set earlier stay
            // offered.
            if (this.experiment == null)
                return;
            this.isBinding = true;
            try
            {
                if (this.IsForRun)
                    ComboBoxHelper.BindTargetSelectComboBoxForRun(this.cmbTarget, this.experiment);
                else
                    ComboBoxHelper.BindTargetSelectComboBox(this.cmbTarget, this.experiment, true);
                // If the refill leaves nothing chosen, the first target is picked, without an
                // event.
                if (this.cmbTarget.SelectedIndex == -1 && this.cmbTarget.Items.Count > 0)
                    this.cmbTarget.SelectedIndex = 0;
            }
            finally
            {
                // Cleared in finally so that an exception while binding does not silence later
                // user selections.
                this.isBinding = false;
            }
        }

        private void detectors_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.InitComboSelectValue();
        }

        private void cmbTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.isBinding && this.OnTargetSelectChanged != null)
                this.OnTargetSelectChanged(this.SelectedItem);
        }

        private void cmbColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This is not guarded, so setting SelectedType from code to a different index raises
            // the event as well.
            if (this.OnGraphColorDisplayChanged != null)
                this.OnGraphColorDisplayChanged(this.SelectedType);
        }
    }
}
