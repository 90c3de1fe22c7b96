/*
 * Exposes the live readings reported during a run: temperatures, the current stage, step and
 * cycle, the cycle count and the remaining seconds. Each getter reads from the experiment's
 * current RuntimeInfo, so this class keeps no copy and raises no change notices itself. Every
 * getter needs that object to be non-null.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 运行中仪器送来的运行时信息 (每次读取实验当前的值).
    /// </summary>
    public class RuntimeInfoViewModel : ViewModelBase
    {
        private readonly Experiment experiment;

        public RuntimeInfoViewModel(Experiment experiment)
        {
            this.experiment = experiment;
        }

        public RuntimeInfo RuntimeInfo
        {
            // Returned as held by the experiment, so a replaced RuntimeInfo object is seen on the
            // next read.
            get { return this.experiment.RuntimeInfo; }
        }

        public double TargetTemp
        {
            // Views must read these again to see new values, since nothing here raises a notice
            // when the instrument updates them.
            get { return this.RuntimeInfo.TargetTemp; }
        }

        public double RealTemp
        {
            get { return this.RuntimeInfo.RealTemp; }
        }

        public double CoverTemp
        {
            get { return this.RuntimeInfo.CoverTemp; }
        }

        /// <summary>
        /// 运行中的阶段 (从 0 开始).
        /// </summary>
        public int RunStage
        {
            get { return this.RuntimeInfo.RunStage; }
        }

        /// <summary>
        /// 运行中的步骤 (从 0 开始).
        /// </summary>
        public int RunStep
        {
            get { return this.RuntimeInfo.RunStep; }
        }

        /// <summary>
        /// 运行中的循环 (从 0 开始).
        /// </summary>
        public int RunCycle
        {
            get { return this.RuntimeInfo.RunCycle; }
        }

        public int CycleCount
        {
            get { return this.RuntimeInfo.CycleCount; }
        }

        /// <summary>
        /// 整个运行剩余的秒数.
        /// </summary>
        public int LeaveRunSeconds
        {
            get { return this.RuntimeInfo.LeaveRunSeconds; }
        }
    }
}
