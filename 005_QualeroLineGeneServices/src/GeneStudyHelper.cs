/*
 * Creates new studies and decides whether an experiment may join one. CheckMergeExperiment returns
 * null when the experiment is allowed. Otherwise it returns the ES_ code of the first check that
 * failed, in this order: duplicate file path, wrong experiment type, no quantitative result,
 * analysis out of date, and a detector whose dye differs. For a study that already has
 * experiments, it then compares the used program stages and the Ct algorithm against the first
 * experiment only.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class GeneStudyHelper
    {
        /// <summary>
        /// These codes are the only non-null values that CheckMergeExperiment returns.
        /// </summary>
        public const string ES_AlreadyPresent = "AlreadyPresent";
        public const string ES_NotRelativeExperiment = "NotRelativeExperiment";
        public const string ES_NoGeneExpressionData = "NoGeneExpressionData";
        public const string ES_ProgramNotSame = "ProgramNotSame";
        public const string ES_CtAlgorithmNotSame = "CtAlgorithmNotSame";
        public const string ES_NeedAnalyzeAgain = "NeedAnalyzeAgain";
        public const string ES_DetectorWithDiffDye = "DetectorWithDiffDye";

        public static GeneStudyInfo CreateStudy()
        {
            GeneStudyInfo studyInfo = new GeneStudyInfo();
            studyInfo.StudyName = "Study_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return studyInfo;
        }

        public static string CheckMergeExperiment(GeneStudyInfo studyInfo, Experiment exper, string filePath)
        {
            // Duplicates are judged by file path alone, so the same data under another path passes
            // this check.
            if (studyInfo.Experiments.Any(x => x.FilePath == filePath)) return ES_AlreadyPresent;
            if (exper.Properties.ExperimentType != ExperimentType.GeneExpression)
                return ES_NotRelativeExperiment;
            if (!exper.HasQuanResult()) return ES_NoGeneExpressionData;
            if (exper.Analysis.IsNeedAnalyzeAgain) return ES_NeedAnalyzeAgain;

            //同一个Detector的染料必须相同
            foreach (var exper1 in studyInfo.Experiments)
            {
                foreach (var d1 in exper1.Detectors)
                {
                    var d2 = exper.Detectors.FirstOrDefault(x => x.Name == d1.Name);
                    if (d2 == null) continue;
                    if (!d1.Assays[0].Dye.AreEqual(d2.Assays[0].Dye)) return ES_DetectorWithDiffDye;
                }
            }

            // For an empty study, only the checks above apply.
            if (studyInfo.Experiments.Count > 0)
            {
                StudyExperiment firstExper = studyInfo.Experiments.First();
                // Keeps only the stages whose position is listed in UsedStages. For example, if
                // stages 1 and 2 of three are used, those two are compared in order with the new
                // experiment's used stages.
                var stages1 = firstExper.Program.Stages.Where(x =>
                {
                    int index = firstExper.Program.Stages.IndexOf(x);
                    return firstExper.CtSetting.UsedStages.Contains(index);
                }).ToArray();

                var stages2 = exper.RunInfo.Program.Stages.Where(x =>
                {
                    int index = exper.RunInfo.Program.Stages.IndexOf(x);
                    return exper.Analysis.Setting.CtSetting.UsedStages.Contains(index);
                }).ToArray();
                if (stages1.Length != stages2.Length) return ES_ProgramNotSame;

                for (int i = 0; i < stages1.Length; i++)
                {
                    if (!stages1[i].AreEqual(stages2[i])) return ES_ProgramNotSame;
                }

                // The Ct algorithm is compared by name only.
                if (firstExper.CtSetting.AlgorithmName != exper.Analysis.Setting.CtSetting.AlgorithmName)
                {
                    return ES_CtAlgorithmNotSame;
                }
            }

            return null;
        }
    }
}
