/*
 * Wraps one Experiment with the view models of its pages, all built over the same experiment, plus
 * an AnalysisSettingInfoModel that tracks whether results are out of date. Edits from the views
 * reach the experiment through OnContentChanged, and outside changes to the experiment reach the
 * views through UpdateView. Unsaved changes are found by comparing an MD5 digest of the
 * binary-serialized experiment with the digest taken at the last AcceptChange; a running
 * experiment always counts as changed. FireAnalysisSuccessEvent and FireClearRunAndResultEvent
 * pass analysis and run events on to subscribing pages.
 */
namespace Qualero.LineGene.View.Models.Models
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.View.Models.ViewModels;

    /// <summary>
    /// 一个实验的视图模型: 基本信息、样本、板设置、运行程序、运行监视与分析设置信息.
    /// 各部分的修改直接写入实验; 是否修改过按实验内容与上次 AcceptChange 时是否相同判断.
    /// </summary>
    public class ExperimentViewModel : ViewModelBase
    {
        private bool isInConsolidatedReport;

        /// <summary>
        /// Base64 MD5 digest of the serialized experiment as of the last AcceptChange.
        /// </summary>
        private string acceptedDigest;

        public ExperimentViewModel(Experiment experiment)
        {
            this.Experiment = experiment;
            // The analysis info and the run monitor are built before PlateSettingViewModel, which
            // receives this view model; RunInitViewModel receives RunMethodViewModel, so that one
            // is built first.
            this.AnalysisSettingInfoModel = new AnalysisSettingInfoModel(experiment);
            this.RunMonitorViewModel = new RunMonitorViewModel(this);
            this.BaseInfoViewModel = new BaseInfoViewModel(experiment);
            this.SampleInfoViewModel = new SampleInfoViewModel(experiment);
            this.PlateSettingViewModel = new PlateSettingViewModel(this);
            this.RunMethodViewModel = new RunMethodViewModel(experiment);
            this.RunInitViewModel = new RunInitViewModel(experiment, this.RunMethodViewModel);
            // Taken last, so the baseline digest covers the experiment after all parts are built.
            this.AcceptChange();
        }

        /// <summary>
        /// 分析完成 (结果已更新).
        /// </summary>
        public event EventHandler<EventArgs> OnAnalysisSuccessEvent;

        /// <summary>
        /// 实验的运行数据与结果被清除 (开始新的运行).
        /// </summary>
        public event EventHandler<EventArgs> OnClearRunAndResultEvent;

        /// <summary>
        /// 各部分的视图模型按实验重建 (如导入设置后).
        /// </summary>
        public event EventHandler<EventArgs> OnViewUpdated;

        public Experiment Experiment { get; private set; }

        public BaseInfoViewModel BaseInfoViewModel { get; private set; }

        public SampleInfoViewModel SampleInfoViewModel { get; private set; }

        public PlateSettingViewModel PlateSettingViewModel { get; private set; }

        public RunMethodViewModel RunMethodViewModel { get; private set; }

        public RunInitViewModel RunInitViewModel { get; private set; }

        public RunMonitorViewModel RunMonitorViewModel { get; private set; }

        public AnalysisSettingInfoModel AnalysisSettingInfoModel { get; private set; }

        /// <summary>
        /// 实验正显示在综合报告中.
        /// </summary>
        public bool IsInConsolidatedReport
        {
            get { return this.isInConsolidatedReport; }
            set
            {
                this.isInConsolidatedReport = value;
                this.OnPropertyChanged("IsInConsolidatedReport");
            }
        }

        public bool IsArchived
        {
            // Computed on each read with no setter, so bindings learn of a change only through
            // FireIsArchivedChanged.
            get { return this.Experiment.IsArchivedExperiment(); }
        }

        /// <summary>
        /// 页面的数据上下文: 类型全名为 key 的部分视图模型; 没有时为 null.
        /// </summary>
        public object Get(string key)
        {
            object[] parts =
            {
                this.BaseInfoViewModel, this.SampleInfoViewModel, this.PlateSettingViewModel, this.RunMethodViewModel,
                this.RunInitViewModel, this.RunMonitorViewModel, this.AnalysisSettingInfoModel, this,
            };
            // Matches the exact runtime type name: for example,
            // Qualero.LineGene.View.Models.Models.AnalysisSettingInfoModel returns the analysis
            // info. A base type's name does not match a derived instance, and an unknown key gives
            // null.
            return parts.FirstOrDefault(x => x.GetType().FullName == key);
        }

        /// <summary>
        /// 把视图中的编辑写入实验: 样本列表、检测器列表与运行程序, 并登记板设置的变化.
        /// </summary>
        public void OnContentChanged()
        {
            this.SampleInfoViewModel.WriteToExperiment();
            this.BaseInfoViewModel.WriteToExperiment();
            this.RunMethodViewModel.WriteToProgram();
            // Checked after the writes so the plate version reflects them.
            this.AnalysisSettingInfoModel.CheckPlateVersion();
        }

        /// <summary>
        /// 实验被外部修改 (如导入设置) 后, 各部分的视图模型按实验重新填充.
        /// </summary>
        public void UpdateView()
        {
            this.BaseInfoViewModel.Detectors.Reload();
            this.SampleInfoViewModel.Reload();
            this.PlateSettingViewModel.Reload();
            this.RunMethodViewModel.Reload();
            // Done after reloading and before the import notifications and OnViewUpdated are
            // raised.
            this.AnalysisSettingInfoModel.CheckPlateVersion();
            this.SampleInfoViewModel.FireSetupOptionsImported();
            this.PlateSettingViewModel.FireSetupOptionsImported();
            if (this.OnViewUpdated != null)
            {
                this.OnViewUpdated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 记下实验当前的内容, 此后 HasChanged 与它比较 (保存后调用).
        /// </summary>
        public void AcceptChange()
        {
            this.acceptedDigest = this.computeDigest();
        }

        /// <summary>
        /// 实验内容与上次 AcceptChange 时不同 (运行中的实验总在变).
        /// </summary>
        public bool HasChanged()
        {
            // A running experiment returns true before any digest is computed, so nothing is
            // serialized during a run.
            return this.Experiment.RunState == RunStatus.Running || this.computeDigest() != this.acceptedDigest;
        }

        public void FireIsArchivedChanged()
        {
            this.OnPropertyChanged("IsArchived");
        }

        /// <summary>
        /// 分析完成后调用: 当前设置即结果所用的设置, 并通知各页面.
        /// </summary>
        public void FireAnalysisSuccessEvent()
        {
            // Accepted before the event is raised, so handlers already see the settings as
            // matching the result.
            this.AnalysisSettingInfoModel.AcceptAnalysis();
            if (this.OnAnalysisSuccessEvent != null)
            {
                this.OnAnalysisSuccessEvent(this, EventArgs.Empty);
            }
        }

        internal void FireClearRunAndResultEvent()
        {
            if (this.OnClearRunAndResultEvent != null)
            {
                this.OnClearRunAndResultEvent(this, EventArgs.Empty);
            }
        }

        private string computeDigest()
        {
            using (var stream = new MemoryStream())
            using (var md5 = MD5.Create())
            {
                new BinaryFormatter().Serialize(stream, this.Experiment);
                // Serialize leaves the stream at its end, and ComputeHash reads from the current
                // position; without the rewind the hash would cover no bytes.
                stream.Position = 0;
                return Convert.ToBase64String(md5.ComputeHash(stream));
            }
        }
    }
}
