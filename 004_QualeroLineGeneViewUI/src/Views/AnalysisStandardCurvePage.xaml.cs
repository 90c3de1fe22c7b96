/*
 * Keeps a plate control and a standard-curve control in step for the document of an attached main
 * page. Setting MainPage moves the analysis-success and view-updated subscriptions from the
 * previous view model to the new one. It then binds the plate's wells and hands the view model to
 * the curve control. Plate well selections and selected imported-curve wells flow to the curve
 * control. Analysis success, and a page load during a running experiment, push the experiment and
 * its result into both controls. Dispose clears MainPage first, which removes the view-model
 * subscriptions, then disposes both controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Views
{
    public partial class AnalysisStandardCurvePage : IPcrSubPage, IDisposable
    {
        #region Private Field
        /// <summary>
        /// Detector list of the attached document, reassigned each time a non-null main page is
        /// set.
        /// </summary>
        private DetectorViewModels Detectors;
        private IPcrMainPage _MainPage;
        /// <summary>
        /// Reads through MainPage without a null check, so it throws a NullReferenceException when
        /// no main page is attached.
        /// </summary>
        private RawFlrDataCollection RawFlrData
        {
            get
            {
                return MainPage.BaseDocument.ExperimentViewModel.Experiment.RawData;
            }
        }
        #endregion

        #region Constructor
        public AnalysisStandardCurvePage()
        {
            InitializeComponent();
            ctrlStandard.OnZoomIn += ctrlCtCurveAnalysis_OnZoomIn;
            ctrlStandard.OnZoomOut += ctrlCtCurveAnalysis_OnZoomOut;
            ctrlPlate.OnStdItemsSelcted += ctrlPlate_OnStdItemsSelcted;
            ctrlPlate.OnWellSelectChanged += ctrlPlate_OnWellSelectChanged;
        }
        #endregion

        #region Control Events
        /// <summary>
        /// Projects each selected standard well to its WellIndex, e.g. wells 0 and 12 become [0,
        /// 12], and hands the new list to the curve control.
        /// </summary>
        private void ctrlPlate_OnStdItemsSelcted(List<StdWellInfoViewModel> selectedStdWells)
        {
            var selects = selectedStdWells
                .Select(w => w.WellIndex)
                .ToList();
            ctrlStandard.SelectedImportedCurveWellIndexList = selects;
        }

        /// <summary>
        /// Any plate selection, including an empty one, is passed straight on to the curve control.
        /// </summary>
        private void ctrlPlate_OnWellSelectChanged(object sender,SelectedCellsChangedEventArgs e)
        {
            filterCurveGraph();
        }

        /// <summary>
        /// No experiment-type check here; only the presence of a quantitative result gates the
        /// update. A null Result leaves the plate's previous AnalysisResult in place. The plate
        /// then selects every well and imported curve, and the graph is re-filtered.
        /// </summary>
        private void ExperimentViewModel_OnAnalysisSuccessEvent(object sender, EventArgs e)
        {
            if (!MainPage.BaseDocument.Experiment.HasQuanResult())
                return;

            using (PerformanceHelper.Start(this, "ExperimentViewModel_OnAnalysisSuccessEvent"))
            {
                AppHelper.IsAnalysisFinsh = true;
                ctrlStandard.Experiment = MainPage.BaseDocument.Experiment;
                if (MainPage.BaseDocument.Experiment.Analysis.Result != null)
                {
                    ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
                }
                ctrlPlate.SelectAll();
                ctrlPlate.SelectAllImportedCurveItems();
                filterCurveGraph();
            }
            // Called after the performance scope closes and once the selection is set.
            ctrlStandard.DelayFitToViewIfPlotterVisible(MainPage.BaseDocument);
        }

        /// <summary>
        /// Acts only while the experiment is running, and reads _MainPage without a null check, so
        /// a main page must be attached before the page loads. Unlike analysis success, imported
        /// curves are selected here only when a result exists, and wells are not reselected.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var experiment = _MainPage.BaseDocument.Experiment;
            if (experiment.RunState != RunStatus.Running)
                return;

            ctrlStandard.Experiment = MainPage.BaseDocument.Experiment;
            if (MainPage.BaseDocument.Experiment.Analysis.Result != null)
            {
                ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
                ctrlPlate.SelectAllImportedCurveItems();
            }
            filterCurveGraph();
        }
        #endregion
        
        #region Operate Splitter
        /// <summary>
        /// Restores equal star widths to columns 0 and 2.
        /// </summary>
        private void ctrlCtCurveAnalysis_OnZoomOut(object sender, EventArgs e)
        {
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Collapses column 2 to zero pixels so column 0 fills the star space.
        /// </summary>
        private void ctrlCtCurveAnalysis_OnZoomIn(object sender, EventArgs e)
        {
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0, GridUnitType.Pixel);
        }
        #endregion

        #region Filter CurveGraph
        /// <summary>
        /// The single path by which the plate's selection reaches the curve control's SelectedWell.
        /// </summary>
        private void filterCurveGraph()
        {
            ctrlStandard.SelectedWell = ctrlPlate.SelectCell;
        }
        #endregion

        #region LoadPlate
        /// <summary>
        /// Rebinds the plate, then resizes it to its render size.
        /// </summary>
        private void ExperimentViewModel_OnViewUpdated(object sender,EventArgs e)
        {
            loadPlate();
            ctrlPlate.SetPlateAsRenderSize();
        }

        /// <summary>
        /// Rebinds the plate to the plate-setting wells and selects every well and every imported
        /// curve item.
        /// </summary>
        private void loadPlate()
        {
            var wells = _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            ctrlPlate.InitDataBind(wells);
            ctrlPlate.SelectAll();
            ctrlPlate.SelectAllImportedCurveItems();
        }
        #endregion

        #region Implements IPcrSubPage
        /// <summary>
        /// Detaching from the old view model first means replacing or clearing the page leaves no
        /// handlers on a previous document. Null stops right after that detach, which is what
        /// Dispose relies on. Imported curves are selected again after the curve control receives
        /// the view model.
        /// </summary>
        public IPcrMainPage MainPage
        {
            get { return _MainPage; }
            set
            {
                if (_MainPage != null)
                {
                    _MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent
                        -= ExperimentViewModel_OnAnalysisSuccessEvent;
                    _MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated -= ExperimentViewModel_OnViewUpdated;
                }
                _MainPage = value;
                if (_MainPage == null)
                    return;
                Detectors = _MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors;
                _MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent
                    += ExperimentViewModel_OnAnalysisSuccessEvent;
                _MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated += ExperimentViewModel_OnViewUpdated;
                loadPlate();
                ctrlStandard.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;

                ctrlPlate.SelectAllImportedCurveItems();
            }
        }

        /// <summary>
        /// Forwards to the page's WPF DataContext.
        /// </summary>
        public object Data_Context
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        /// <summary>
        /// No work is needed on navigation, and both navigation checks always allow it.
        /// </summary>
        public void PageNavigated()
        {
        }

        public bool RequireNavigateOut()
        {
            return true;
        }

        public bool RequireNavigateIn()
        {
            return true;
        }

        /// <summary>
        /// MainPage = null must come first so the view-model subscriptions are removed before the
        /// controls are disposed.
        /// </summary>
        public void Dispose()
        {
            MainPage = null;
            ctrlStandard.OnZoomIn -= ctrlCtCurveAnalysis_OnZoomIn;
            ctrlStandard.OnZoomOut -= ctrlCtCurveAnalysis_OnZoomOut;
            ctrlStandard.Dispose();
            borderStd.Child = null;
            ctrlPlate.Dispose();
        }
        #endregion    
        
    }
}
