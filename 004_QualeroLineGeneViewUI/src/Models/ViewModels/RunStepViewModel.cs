/*
 * Binds one program step's temperatures, hold time, ramp rate and scan flag to the view, writing
 * each edit straight to the step with a change notice. GradTemp maps a stored 0 to null.
 * HoldingTime shows the stored seconds as a time of day. FromTemp exists only in this object and
 * is not written to the step. The owning stage sets RunStageViewModel, which decides
 * IsLastMeltSetp.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 运行程序的一个步骤. 温度、梯度与采样的修改直接写入步骤.
    /// </summary>
    public class RunStepViewModel : ViewModelBase
    {
        private double fromTemp;

        private RunStageViewModel runStageViewModel;

        public RunStepViewModel(RunStep runStep)
        {
            this.RunStep = runStep;
        }

        public RunStep RunStep { get; private set; }

        /// <summary>
        /// 步骤所在的阶段.
        /// </summary>
        public RunStageViewModel RunStageViewModel
        {
            get { return this.runStageViewModel; }
            set
            {
                this.runStageViewModel = value;
                this.OnPropertyChanged("RunStageViewModel");
                // The last-melt-step test depends on the owning stage, so its notice is raised
                // here too. The string must match the property name as spelled.
                this.OnPropertyChanged("IsLastMeltSetp");
            }
        }

        public double TargetTemp
        {
            get { return this.RunStep.TargetTemp; }
            set
            {
                this.RunStep.TargetTemp = value;
                this.OnPropertyChanged("TargetTemp");
            }
        }

        /// <summary>
        /// 梯度温度; 不用梯度时为 null.
        /// </summary>
        public double? GradTemp
        {
            // A stored 0 reads as null, and writing null stores 0, so a gradient of exactly 0
            // reads back as null.
            get { return this.RunStep.GradTemp == 0 ? (double?)null : this.RunStep.GradTemp; }
            set
            {
                this.RunStep.GradTemp = value ?? 0;
                this.OnPropertyChanged("GradTemp");
            }
        }

        /// <summary>
        /// 步骤开始时的温度 (上一步的目标温度).
        /// </summary>
        public double FromTemp
        {
            get { return this.fromTemp; }
            set
            {
                this.fromTemp = value;
                this.OnPropertyChanged("FromTemp");
            }
        }

        /// <summary>
        /// 保持时间: 时间部分为步骤的保持秒数 (日期为 DateTime.MinValue 的日期). 一小时及以上的保持
        /// (如降温阶段的无限保持 int.MaxValue) 在 mm:ss 框中没有值, 保持秒数不变.
        /// </summary>
        public System.DateTime? HoldingTime
        {
            // For example, 90 stored seconds read as 00:01:30 on the date of DateTime.MinValue,
            // and 3599 reads as 00:59:59.
            get { return this.RunStep.HoldingSeconds >= 3600 ? (System.DateTime?)null : System.DateTime.MinValue.AddSeconds(this.RunStep.HoldingSeconds); }
            set
            {
                // Clearing the editor leaves the stored seconds unchanged and raises no notice.
                if (value == null)
                {
                    return;
                }
                // Only the time-of-day part is used, so the date is ignored and at most 86399
                // seconds can be written. For example, 00:02:05 stores 125.
                this.RunStep.HoldingSeconds = (int)value.Value.TimeOfDay.TotalSeconds;
                this.OnPropertyChanged("HoldingTime");
            }
        }

        /// <summary>
        /// 升降温速率 (°C/s).
        /// </summary>
        public double RampRate
        {
            get { return this.RunStep.RampRate; }
            set
            {
                this.RunStep.RampRate = value;
                this.OnPropertyChanged("RampRate");
            }
        }

        public bool IsScan
        {
            get { return this.RunStep.IsScan; }
            set
            {
                this.RunStep.IsScan = value;
                this.OnPropertyChanged("IsScan");
            }
        }

        /// <summary>
        /// 熔解阶段的最后一步 (熔解采样的那一步).
        /// </summary>
        public bool IsLastMeltSetp
        {
            get
            {
                // Needs an owning stage of type Dissociation whose last step is this object,
                // compared with ==. The Count check guards the index on an empty step list.
                return this.runStageViewModel != null && this.runStageViewModel.StageType == RunStageType.Dissociation
                    && this.runStageViewModel.Steps.Count > 0 && this.runStageViewModel.Steps[this.runStageViewModel.Steps.Count - 1] == this;
            }
        }
    }
}
