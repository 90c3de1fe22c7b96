/*
 * Shows one well of the pad grid: setting Well, in code or through a binding, hands the new value
 * to bdWell as its data context, so bdWell's bindings read that well's view model.
 */
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A cell of the pad sample grid, showing the well bound to WellDependency.
    /// </summary>
    public partial class PadWellNew : UserControl
    {
        /// <summary>
        /// Registered under the name "Well", which XAML bindings use; the default value is null.
        /// </summary>
        public static readonly DependencyProperty WellDependency = DependencyProperty.Register("Well",
            typeof(AnalysisResultWellViewModel), typeof(PadWellNew), new PropertyMetadata(null, WellChangedCallback));

        public PadWellNew()
        {
            InitializeComponent();
        }

        public AnalysisResultWellViewModel Well
        {
            get { return (AnalysisResultWellViewModel)GetValue(WellDependency); }
            set { SetValue(WellDependency, value); }
        }

        /// <summary>
        /// Runs on each change of Well, including a change to null, which clears bdWell's data
        /// context.
        /// </summary>
        private static void WellChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PadWellNew)d).bdWell.DataContext = e.NewValue;
        }
    }
}
