/*
 * Checks that RunUnitExtender.Extend turns a stage program into a flat list of run units, and that
 * GetTotalRunSeconds totals them. CreateProgram builds one program with four stages: a hold, a
 * two-cycle loop, a melt and a cool-down. Both tests extend that same program.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System.Linq;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;
    using Xunit;

    public class RunUnitExtenderTests
    {
        /// <summary>
        /// Hold 95 °C 60 s; 2 cycles of 95 °C 5 s / 60 °C 20 s (scan); 60 °C 10 s then a melt to
        /// 62 °C in 0.5 °C steps holding 3 s; cool down.
        /// </summary>
        private static RunProgram CreateProgram()
        {
            // The melt stage sets StepHoldingSeconds at stage level, while its scan step carries
            // IsDissociation and StepTemp. Together these describe a stepped melt rather than a
            // single hold.
            var program = new RunProgram();
            var hold = new RunStage(RunStageType.SegmentNormal);
            hold.AddStep(95, 60, false);
            var cycling = new RunStage(RunStageType.SegmentExpand) { CycleCount = 2 };
            cycling.AddStep(95, 5, false);
            cycling.AddStep(60, 20, true);
            var melt = new RunStage(RunStageType.Dissociation) { StepHoldingSeconds = 3 };
            melt.AddStep(60, 10, false);
            var meltStep = melt.AddStep(62, 0, true);
            meltStep.IsDissociation = true;
            meltStep.StepTemp = 0.5;
            var cool = new RunStage(RunStageType.CoolDown);
            cool.AddStep(25, 0, false);
            program.Stages.Add(hold);
            program.Stages.Add(cycling);
            program.Stages.Add(melt);
            program.Stages.Add(cool);
            return program;
        }

        [Fact]
        public void Extend_ExpandsCyclesAndMeltIncrements()
        {
            var units = RunUnitExtender.Extend(CreateProgram());

            // The count of 12 follows from unrolling the stages: the hold gives 1 unit, two cycles
            // of two steps give 4, the melt gives 6 and the cool-down gives 1.
            Assert.Equal(12, units.Count);
            // The melt from 60 to 62 °C in 0.5 °C steps yields 60.5, 61, 61.5 and 62, then 62
            // again, so the end temperature appears twice among the melting units.
            Assert.Equal(new[] { 60.5, 61, 61.5, 62, 62 }, units.Where(x => x.IsMelting).Select(x => x.TargetTemp).ToArray());
            Assert.Equal(28, units[0].RampSeconds, 6);
            // The cool-down step is given 0 seconds, and the last unit comes back marked infinite.
            Assert.True(units.Last().IsInfinite);
        }

        [Theory]
        [InlineData(true, false, 296)]
        [InlineData(false, false, 263)]
        [InlineData(false, true, 230)]
        public void GetTotalRunSeconds_AddsOvershootPerMode(bool isTube, bool isNoOvershoot, int expected)
        {
            var units = RunUnitExtender.Extend(CreateProgram());
            // The expected totals fall by 33 s per row: tube mode gives 296, plate mode 263, and
            // plate mode without overshoot 230.
            Assert.Equal(expected, RunUnitExtender.GetTotalRunSeconds(units, 1, isTube, isNoOvershoot));
        }
    }
}
