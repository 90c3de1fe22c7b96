/*
 * Exposes the experiment's current run record field by field, reading it again on every access.
 * The private RunInfo getter compares the record with the last one seen. When the experiment holds
 * a different object, the getter remembers it and has the experiment view model fire its clear
 * event, so reading any public property can raise that event.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.View.Models.Models;

    /// <summary>
    /// 运行信息: 实际运行的程序、开始与结束时间、消息 (每次读取实验当前的运行信息).
    /// 发现运行信息被清除 (换成新的) 时, 实验视图模型发出 OnClearRunAndResultEvent.
    /// </summary>
    public class RunInfoViewModel : ViewModelBase
    {
        private readonly ExperimentViewModel experimentViewModel;

        private RunInfo lastRunInfo;

        public RunInfoViewModel(ExperimentViewModel experimentViewModel)
        {
            this.experimentViewModel = experimentViewModel;
            // Seeded with the record present at construction, so reading properties before any
            // replacement raises no event.
            this.lastRunInfo = experimentViewModel.Experiment.RunInfo;
        }

        public RunProgram Program
        {
            get { return this.RunInfo.Program; }
        }

        public DateTime StartTime
        {
            get { return this.RunInfo.StartTime; }
        }

        public DateTime EndTime
        {
            get { return this.RunInfo.EndTime; }
        }

        public string Message
        {
            get { return this.RunInfo.Message; }
        }

        private RunInfo RunInfo
        {
            get
            {
                RunInfo runInfo = this.experimentViewModel.Experiment.RunInfo;
                // The record is compared with !=, so a change to or from null also counts as a new
                // record.
                if (runInfo != this.lastRunInfo)
                {
                    this.lastRunInfo = runInfo;
                    this.experimentViewModel.FireClearRunAndResultEvent();
                }
                // The public getters read fields from this value, so they need a non-null record.
                return runInfo;
            }
        }
    }
}
