/*
 * Keeps a plate control and an SNP curve-analysis control in step for the document of an attached
 * main page. Setting MainPage subscribes to the experiment view model's analysis-success and
 * view-updated events and binds the plate's wells. It also feeds existing SNP results into both
 * controls. Curve-control events push results or selected points back to the plate, and plate
 * selection changes push the selected wells to the curve control. Every control handler and the
 * analysis-success handler return early unless the experiment type is SNP genotyping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Models;
using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Views
{
    public partial class AnalysisSnpPage : IPcrSubPage, IDisposable
    {
        #region Private Field
        /// <summary>
        /// Backing field for MainPage; stays null until a main page is assigned.
        /// </summary>
        private IPcrMainPage _MainPage;

        /// <summary>
        /// False while no main page is attached, so every handler that checks it first does nothing
        /// before MainPage is set.
        /// </summary>
        private bool IsSNP
        {
            get
            {
                if (MainPage == null)
                    return false;
                return MainPage.BaseDocument.Experiment.Properties.ExperimentType ==
                       ExperimentType.SnpGenotyping;
            }
        }
        #endregion

        #region Constructor
        public AnalysisSnpPage()
        {
            InitializeComponent();

            // Each handler is attached once per instance; Dispose detaches the curve-control ones.
            ctrlSnpCurveAnalysis.OnZoomIn += ctrlSnpCurveAnalysis_OnZoomIn;
            ctrlSnpCurveAnalysis.OnZoomOut += ctrlSnpCurveAnalysis_OnZoomOut;
            ctrlSnpCurveAnalysis.OnCycleChangedReAnalysised 
                += ctrlSnpCurveAnalysis_OnCycleChangedReAnalysised;
            ctrlSnpCurveAnalysis.OnPointSelectionChanged += ctrlSnpCurveAnalysis_OnPointSelectionChanged;
            ctrlSnpCurveAnalysis.OnIsManualChanged += ctrlSnpCurveAnalysis_OnIsManualChanged;
            ctrlPlate.OnWellSelectChanged += ctrlPlate_OnWellSelectChanged;
            
        }

        #endregion

        #region Control Events
        /// <summary>
        /// Switching manual mode refreshes the plate's SNP results from the experiment's current
        /// analysis, the same refresh a cycle-change re-analysis triggers.
        /// </summary>
        private void ctrlSnpCurveAnalysis_OnIsManualChanged(object sender, EventArgs e)
        {
            if (!IsSNP)
                return;

            ctrlPlate.UpdateSnpAnalysisResult(MainPage.BaseDocument.Experiment.Analysis);
        }

        /// <summary>
        /// Maps each newly selected point to the plate well with the same WellIndex and passes
        /// those wells to SetSelectedCells; for example, points with WellIndex 3 and 7 select wells
        /// 3 and 7. First throws if a point's WellIndex has no matching well.
        /// </summary>
        private void ctrlSnpCurveAnalysis_OnPointSelectionChanged(object sender, AddedEventArgs<SnpWdResult> e)
        {
            if (!IsSNP)
                return;

            var resultList = new List<View.Models.ViewModels.WellViewModel>();
            var atest = ctrlPlate.WellViewModelList;
            foreach (var item in e.AddedItems)
            {
                var res = atest.First(w => w.WellIndex == item.WellIndex);
                resultList.Add(res);
            }
            ctrlPlate.SetSelectedCells(resultList);
        }

        private void ctrlSnpCurveAnalysis_OnCycleChangedReAnalysised(object sender, EventArgs e)
        {
            if (!IsSNP)
                return;
            ctrlPlate.UpdateSnpAnalysisResult(MainPage.BaseDocument.Experiment.Analysis);
        }

        /// <summary>
        /// An empty plate selection triggers SelectAll before SelectCell is handed to the curve
        /// control.
        /// </summary>
        private void ctrlPlate_OnWellSelectChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (!IsSNP)
                return;

            if (ctrlPlate.SelectCell.Count == 0)
            {
                ctrlPlate.SelectAll();
            }

            
            ctrlSnpCurveAnalysis.SelectedWell = ctrlPlate.SelectCell;
        }

        /// <summary>
        /// Runs only for SNP experiments that have a quantitative result. It sets the global
        /// finished flag and gives the curve control the view model. It then loads the results into
        /// the plate and selects every well, all inside a PerformanceHelper scope named after this
        /// handler.
        /// </summary>
        private void ExperimentViewModel_OnAnalysisSuccessEvent(object sender, EventArgs e)
        {
            if (!IsSNP || !MainPage.BaseDocument.Experiment.HasQuanResult())
                return;

            using (PerformanceHelper.Start(this, "ExperimentViewModel_OnAnalysisSuccessEvent"))
            {
                AppHelper.IsAnalysisFinsh = true;
                ctrlSnpCurveAnalysis.ExperimentVM = MainPage.BaseDocument.ExperimentViewModel;
                ctrlPlate.SetSnpAnalysisResult(MainPage.BaseDocument.Experiment.Analysis);
                ctrlPlate.SelectAll();
            }
        }
        #endregion
        
        #region Operate Splitter
        /// <summary>
        /// Gives columns 0 and 2 equal star widths again; column 1 keeps its own definition.
        /// </summary>
        private void ctrlSnpCurveAnalysis_OnZoomOut(object sender, EventArgs e)
        {
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Column 2 shrinks to zero pixels, so column 0 takes all the star-sized space.
        /// </summary>
        private void ctrlSnpCurveAnalysis_OnZoomIn(object sender, EventArgs e)
        {
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0, GridUnitType.Pixel);
        }
        #endregion

        #region LoadPlate
        /// <summary>
        /// Reads through _MainPage without a null check, so it needs a main page; it rebinds the
        /// plate to the plate-setting wells and selects them all.
        /// </summary>
        private void loadPlate()
        {
            var wells = _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            ctrlPlate.InitDataBind(wells);
            ctrlPlate.SelectAll();
        }

        /// <summary>
        /// After rebinding, the plate is resized to its render size.
        /// </summary>
        private void ExperimentViewModel_OnViewUpdated(object sender, EventArgs e)
        {
            loadPlate();
            ctrlPlate.SetPlateAsRenderSize();
        }
        #endregion

        #region Implements IPcrSubPage
        /// <summary>
        /// Assigning null only clears the field. A non-null page gets its view-model events wired
        /// and the plate bound. If the experiment is SNP and already has a result, both controls
        /// get it without waiting for an analysis-success event.
        /// </summary>
        public IPcrMainPage MainPage
        {
            get { return _MainPage; }
            set
            {
                _MainPage = value;
                if (_MainPage == null)
                    return;
                _MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent
                    += ExperimentViewModel_OnAnalysisSuccessEvent;
                _MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated += ExperimentViewModel_OnViewUpdated;
                loadPlate();
                if (IsSNP && MainPage.BaseDocument.Experiment.HasResult())
                {
                    ctrlSnpCurveAnalysis.ExperimentVM = MainPage.BaseDocument.ExperimentViewModel;
                    ctrlPlate.SetSnpAnalysisResult(MainPage.BaseDocument.Experiment.Analysis);
                }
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
        /// No work is needed on navigation, and both navigation checks always allow leaving and
        /// entering.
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
        /// Disposes the plate, detaches the curve control's handlers and disposes it, then clears
        /// borderSnpCtrl's child.
        /// </summary>
        public void Dispose()
        {
            ctrlPlate.Dispose();
            ctrlSnpCurveAnalysis.OnZoomIn -= ctrlSnpCurveAnalysis_OnZoomIn;
            ctrlSnpCurveAnalysis.OnZoomOut -= ctrlSnpCurveAnalysis_OnZoomOut;
            ctrlSnpCurveAnalysis.OnCycleChangedReAnalysised
                -= ctrlSnpCurveAnalysis_OnCycleChangedReAnalysised;
            ctrlSnpCurveAnalysis.OnPointSelectionChanged -= ctrlSnpCurveAnalysis_OnPointSelectionChanged;
            ctrlSnpCurveAnalysis.OnIsManualChanged -= ctrlSnpCurveAnalysis_OnIsManualChanged;
            ctrlSnpCurveAnalysis.Dispose();
            borderSnpCtrl.Child = null;

        }
        #endregion

    }
}
