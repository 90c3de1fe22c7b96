/*
 * Expands a run program into a flat list of RunUnitInfo entries, one for each executed occurrence
 * of a step, and estimates the total run time. Extend walks the stages in order. Segment stages
 * repeat every step for CycleCount cycles, dissociation stages split a melt step into fixed
 * temperature increments, and a cool-down stage adds one infinite unit. Each unit starts at the
 * previous unit's target, and CalcUnitTempAndRampTime sets its target, ramp rate and ramp seconds.
 * GetTotalRunSeconds sums that list, adding overshoot and scan allowances from Default.
 */
namespace Qualero.LineGene.Algorithms
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    public static class RunUnitExtender
    {
        /// <summary>
        /// Sums hold and ramp seconds over the expanded units, skips infinite cool-down units and
        /// truncates the total to whole seconds. Non-melting units add an overshoot allowance: the
        /// full 11 s for tubes, otherwise half of it unless IsNoOvershoot is set.
        /// </summary>
        public static int GetTotalRunSeconds(IList<RunUnitInfo> units, int samplingChannelCount,bool IsTube=true,bool IsNoOvershoot=false)
        {
            double seconds = 0;
            foreach (var unit in units)
            {
                if (unit.IsInfinite)
                    continue;
                seconds += unit.HoldingSeconds + unit.RampSeconds;

                if (!unit.IsMelting)
                {
                    if (IsTube) seconds += Default.OverTempSeconds;//默认升降温各5.5S
                    else
                    {
                        if(!IsNoOvershoot)  seconds += Default.OverTempSeconds/2.0;
                    }
                }
               
                { 
                    if (unit.IsScan)
                    {
                        // A scan needs 5.5 s per sampled channel, and when hold plus 11 s is
                        // shorter the difference is added. For example, 4 channels need 22 s, so a
                        // 5 s hold adds 22 - 16 = 6 s.
                        double sScanSeconds = (Default.OneChannelScanSeconds * samplingChannelCount);
                        if ((unit.HoldingSeconds + Default.OverTempSeconds) < sScanSeconds)
                            seconds += sScanSeconds - (unit.HoldingSeconds + Default.OverTempSeconds);
                    }
                }
            }

            return (int)seconds;
        }

        private static double GetRealTempRampRate(double rampRate)
        {
            // A rate of 0 or above the 2.5 limit is treated as the maximum rate.
            if (rampRate == 0)
                rampRate = Default.MaxRampRate;
            else if (rampRate > Default.MaxRampRate)
                rampRate = Default.MaxRampRate;

            return rampRate;
        }

        public static IList<RunUnitInfo> Extend(RunProgram program)
        {
            IList<RunUnitInfo> units = new List<RunUnitInfo>();

            //保存上一阶段&步骤产生的温度
            Dictionary<int, double> lastTemps = new Dictionary<int, double>();

            // The first unit ramps from Default.StartTemp, 25.
            var lastUnitInfo = new RunUnitInfo { TargetTemp = Default.StartTemp };

            for (short stageIndex = 0; stageIndex < program.Stages.Count; stageIndex++)
            {
                var stage = program.Stages[stageIndex];
                if (stage.StageType == RunStageType.SegmentExpand ||
                    stage.StageType == RunStageType.SegmentNormal)
                {
                    for (short cycleIndex = 0; cycleIndex < stage.CycleCount; cycleIndex++)
                    {
                        for (short stepIndex = 0; stepIndex < stage.Steps.Count; stepIndex++)
                        {
                            var step = stage.Steps[stepIndex];
                            var unitInfo = new RunUnitInfo
                            {
                                Stage = stageIndex,
                                Cycle = cycleIndex,
                                Step = stepIndex,
                                StartTemp = lastUnitInfo.TargetTemp,
                                HoldingSeconds = step.HoldingSeconds,
                                IsScan = step.IsScan,
                            };

                            // Packs stage and step into one key, the stage shifted 8 bits plus the
                            // step, which stays distinct while step indices are below 256;
                            // lastTemps holds the target this step reached in its previous cycle.
                            int key = (unitInfo.Stage << 8) + unitInfo.Step;
                            // Extension applies only when the extension target, the extension
                            // begin cycle and the step temperature all have values.
                            CalcUnitTempAndRampTime(unitInfo, step, lastTemps.ContainsKey(key) ? lastTemps[key] : 0d,
                                step.ExtionTargetTemp.HasValue && step.ExtionBeginCycle.HasValue && step.StepTemp.HasValue);

                            lastTemps[key] = unitInfo.TargetTemp;
                            units.Add(unitInfo);

                            // Chaining through lastUnitInfo makes each unit start where the
                            // previous unit ended, across stages too.
                            lastUnitInfo = unitInfo;
                        }
                    }
                }
                else if (stage.StageType == RunStageType.Dissociation)
                {
                    for (short stepIndex = 0; stepIndex < stage.Steps.Count; stepIndex++)
                    {
                        var step = stage.Steps[stepIndex];
                        var unitInfo = new RunUnitInfo
                        {
                            Stage = stageIndex,
                            Cycle = 0,
                            Step = stepIndex,
                            StartTemp = lastUnitInfo.TargetTemp,
                            HoldingSeconds = step.HoldingSeconds,
                            IsScan = step.IsScan,
                        };

                        int key = (unitInfo.Stage << 8) + unitInfo.Step;
                        if (step.IsDissociation)
                        {
                            var startTemp = lastUnitInfo == null ? Default.StartTemp : lastUnitInfo.TargetTemp;
                            // The number of melt increments is the span divided by the step, plus
                            // one, rounded up when the leftover exceeds 0.01 degrees. From 60 to
                            // 95 in 0.5 steps this gives 71 units; with 0.3 steps, 117.67 becomes
                            // 118.
                            var cycleCount = Math.Abs(step.TargetTemp - startTemp) / step.StepTemp.Value + 1;
                            var intCount = (int)cycleCount;
                            if (((double)step.StepTemp.Value * (cycleCount - intCount)) > 0.01)
                            {
                                intCount++;
                            }
                            var unitStep = step.DeepClone();
                            unitStep.TargetTemp = startTemp;
                            var temp = startTemp;
                            for (short cycleIndex = 0; cycleIndex < intCount; cycleIndex++)
                            {
                                // Each increment gets its own MemberwiseClone copy, which is
                                // independent because every RunUnitInfo property is a value type;
                                // its hold time comes from the stage, not the step.
                                unitInfo = unitInfo.DeepClone();
                                unitInfo.HoldingSeconds = stage.StepHoldingSeconds;
                                unitInfo.StartTemp = temp;
                                unitInfo.Cycle = cycleIndex;
                                // IsMelting has to be set before CalcUnitTempAndRampTime so that
                                // the extra 5 s of ramp is applied.
                                unitInfo.IsMelting = true;
                                // The target moves one step per unit toward step.TargetTemp and is
                                // clamped there, so for 60 to 95 the targets run 60.5, 61 ... 95,
                                // and the last unit holds at 95.
                                if (step.TargetTemp > startTemp)
                                {
                                    unitStep.TargetTemp += step.StepTemp.Value;
                                    if (unitStep.TargetTemp > step.TargetTemp)
                                        unitStep.TargetTemp = step.TargetTemp;
                                }
                                else
                                {
                                    unitStep.TargetTemp -= step.StepTemp.Value;
                                    if (unitStep.TargetTemp < step.TargetTemp)
                                        unitStep.TargetTemp = step.TargetTemp;
                                }
                                CalcUnitTempAndRampTime(unitInfo, unitStep, temp, false);
                                units.Add(unitInfo);
                                temp = unitStep.TargetTemp;
                            }
                        }
                        else
                        {
                            CalcUnitTempAndRampTime(unitInfo, step, lastTemps.ContainsKey(key) ? lastTemps[key] : 0d, false);
                            units.Add(unitInfo);
                        }

                        // After a melt loop unitInfo is the last increment, so the next stage
                        // starts from its target.
                        lastTemps[key] = unitInfo.TargetTemp;
                        lastUnitInfo = unitInfo;
                    }
                }
                else if (stage.StageType == RunStageType.CoolDown)
                {
                    // Cool-down uses only its first step and is marked infinite with an
                    // int.MaxValue hold, which GetTotalRunSeconds skips.
                    var step = stage.Steps[0];
                    var unitInfo = new RunUnitInfo
                    {
                        Stage = stageIndex,
                        Cycle = 0,
                        Step = 0,
                        StartTemp = lastUnitInfo.TargetTemp,
                        HoldingSeconds = int.MaxValue,
                        IsScan = false,
                        IsInfinite = true
                    };

                    CalcUnitTempAndRampTime(unitInfo, step, 0d, false);
                    units.Add(unitInfo);
                }            
            }

            return units;
        }

        private static void CalcUnitTempAndRampTime(RunUnitInfo unitInfo, RunStep step, double lastTemp, bool hasExtion)
        {
            unitInfo.TargetTemp = step.TargetTemp;
            if (hasExtion)
            {
                int currCycle = unitInfo.Cycle;
                // After the extension begin cycle, and until the previous cycle has reached the
                // extension target, the target grows by StepTemp for each cycle past the begin
                // cycle and is clamped at the extension target in the direction of travel. With
                // base 60, begin 5, step 0.5 and extension 65, cycle 6 gives 60.5, cycle 15
                // reaches 65, and from cycle 16 on the previous 65 is kept.
                if(currCycle > step.ExtionBeginCycle && lastTemp != step.ExtionTargetTemp.Value)
                {
                    //第一次进入延伸的时候...
                    unitInfo.TargetTemp = step.TargetTemp + (currCycle - step.ExtionBeginCycle.Value) * step.StepTemp.Value;

                    //延伸的温度： 升温过程中，保证溫度不超过延伸温度
                    if (step.ExtionTargetTemp.Value > lastTemp)
                    {
                        if (unitInfo.TargetTemp > step.ExtionTargetTemp.Value)
                            unitInfo.TargetTemp = step.ExtionTargetTemp.Value;
                    }
                    else//降温过程中，保证溫度不低于延伸温度
                    {
                        if (unitInfo.TargetTemp < step.ExtionTargetTemp.Value)
                            unitInfo.TargetTemp = step.ExtionTargetTemp.Value;
                    }
                }
                else
                {
                    // Otherwise the previous cycle's target is reused when one was recorded
                    // (lastTemp above 0); if none was, the step's own target stays.
                    if (lastTemp > 0)//判断lastTemp是否等于0
                    {
                        unitInfo.TargetTemp = lastTemp;
                    }
                }
            }

            unitInfo.RampRate = GetRealTempRampRate(step.RampRate);

            var absTemp = Math.Abs(unitInfo.StartTemp - unitInfo.TargetTemp);
            // Ramp time is the temperature distance divided by the rate. Melting units get 5 s
            // more, and their rate is recomputed from that time: 0.5 degrees at 2.5 takes 0.2 s,
            // becomes 5.2 s and gives a rate of about 0.096.
            unitInfo.RampSeconds = absTemp / unitInfo.RampRate;
            if (unitInfo.IsMelting)
            {
                unitInfo.RampSeconds += 5;
                unitInfo.RampRate = absTemp / unitInfo.RampSeconds;
            }
        }

        /// <summary>
        /// Timing defaults, all static and shared by every caller: maximum ramp rate, start
        /// temperature, scan seconds per channel and overshoot seconds.
        /// </summary>
        public struct Default
        {
            public static double MaxRampRate = 2.5;
            public static byte StartTemp = 25;
            public static double OneChannelScanSeconds = 5.5;
            public static byte OverTempSeconds = 11;
        }
    }   
    
    /// <summary>
    /// One executed occurrence of a step: its stage, cycle and step indices, temperatures and
    /// timing.
    /// </summary>
    public class RunUnitInfo
    {
        public int Stage { get; set; }
        public int Step { get; set; }
        public int Cycle { get; set; }
        public bool IsScan { get; set; }
        public double StartTemp { get; set; }
        public double TargetTemp { get; set; }
        public int HoldingSeconds { get; set; }
        public double RampRate { get; set; }
        public double RampSeconds { get; set; }
        public bool IsMelting { get; set; }
        public bool IsInfinite { get; set; }

        public RunUnitInfo DeepClone()
        {
            return (RunUnitInfo)MemberwiseClone();
        }

        public override string ToString()
        {
            var s = new StringBuilder();
            s.AppendFormat("Stage={0},", Stage);
            s.AppendFormat("Step={0},", Step);
            s.AppendFormat("Cycle={0},", Cycle);
            s.AppendFormat("IsScan={0},", IsScan);
            s.AppendFormat("StartTemp={0},", StartTemp);
            s.AppendFormat("TargetTemp={0},", TargetTemp);
            s.AppendFormat("RampRate={0:0.##},", RampRate);
            s.AppendFormat("HoldingSeconds={0:0.##},", HoldingSeconds);
            s.AppendFormat("RampSeconds={0:0.##},", RampSeconds);
            s.AppendFormat("IsMelting={0},", IsMelting);
            s.AppendFormat("IsInfinite={0}", IsInfinite);
            return s.ToString();
        }
    }
}
