/*
 * Shows relative-quantification results as a chart and a result table that share one
 * RqResultViewModel. Setting MainPage subscribes to the view model's analysis-success event and
 * builds the shared result model when the experiment is relative quantification and already has a
 * result. Each later successful analysis with a quantification result replaces that shared model.
 * Selecting rows in the table shows or hides bars in the chart, and chart zoom events resize the
 * grid columns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using System;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The page to show relative quantification analysis data.
    /// </summary>
    public partial class AnalysisRelativePage : UserControl, IPcrSubPage
    {
        private IPcrMainPage _MainPage;

        #region Property

        /// <summary>
        /// False while no main page is set; otherwise true only when the experiment type is
        /// RelativeQuantification.
        /// </summary>
        private bool IsRelative
        {
            get
            {
                if (null == this.MainPage) return false;
                return (ExperimentType.RelativeQuantification
                    == this.MainPage.BaseDocument.Experiment.Properties.ExperimentType);
            }
        }

        #endregion

        public AnalysisRelativePage()
        {
            this.InitializeComponent();

            ctrlRqAnalysisResultTableControl.ReslutSelectChanged += new EventHandler<SelectedEventArgs<RqAnalysisResultTableViewModel>>(ctrlRqAnalysisResultTableControl_ReslutSelectChanged);

            this.ctrlAnalysisRelativeControl.OnZoomIn += new EventHandler<EventArgs>(ctrlCtCurveAnalysis_OnZoomIn);
            this.ctrlAnalysisRelativeControl.OnZoomOut += new EventHandler<EventArgs>(ctrlCtCurveAnalysis_OnZoomOut);
        }

        /// <summary>
        /// The table's selected rows decide which bars the chart shows or hides.
        /// </summary>
        void ctrlRqAnalysisResultTableControl_ReslutSelectChanged(object sender, SelectedEventArgs<RqAnalysisResultTableViewModel> e)
        {
            ctrlAnalysisRelativeControl.ShowHiddenBarChart(e.SelectedItems);
        }

        void ExperimentViewModel_OnAnalysisSuccessEvent(object sender, EventArgs e)
        {
            // Ignores analyses of other experiment types and analyses without a quantification
            // result.
            if (false == this.IsRelative) return;
            if (false == MainPage.BaseDocument.Experiment.HasQuanResult()) return;
            using (PerformanceHelper.Start(this, "ExperimentViewModel_OnAnalysisSuccessEvent"))
            {
                AppHelper.IsAnalysisFinsh = true;
                // One RqResultViewModel is built and the same instance is given to the table, so
                // chart and table show the same data.
                this.ctrlAnalysisRelativeControl.RqResult = new RqResultViewModel(MainPage.BaseDocument.Experiment);
                this.ctrlRqAnalysisResultTableControl.RqResult = this.ctrlAnalysisRelativeControl.RqResult;

            }
        }

        void ctrlCtCurveAnalysis_OnZoomOut(object sender, EventArgs e)
        {
            // Zooming out restores equal star widths for columns 0 and 2; zooming in below sets
            // column 2 to zero width.
            this.mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            this.mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(1, GridUnitType.Star);
        }

        void ctrlCtCurveAnalysis_OnZoomIn(object sender, EventArgs e)
        {
            this.mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            this.mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0);
        }

        #region IPcrSubPage members

        public IPcrMainPage MainPage
        {
            get { return this._MainPage; }
            set
            {
                this._MainPage = value;
                // A null value is stored but subscribes to nothing.
                if (null == this._MainPage) return;

                PlateViewModel plateVM = this._MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;

                this._MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent += new EventHandler<EventArgs>(ExperimentViewModel_OnAnalysisSuccessEvent);

                // The initial result model is built only for relative experiments that already
                // have a result; other cases wait for the analysis-success event.
                if (IsRelative && MainPage.BaseDocument.Experiment.HasResult())
                {
                    this.ctrlAnalysisRelativeControl.RqResult = new RqResultViewModel(MainPage.BaseDocument.Experiment);
                    this.ctrlRqAnalysisResultTableControl.RqResult = this.ctrlAnalysisRelativeControl.RqResult;

                }
            }
        }

        public object Data_Context
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public void PageNavigated()
        {

        }

        public bool RequireNavigateOut()
        {
            return true;
        }

        public bool RequireNavigateIn()
        {
            // Unlike the melt page, entering this page is always allowed, even without a result.
            return true;
        }

        #endregion

        public void Dispose()
        {
            // Disposes only the chart control.
            ctrlAnalysisRelativeControl.Dispose();

        }


    }
}
