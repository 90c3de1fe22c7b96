using System;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The progress bar of the main window's status bar: running without an end, or showing how
    /// far a job has come.
    /// </summary>
    public partial class IndeterminateProgressBar : UserControl
    {
        public IndeterminateProgressBar()
        {
            this.InitializeComponent();
        }

        public bool IsIndeterminate
        {
            get { return this.progressBar.IsIndeterminate; }
            set
            {
                this.progressBar.IsIndeterminate = value;
                if (value)
                    this.progressBar.Value = 0;
            }
        }

        /// <summary>
        /// Shows the job at the given percentage (0 to 100).
        /// </summary>
        public void ProcessForward(double percent)
        {
            this.progressBar.IsIndeterminate = false;
            this.progressBar.Value = Math.Max(0, Math.Min(100, percent));
        }
    }
}
