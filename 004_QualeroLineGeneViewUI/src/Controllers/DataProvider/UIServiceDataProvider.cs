using System.Collections.Generic;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.Controllers.DataProvider
{
    /// <summary>
    /// The calls of the views into the services: experiments and templates, analysis, run
    /// program parts.
    /// </summary>
    public static class UIServiceDataProvider
    {
        public static Experiment GetNewExperiment(ExperimentType experType, PlateType plateType)
        {
            return ExperimentEditor.CreateExperiment(experType, plateType);
        }

        /// <summary>
        /// Opens an experiment file and records it among the recently opened files.
        /// </summary>
        public static Experiment OpenExperiment(string filePath)
        {
            return RecentOpenExperHelper.Open(filePath);
        }

        public static void SaveExperiment(Experiment exper, string filePath)
        {
            ExperimentFileHelper.Save(filePath, exper);
        }

        /// <summary>
        /// Forgets the recently opened files of plates with this well count.
        /// </summary>
        public static void ClearUsedFrequency(int wellCount)
        {
            RecentOpenExperHelper.ClearRecentOpenExperItems(wellCount);
        }

        public static void Analyze(Experiment exper)
        {
            ServiceHelper.GetAnalysisService().Analyze(exper);
        }

        public static IEnumerable<CtAnalysisAlgInfo> GetAlgorithmInfos(Experiment exper)
        {
            return ServiceHelper.GetAnalysisService().GetCtAlgorithmInfos(exper);
        }

        public static string[] GetTemplateCategries()
        {
            return ServiceHelper.GetExperimentTemplateService().GetTemplateCategries();
        }

        public static void SaveTemplate(string category, string name, Experiment exper, ExperTemplateContents contents)
        {
            ServiceHelper.GetExperimentTemplateService().Save(category, name, exper, contents);
        }

        /// <summary>
        /// A new stage of the type with its default steps, for the program editor.
        /// </summary>
        public static RunStageViewModel CreateDefalutRunStage(Experiment exper, RunStageType stageType)
        {
            return new RunStageViewModel(exper.CreateRunStage(stageType));
        }

        /// <summary>
        /// A new step like the given one, for the program editor.
        /// </summary>
        public static RunStepViewModel CreataDefaultRunStep(Experiment exper, RunStep currentStep)
        {
            return new RunStepViewModel(exper.CreateRunStep(currentStep));
        }
    }
}
