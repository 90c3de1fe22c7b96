/*
 * Lets the user build a gene study from experiment files. The page binds to the main document's
 * study view model, lists its experiments in a grid, and adds, removes or reconfigures them. The
 * grid's source is a separate ObservableCollection copied from StudyInfo.Experiments on first
 * load, so each add or delete updates both that collection and the model list. Adding at least one
 * file, deleting, or saving the settings dialog marks the study changed and re-runs
 * GeneStudyAnalyzer.Analyze behind a wait box. A change of the study name updates the main window
 * title and the document title.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Controls;
using MsgBoxHelper = Qualero.LineGene.MsgBoxHelper;
using WaitBoxHelper = Qualero.LineGene.WaitBoxHelper;

namespace Qualero.LineGene.View.UI.Views
{
    public partial class GeneStudySetupPage : IPcrSubPage
    {
        #region Private Field
        /// <summary>
        /// Study view model of the main document; set by MainPage and read by every handler, so
        /// MainPage must be assigned before the page loads.
        /// </summary>
        private GeneStudyInfoViewModel _studyInfo;
        /// <summary>
        /// Grid-side copy of the study's experiment list; must be kept in step with
        /// StudyInfo.Experiments by hand.
        /// </summary>
        private ObservableCollection<StudyExperiment> _studyExpers;
        private IPcrMainPage _MainPage;
        #endregion

        #region Constructor
        public GeneStudySetupPage()
        {
            InitializeComponent();
        }
        #endregion

        #region Implements IPcrSubPage
        /// <summary>
        /// Dereferences the value without a null check, so assigning null throws. DataContext
        /// becomes the study view model so the page's bindings resolve against it.
        /// </summary>
        public IPcrMainPage MainPage
        {
            get { return _MainPage; }
            set
            {
                _MainPage = value;
                _studyInfo = _MainPage.BaseDocument.StudyViewModel;
                DataContext = _studyInfo;
            }
        }

        /// <summary>
        /// The page's DataContext is set only through MainPage; both accessors throw
        /// NotSupportedException.
        /// </summary>
        public object Data_Context
        {
            get { throw new NotSupportedException("Data_Context"); }
            set { throw new NotSupportedException("Data_Context");}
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
            return true;
        }
        #endregion

        #region Control Events
        /// <summary>
        /// WPF can raise Loaded more than once. The ItemsSource check makes the PropertyChanged
        /// subscription and the list copy happen only on the first load.
        /// </summary>
        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            if (dgExper.ItemsSource != null)
                return;
            
            _studyInfo.PropertyChanged += GeneStudyExperViewModel_PropertyChanged;
            _studyExpers = new ObservableCollection<StudyExperiment>(_studyInfo.StudyInfo.Experiments);
            dgExper.ItemsSource = _studyExpers;
        }

        /// <summary>
        /// Only StudyName changes are handled: the main window title is reset and the document
        /// title takes the new name.
        /// </summary>
        private void GeneStudyExperViewModel_PropertyChanged(object sender,PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StudyName")
            {
                ((System.Windows.Application.Current
                      .MainWindow as MainWindow)).ResetWindowTitle();

                MainPage.BaseDocument.Title = _studyInfo.StudyName;
            }
        }

        /// <summary>
        /// Each chosen file is handled on its own inside one waiting scope. A merge-check error or
        /// an exception shows an error naming the file, and the loop moves to the next file.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            int addCount = 0;
            string[] files = FileNameGetter.GetOpenFileNames(
                I18nHelper.GetMessage("PcrFileFilter.AllRelative"), null);

            using (ProcessWaiting.Start(this, true))
            {
                foreach (var fileName in files)
                {
                    try
                    {
                        var expr = ExperimentFileHelper.Load(fileName);

                        // A null result means the experiment can be merged. Otherwise the error
                        // value E picks the localized text under "GeneStudy.MergeExperErr.E".
                        var error = GeneStudyHelper.CheckMergeExperiment(_studyInfo.StudyInfo, expr, fileName);
                        if (error != null)
                        {
                            string msg = I18nHelper.GetMessage("GeneStudySetupPage.AddExperimentFailedB", Path.GetFileName(fileName),
                                I18nHelper.GetMessage("GeneStudy.MergeExperErr." + error));
                            MsgBoxHelper.MsgBox.ShowError(msg);
                            continue;
                        }
                        // The experiment goes into the grid collection and the study model
                        // together so both lists stay in step.
                        var studyExper = new StudyExperiment(expr, fileName);
                        _studyExpers.Add(studyExper);
                        _studyInfo.StudyInfo.Experiments.Add(studyExper);
                        addCount++;
                    }
                    catch (Exception ex)
                    {
                        string msg = I18nHelper.GetMessage("GeneStudySetupPage.AddExperimentFailedB", Path.GetFileName(fileName), ex.Message);
                        MsgBoxHelper.MsgBox.ShowError(msg);
                    }
                }
            }

            // Analysis runs once for the whole batch, and only if at least one file was added.
            if (addCount > 0)
                AnalyzeStudy();
        }

        /// <summary>
        /// Nothing selected means no prompt and no change; otherwise the user must confirm before
        /// anything is removed.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selectedExpers = dgExper.SelectedItems.OfType<StudyExperiment>().ToList();
            if (selectedExpers.Count() == 0)
                return;
            if (MsgBoxHelper.MsgBox.ShowYesNo(
                I18nHelper.GetMessage("GeneStudySetupPage.ConfirmRemoveSelectedExperiments")) != 
                  MsgBoxResult.Yes)
                return;
            // Checks whether the first experiment in row order is among the selected items,
            // whatever the grid's selection order.
            if (selectedExpers.Contains(_studyExpers.First()))
                _studyInfo.StudyInfo.RqSetting = null;

            // Each selected experiment leaves both the grid collection and the model list, then
            // the study is re-analysed once.
            foreach (var selectedExper in selectedExpers)
            {
                _studyExpers.Remove(selectedExper);
                _studyInfo.StudyInfo.Experiments.Remove(selectedExper);
            }

            AnalyzeStudy();
        }

        /// <summary>
        /// Edits the study's relative quantification setting; a saved setting re-analyses the study.
        /// </summary>
        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            // A study not analysed yet takes its setting as the analysis would: from its first
            // experiment, or the default of a new experiment when it has none.
            if (_studyInfo.StudyInfo.RqSetting == null)
                _studyInfo.StudyInfo.RqSetting = _studyInfo.StudyInfo.Experiments.Select(x => x.RqSetting.DeepClone()).FirstOrDefault() ?? new RqAnalysisSetting();
            // The experiments are merged first when no merged experiment exists yet, so the dialog
            // always works on one.
            if (_studyInfo.StudyInfo.MergedExperiment == null)
                GeneStudyAnalyzer.MergeExperiments(_studyInfo.StudyInfo);
            var dialog = new Qualero.LineGene.View.UI.Windows.GeneStudyAnalysisSettingWindow();
            // Owning the dialog by the page's window keeps it over that window while shown.
            dialog.Owner = Window.GetWindow(this);
            dialog.StudyInfoViewModel = _studyInfo;
            // Cancelling skips re-analysis, though a setting or merged experiment created above
            // stays on the study.
            if (dialog.ShowDialog() == true)
                AnalyzeStudy();
        }

        /// <summary>
        /// The changed flag is set before analysis, so it stays set even when analysis fails. Any
        /// exception reaching here is shown as the localized failure text, a blank line, and the
        /// exception message.
        /// </summary>
        private void AnalyzeStudy()
        {
            _studyInfo.IsStudyExperimentChanged = true;
            try
            {
                WaitBoxHelper.WaitBox.Process(x =>
                {
                    GeneStudyAnalyzer.Analyze(_studyInfo.StudyInfo);
                }, I18nHelper.GetMessage("WaitBox.AnalyzeStudy"));
            }
            catch (Exception ex)
            {
                MsgBoxHelper.MsgBox.ShowError(
                    I18nHelper.GetMessage("GeneStudy.AnalyzeFailed")+"\n\n"+ex.Message);
            }
        }
        #endregion
    }
}
