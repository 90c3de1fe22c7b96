/*
 * Splits an experiment's program stages into instrument-level run stages. Each stage keeps its
 * source stage index and a starting step offset. Ordinary stages map one-to-one. Melting-curve
 * stages are cut at every dissociation step into extra pieces, with cloned and adjusted steps.
 * ConvertStageAndStepIndex then uses the recorded offsets to map a split stage/step position back
 * to the program's original stage and step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Communications.Protocols;

namespace Qualero.LineGene.Services.Impl
{
    /// <summary>
    /// 运行阶段+
    /// </summary>
    public class RunStage01 : IRunStage01
    {
        /// <summary>
        /// 原始的运行阶段
        /// </summary>
        public RunStage RunStage
        {
            get;
            private set;
        }

        /// <summary>
        /// 原始的运行阶段索引
        /// </summary>
        public byte RunStageIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// 开始步骤索引
        /// </summary>
        public byte BeginStepIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// 循环次数
        /// </summary>
        public int CycleCount
        {
            get
            {
                // Pieces split from one melting-curve stage all report that stage's cycle count.
                return RunStage.CycleCount;
            }
        }

        /// <summary>
        /// 运行模式
        /// </summary>
        public RunMode RunMode
        {
            get;
            private set;
        }

        /// <summary>
        /// 阶段索引
        /// </summary>
        public byte StageIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// 步骤
        /// </summary>
        public RunStepCollection Steps
        {
            get;
            private set;
        }

        /// <summary>
        /// 对象构造器
        /// </summary>
        private RunStage01()
        {
        }

        /// <summary>
        /// 将实验程序拆分为运行阶段
        /// </summary>
        /// <returns></returns>
        public static IList<RunStage01> GetRunStage01s(Experiment exper)
        {
            List<RunStage01> stage01s = new List<RunStage01>();

            foreach (RunStage stage in exper.RunInfo.Program.Stages)
            {
                RunStage01 newStage = new RunStage01();
                stage01s.Add(newStage);
                newStage.RunStage = stage;
                // IndexOf finds the first equal entry, so the stage list is assumed to hold
                // distinct stages.
                newStage.RunStageIndex = (byte)exper.RunInfo.Program.Stages.IndexOf(stage);
                newStage.BeginStepIndex = 0;
                // Experiment-purpose checks take precedence over stage type. For melting-curve
                // stages, the split below reassigns the mode of each piece.
                if (ExperimentPurpose.IsBaselineMeasurement(exper))
                {
                    newStage.RunMode = RunMode.BaselineCorrection;
                }
                else if (ExperimentPurpose.IsWellCalMeasurement(exper))
                {
                     newStage.RunMode = RunMode.WellCalibrationWithFluorescence;
                }
                else if (ExperimentPurpose.IsCrosstalkCorrectionParameterMeasurement(exper))
                {
                    newStage.RunMode = RunMode.QuantitativeComapre;
                }
                else if (ExperimentPurpose.IsCrosstalkGainParameterMeasurement(exper))
                {
                    newStage.RunMode = RunMode.GenotypingComapre;
                }
                else if (stage.StageType == RunStageType.Uninterruptable ||
                    stage.StageType == RunStageType.Interruptable)
                {
                    newStage.RunMode = RunMode.QuantitativeComapre;
                }
                else if (stage.StageType == RunStageType.MeltingCurve)
                {
                    newStage.RunMode = RunMode.Melt;
                }
                else if (stage.StageType == RunStageType.AmplificationCurve)
                {
                    newStage.RunMode = RunMode.Amplification;
                }
                else
                {
                    newStage.RunMode = RunMode.Uninterruptable;
                }

                // StageIndex always equals the entry's position in the returned list. Here it is
                // Count-1 after the add, the inserted pieces use Count before their add, and the
                // removal below keeps the same rule.
                newStage.StageIndex = (byte)(stage01s.Count - 1);
                if (stage.StageType != RunStageType.MeltingCurve)
                {
                    newStage.Steps = stage.Steps;
                }
                else
                {
                    byte ib = 0;
                    byte ie;
                    // ib marks the start of the pending run of steps. Each dissociation step
                    // closes the run before it and becomes the start of the next.
                    for (ie = 0; ie < stage.Steps.Count; ie++)
                    {
                        if (stage.Steps[ie].IsDissociation)
                        {
                            //将当前阶段插入新阶段前部
                            if (ie > ib)
                            {
                                //插入当前阶段
                                newStage.Steps = new RunStepCollection();
                                // This overwrites whatever Steps the current entry held, including
                                // a heating step set on the previous pass. With dissociation at
                                // steps 2 and 4, entry [s2] becomes [s2, s3].
                                for (int i = ib; i < ie; i++)
                                    newStage.Steps.Add(stage.Steps[i]);
                                // The steps before a dissociation run in quantitative mode. A new
                                // Melt entry then starts at the dissociation step.
                                newStage.RunMode = RunMode.QuantitativeComapre;
                                //插入信息
                                newStage = new RunStage01
                                {
                                    RunStage = newStage.RunStage,
                                    RunStageIndex = newStage.RunStageIndex,
                                    BeginStepIndex = ie,
                                    RunMode = RunMode.Melt,
                                    StageIndex = (byte)stage01s.Count
                                };
                                stage01s.Add(newStage);
                            }
                            //插入升温阶段
                            RunStep step = stage.Steps[ie].DeepClone();
                            //目标温度设置为临时目标温度
                            if (stage01s.Count < 2)
                                step.ExtionTargetTemp = AppConsts.RoomTemp;
                            else
                                step.ExtionTargetTemp = stage01s[stage01s.Count - 2].Steps.Last().TargetTemp;
                                
                            //试验阶段采用升温阶段保持时间
                            step.HoldingSeconds = stage.StepHoldingSeconds;
                            // The entry for this dissociation holds only the cloned heating step
                            // until a later dissociation or the loop end replaces or follows it.
                            newStage.Steps = new RunStepCollection();
                            newStage.Steps.Add(step);
                            ib = ie;
                        }
                    }
                    //插入当前融解阶段
                    if (newStage.Steps == null)
                        stage01s.Remove(newStage);
                    newStage = new RunStage01
                    {
                        RunStage = newStage.RunStage,
                        RunStageIndex = newStage.RunStageIndex,
                        BeginStepIndex = ib,
                        RunMode = RunMode.QuantitativeComapre,
                        StageIndex = (byte)stage01s.Count
                    };
                    newStage.Steps = new RunStepCollection();
                    // After the loop, ie equals the step count, so this copies from the last
                    // dissociation step (or 0) to the end. Example with dissociation at s4 in five
                    // steps: one step, s4, with scanning turned off.
                    for (int i = ib; i < ie; i++)
                    {
                        RunStep step = stage.Steps[i].DeepClone();
                        //仪器要求
                        if(step.IsDissociation)
                            step.IsScan = false;
                        newStage.Steps.Add(step);
                    }
                    stage01s.Add(newStage);
                }
            }
            return stage01s;
        }

        /// <summary>
        /// 在新旧运行阶段索引和步骤索引中相互转换
        /// </summary>
        /// <param name="stageIndex"></param>
        /// <param name="stepIndex"></param>
        /// <returns></returns>
        public static void ConvertStageAndStepIndex(IEnumerable<RunStage01> stages, ref byte stageIndex, ref byte stepIndex)
        {
            // Assumes the stages arrive in StageIndex order.
            foreach (RunStage01 stage in stages)
            {
                if (stage.StageIndex > stageIndex)
                {
                    // Passing the requested index without a match yields 255 for both values. If
                    // the loop ends with no match and no larger index, both values stay unchanged.
                    stageIndex = 255;
                    stepIndex = 255;
                    break;
                }
                else if (stageIndex == stage.StageIndex)
                {
                    stageIndex = stage.RunStageIndex;
                    // The step inside the piece is offset by where the piece began in the original
                    // stage. For example, piece BeginStepIndex 2 with step 1 maps to original step
                    // 3. The byte cast wraps sums above 255.
                    stepIndex = (byte)(stage.BeginStepIndex + stepIndex);
                    break;
                }
            }
        }
    }
}
