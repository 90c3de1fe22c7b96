/*
 * Describes a thermal-cycling program: stages made of steps, plus cover temperature, tube volume
 * and temperature-control settings. Each step keeps a reference back to its stage. A
 * RunStepCollection bound to a stage sets that reference on Add, and AddStep and DeepClone keep
 * these links pointing at the right stage. AreEqual on programs and stages compares settings field
 * by field and walks stages and steps in order.
 */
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

        /// <summary>
        /// 用另一个程序的阶段与设置替换本程序的.
        /// </summary>
        public void UpdateFrom(RunProgram program)
        {
            // Cloning first gives this program its own stage objects. It also works when program
            // is this same instance, since the stages are copied before Stages.Clear empties the
            // list.
            RunProgram copy = program.DeepClone();
            Stages.Clear();
            foreach (var stage in copy.Stages)
                Stages.Add(stage);
            TubeVolume = copy.TubeVolume;
            CoverTemp = copy.CoverTemp;
            IsCoverEnabled = copy.IsCoverEnabled;
            IsTubeMode = copy.IsTubeMode;
            IsFastControl = copy.IsFastControl;
        }

        /// <summary>
        /// 单管 (而非整板) 控温.
        /// </summary>
        public bool IsTubeMode { get; set; }

        /// <summary>
        /// 快速控温.
        /// </summary>
        public bool IsFastControl { get; set; }

        /// <summary>
        /// 各阶段相同, 热盖、反应体积与控温方式也相同.
        /// </summary>
        public bool AreEqual(RunProgram other)
        {
            // The count check comes first because Zip stops at the shorter list and would
            // otherwise treat a program with extra stages as equal. Stage order matters, and
            // doubles are compared exactly.
            return other != null && other.Stages.Count == Stages.Count
                && Stages.Zip(other.Stages, (a, b) => a.AreEqual(b)).All(x => x)
                && other.TubeVolume == TubeVolume && other.CoverTemp == CoverTemp
                && other.IsCoverEnabled == IsCoverEnabled && other.IsTubeMode == IsTubeMode
                && other.IsFastControl == IsFastControl;
        }

        public RunProgram DeepClone()
        {
            // A new collection of cloned stages replaces the shared reference that MemberwiseClone
            // left in place.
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
        public RunStage()
            : this(RunStageType.None)
        {
        }

        public RunStage(RunStageType stageType)
        {
            StageType = stageType;
            // A new stage runs one cycle by default, with StepHoldingSeconds 0.
            CycleCount = 1;
            // Binding the collection to this stage makes every step added through it point back
            // here.
            Steps = new RunStepCollection(this);
        }

        public RunStageType StageType { get; set; }

        public int CycleCount { get; set; }

        /// <summary>
        /// 熔解阶段每个升温步的保持秒数.
        /// </summary>
        public int StepHoldingSeconds { get; set; }

        public RunStepCollection Steps { get; private set; }

        /// <summary>
        /// 每个循环中采样的步骤数.
        /// </summary>
        public int ScanCount
        {
            // Counts the steps that scan. Example: three steps, two with IsScan set, gives 2.
            get { return Steps.Count(x => x.IsScan); }
        }

        public RunStep AddStep(double targetTemp, int holdingSeconds, bool isScan)
        {
            var step = new RunStep(this) { TargetTemp = targetTemp, HoldingSeconds = holdingSeconds, IsScan = isScan };
            Steps.Add(step);
            return step;
        }

        /// <summary>
        /// 类型、循环数与各步骤的温度、时间、速率、采样都相同.
        /// </summary>
        public bool AreEqual(RunStage other)
        {
            // Steps are compared by position. IsContinueScan and GradTemp are not part of the
            // comparison, so steps that differ only in those count as equal.
            if (other == null || other.StageType != StageType || other.CycleCount != CycleCount
                || other.StepHoldingSeconds != StepHoldingSeconds || other.Steps.Count != Steps.Count)
                return false;
            for (int i = 0; i < Steps.Count; i++)
            {
                RunStep a = Steps[i];
                RunStep b = other.Steps[i];
                if (a.TargetTemp != b.TargetTemp || a.HoldingSeconds != b.HoldingSeconds || a.RampRate != b.RampRate
                    || a.IsScan != b.IsScan || a.IsDissociation != b.IsDissociation || a.StepTemp != b.StepTemp
                    || a.ExtionTargetTemp != b.ExtionTargetTemp || a.ExtionBeginCycle != b.ExtionBeginCycle)
                    return false;
            }
            return true;
        }

        public RunStage DeepClone()
        {
            var stage = (RunStage)MemberwiseClone();
            // The new collection is bound to the clone, so each copied step points at the clone
            // rather than at the original stage.
            stage.Steps = new RunStepCollection(stage);
            foreach (var step in Steps)
            {
                var s = step.DeepClone();
                s.Stage = stage;
                stage.Steps.Add(s);
            }
            return stage;
        }
    }

    [Serializable]
    public class RunStepCollection : List<RunStep>
    {
        /// <summary>
        /// Null when the parameterless constructor was used; Add then leaves each step's Stage
        /// unchanged.
        /// </summary>
        private readonly RunStage stage;

        public RunStepCollection()
        {
        }

        public RunStepCollection(RunStage stage)
        {
            this.stage = stage;
        }

        /// <summary>
        /// 加入的步骤属于集合所在的阶段 (<see cref="RunStep.Stage"/>).
        /// </summary>
        public new void Add(RunStep step)
        {
            // Because Add hides List.Add with new, this runs only when called through a
            // RunStepCollection reference. Calls through List<RunStep> or IList, and AddRange or
            // Insert, skip it.
            if (stage != null)
                step.Stage = stage;
            base.Add(step);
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
        /// 连续扫描 (熔解中边升温边采样).
        /// </summary>
        public bool IsContinueScan { get; set; }

        /// <summary>
        /// 梯度温度 (0 表示不用梯度).
        /// </summary>
        public double GradTemp { get; set; }

        /// <summary>
        /// 熔解步的温度增量, 或延伸步每个循环的温度变化.
        /// </summary>
        public double? StepTemp { get; set; }

        public double? ExtionTargetTemp { get; set; }

        public int? ExtionBeginCycle { get; set; }

        public RunStep DeepClone()
        {
            // The copy still points at the original stage; RunStage.DeepClone reassigns it
            // afterwards.
            return (RunStep)MemberwiseClone();
        }
    }
}
