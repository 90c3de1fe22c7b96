using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// An item of a target (or sample, task) combo box: all detectors, one detector, one assay
    /// or a plain text. Text is shown and Value selected.
    /// </summary>
    public class TargetSelectItem
    {
        /// <summary>
        /// The "All" item over the given detectors.
        /// </summary>
        public TargetSelectItem(IEnumerable<Detector> detectors)
        {
            this.Detectors = detectors.ToList();
            this.Text = I18nHelper.GetMessage("Target.All");
            this.Value = this.Text;
        }

        public TargetSelectItem(Detector detector)
        {
            this.Detector = detector;
            this.Text = detector.Name;
            this.Value = this.Text;
        }

        /// <summary>
        /// An assay item; its text is "detector-dye", the target name and dye of the wells.
        /// </summary>
        public TargetSelectItem(Assay assay)
        {
            this.Assay = assay;
            this.Text = string.Format("{0}-{1}", assay.Detector.Name, assay.DyeName);
            this.Value = this.Text;
        }

        /// <summary>
        /// A plain text item (a sample id, a task, a grouping or a placeholder).
        /// </summary>
        public TargetSelectItem(string text, bool isText)
        {
            this.Text = text;
            this.Value = text;
        }

        public IList<Detector> Detectors { get; private set; }

        public Detector Detector { get; private set; }

        public Assay Assay { get; private set; }

        public string Text { get; private set; }

        public string Value { get; private set; }

        public bool IsAll
        {
            get { return this.Detectors != null; }
        }

        public bool IsDetector
        {
            get { return this.Detector != null; }
        }

        public bool IsAssay
        {
            get { return this.Assay != null; }
        }
    }
}
