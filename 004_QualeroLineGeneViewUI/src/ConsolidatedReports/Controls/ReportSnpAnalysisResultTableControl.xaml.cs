/*
 * Shows SNP genotyping results as a table with one row per plate well, built when the experiment
 * is assigned and only for SNP experiments. Rows come from the plate's wells, by default skipping
 * wells with no tasks. Each row becomes an SNPWellInfoViewModel built with the experiment's
 * analysis info. The full row set is kept as a snapshot so the IReportPagingControl methods can
 * show any slice of it in the bound collection. Either the allele Ct columns or the allele
 * fluorescence columns are shown, depending on the data kind of the first detector setting.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// ReportSnpAnalysisResultTableControl.xaml 的交互逻辑
    /// </summary>
    public partial class ReportSnpAnalysisResultTableControl : UserControl,IReportPagingControl
    {
        /// <summary>
        /// Positions of the allele columns in dgSnpWellInfo's column collection; they must match
        /// the column order declared for that grid.
        /// </summary>
        const int ColAllele1CtIndex = 9;
        const int ColAllele1FluorescenceIndex = 10;
        const int ColAllele2CtIndex = 11;
        const int ColAllele2FluorescenceIndex = 12;

        private List<AnalysisResultWellViewModel> cachedAnalysisWellViewModelList = null;
        private ObservableCollection<SNPWellInfoViewModel> SNPWellInfoList = new ObservableCollection<SNPWellInfoViewModel>();
        private ExperimentViewModel _experimentViewModel;
        public bool IsFilterEmptyWell { get; set; }
        public bool IsSNP
        {
            get
            {
                return ExperimentViewModel.Experiment.Properties.ExperimentType == ExperimentType.SnpGeneotyping;
            }
        }
        public List<AnalysisResultWellViewModel> AnalysisWellViewModelList
        {
            get
            {
                // Built on first read and reused afterward, so IsFilterEmptyWell takes effect only
                // at that moment and later changes to it leave the list as it is.
                if (cachedAnalysisWellViewModelList == null)
                {
                    var plateViewModel = new MyPlateViewModel(ExperimentViewModel.PlateSettingViewModel.Wells);
                    cachedAnalysisWellViewModelList = new List<AnalysisResultWellViewModel>();
                    //枚举
                    foreach (MyRowWellViewModel rowModel in plateViewModel)
                    {
                        foreach (var rowWell in rowModel.RowWells)
                        {
                            //取出全部含有模板的实验孔进行显示，不含有模板的孔，不予显示
                            if (!IsFilterEmptyWell || rowWell.WellViewModel.Well.Tasks.Count > 0)
                                cachedAnalysisWellViewModelList.Add(rowWell);
                        }
                    }
                }
                return cachedAnalysisWellViewModelList;
            }
        }
        public ExperimentViewModel ExperimentViewModel
        {
            get { return _experimentViewModel; }
            set
            {
                _experimentViewModel = value;
                // For other experiment types nothing is built, and the rows and snapshot keep
                // whatever they held before (empty for a new control).
                if (IsSNP)
                {
                    SetSnpAnalysisResult();
                }
            }
        }

        private AnalysisInfo AnalysisInfo
        {
            get
            {
                return ExperimentViewModel.Experiment.Analysis;
            }
        }

        private bool isAnalyaisCt
        {
            get
            {
                // Only the first detector setting decides; First throws if there are no detector
                // settings.
                return AnalysisInfo.Setting.SnpSetting.DetectorSettings.First().DataKind == SnpAnalysisDataKind.Ct;
            }
        }
        private bool isAnalyaisFluorescence
        {
            get
            {
                return AnalysisInfo.Setting.SnpSetting.DetectorSettings.First().DataKind == SnpAnalysisDataKind.Fluorescence;
            }
        }

        public ReportSnpAnalysisResultTableControl()
        {
            InitializeComponent();
            IsFilterEmptyWell = true;
        }

        public void SetDataGridMinWidth(int minWidth)
        {
            dgSnpWellInfo.MinWidth = minWidth;
        }

        #region 分页
        /// <summary>
        /// Snapshot of every row; it starts empty, so GetTotalCount returns 0 before any result is
        /// set.
        /// </summary>
        SNPWellInfoViewModel[] _allItems = new SNPWellInfoViewModel[0];

        /// <summary>
        /// Replaces the visible rows with count items starting at index; index + count must not
        /// exceed GetTotalCount, or the array access throws. For example, with 25 rows shown 10 per
        /// page, the last page is UpdateView(20, 5).
        /// </summary>
        public void UpdateView(int index, int count)
        {
            SNPWellInfoList.Clear();
            for (int i = 0; i < count; i++)
                SNPWellInfoList.Add(_allItems[index + i]);
        }

        public int GetTotalCount()
        {
            return _allItems.Length;
        }

        public double GetHeaderHeight()
        {
            // Fixed header height reported to the pager.
            return 20;
        }
        #endregion

        public void SetSnpAnalysisResult()
        {
            setInfoPanelVisibility();

            // The list is filled before the snapshot is taken, because UpdateView later clears
            // SNPWellInfoList and only _allItems keeps the rows it drops.
            setSnpWellInfoItemsSource();
            _allItems = SNPWellInfoList.ToArray();

        }
        private void setInfoPanelVisibility()
        {
            // If the data kind is neither Ct nor Fluorescence, column visibility stays as
            // declared.
            if (isAnalyaisCt)
            {
                dgSnpWellInfo.Columns[ColAllele1CtIndex].Visibility = Visibility.Visible;
                dgSnpWellInfo.Columns[ColAllele2CtIndex].Visibility = Visibility.Visible;
                dgSnpWellInfo.Columns[ColAllele1FluorescenceIndex].Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Columns[ColAllele2FluorescenceIndex].Visibility = Visibility.Collapsed;
            }
            else if (isAnalyaisFluorescence)
            {
                dgSnpWellInfo.Columns[ColAllele1CtIndex].Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Columns[ColAllele2CtIndex].Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Columns[ColAllele1FluorescenceIndex].Visibility = Visibility.Visible;
                dgSnpWellInfo.Columns[ColAllele2FluorescenceIndex].Visibility = Visibility.Visible;
            }
        }
        private void setSnpWellInfoItemsSource()
        {
            SNPWellInfoList.Clear();
            foreach (var item in AnalysisWellViewModelList)
            {
                SNPWellInfoViewModel model = new SNPWellInfoViewModel(item.WellViewModel, AnalysisInfo);

                SNPWellInfoList.Add(model);
            }
            // The grid binds to this collection, so the row changes made by UpdateView appear
            // without resetting ItemsSource.
            dgSnpWellInfo.ItemsSource = SNPWellInfoList;

        }

    }

}
