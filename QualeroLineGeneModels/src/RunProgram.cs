namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 运行程序: 若干阶段.
    /// </summary>
    [Serializable]
    public class RunProgram
    {
        public RunProgram()
        {
            Stages = new RunStageCollection();
        }

        public RunStageCollection Stages { get; private set; }

        public double TubeVolume { get; set; }

        public double CoverTemp { get; set; }

        public bool IsCoverEnabled { get; set; }

        public RunProgram DeepClone()
        {
            var program = (RunProgram)MemberwiseClone();
            program.Stages = new RunStageCollection();
            foreach (var stage in Stages)
                program.Stages.Add(stage.DeepClone());
            return program;
        }
    }

    [Serializable]
    public class RunStageCollection : List<RunStage>
    {
    }

    /// <summary>
    /// 运行阶段: 类型、循环数与步骤.
    /// </summary>
    [Serializable]
    public class RunStage
    {
        public RunStage(RunStageType stageType)
        {
            StageType = stageType;
            CycleCount = 1;
            Steps = new List<RunStep>();
        }

        public RunStageType StageType { get; set; }

        public int CycleCount { get; set; }

        /// <summary>
        /// 熔解阶段每个升温步的保持秒数.
        /// </summary>
        public int StepHoldingSeconds { get; set; }

        public IList<RunStep> Steps { get; private set; }

        public RunStep AddStep(double targetTemp, int holdingSeconds, bool isScan)
        {
            var step = new RunStep(this) { TargetTemp = targetTemp, HoldingSeconds = holdingSeconds, IsScan = isScan };
            Steps.Add(step);
            return step;
        }

        public RunStage DeepClone()
        {
            var stage = (RunStage)MemberwiseClone();
            stage.Steps = Steps.Select(x => { var s = x.DeepClone(); s.Stage = stage; return s; }).ToList();
            return stage;
        }
    }

    /// <summary>
    /// 运行步骤.
    /// </summary>
    [Serializable]
    public class RunStep
    {
        public RunStep()
        {
        }

        public RunStep(RunStage stage)
        {
            Stage = stage;
        }

        public RunStage Stage { get; set; }

        public double TargetTemp { get; set; }

        /// <summary>
        /// 升降温速率 (°C/s); 0 表示最大速率.
        /// </summary>
        public double RampRate { get; set; }

        public int HoldingSeconds { get; set; }

        public bool IsScan { get; set; }

        public bool IsDissociation { get; set; }

        /// <summary>
        /// 熔解步的温度增量, 或延伸步每个循环的温度变化.
        /// </summary>
        public double? StepTemp { get; set; }

        public double? ExtionTargetTemp { get; set; }

        public int? ExtionBeginCycle { get; set; }

        public RunStep DeepClone()
        {
            return (RunStep)MemberwiseClone();
        }
    }
}
