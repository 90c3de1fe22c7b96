/*
 * Code-behind of a cell in the wizard's plate grid: the Well dependency property holds the well
 * view model, and its change callback makes the new value the data context of the bdWell element
 * that the cell's XAML binds through.
 */
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A cell of the wizard's plate grid, showing the well bound to WellDependency.
    /// </summary>
    public partial class WizardPadWellNew : UserControl
    {
        /// <summary>
        /// Registered under the name Well with a null default, so a null well leaves bdWell with a
        /// null data context.
        /// </summary>
        public static readonly DependencyProperty WellDependency = DependencyProperty.Register("Well",
            typeof(AnalysisResultWellViewModel), typeof(WizardPadWellNew), new PropertyMetadata(null, WellChangedCallback));

        public WizardPadWellNew()
        {
            InitializeComponent();
        }

        public AnalysisResultWellViewModel Well
        {
            get { return (AnalysisResultWellViewModel)GetValue(WellDependency); }
            set { SetValue(WellDependency, value); }
        }

        private static void WellChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WizardPadWellNew)d).bdWell.DataContext = e.NewValue;
        }
    }
}
