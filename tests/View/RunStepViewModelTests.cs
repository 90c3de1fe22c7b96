namespace Qualero.LineGene.Tests.View
{
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Tests.Services;
    using Qualero.LineGene.View.Controllers.DataProvider;
    using Qualero.LineGene.View.Models.ViewModels;
    using Xunit;

    /// <summary>
    /// The run-program editor shows a step's hold in an mm:ss box (RunStepViewModel.HoldingTime) and
    /// writes back what the box holds; the view model needs no WPF.
    /// </summary>
    [Collection("CalculateConfig")]
    public class RunStepViewModelTests
    {
        [Fact]
        public void HoldingTime_WrittenBackAsShown_KeepsTheInfiniteHoldOfTheCoolDownStage()
        {
            ServicesFixture.EnsureStarted();
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            RunStepViewModel step = UIServiceDataProvider.CreateDefalutRunStage(exper, RunStageType.Infinite).Steps[0];

            step.HoldingTime = step.HoldingTime;

            Assert.Equal(int.MaxValue, step.RunStep.HoldingSeconds);
        }
    }
}
