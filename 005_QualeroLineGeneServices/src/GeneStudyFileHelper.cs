/*
 * Loads and saves gene study files and proposes a default file name. Load rebuilds
 * MergedExperiment from the loaded experiments before returning the study. Save stores the local
 * save time in the study's properties and then writes the file.
 */
using System;
using System.IO;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.Services
{
    public static class GeneStudyFileHelper
    {
        public static GeneStudyInfo Load(string filePath)
        {
            IModelFile<GeneStudyInfo> modelFile = ModelFileHelper.CreateModelFile<GeneStudyInfo>(filePath);
            // A missing file raises FileNotFoundException with the path as its message.
            if (!modelFile.Exists()) throw new FileNotFoundException(filePath);

            var study = modelFile.Load();
            GeneStudyAnalyzer.MergeExperiments(study);
            return study;
        }

        public static void Save(string filePath, GeneStudyInfo studyInfo)
        {
            IModelFile<GeneStudyInfo> modelFile = ModelFileHelper.CreateModelFile<GeneStudyInfo>(filePath);

            studyInfo.Properties.Set("SaveTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            modelFile.Save(studyInfo);
        }

        /// <summary>
        /// 获取研究文件的名字
        /// </summary>
        public static string GetSaveFileName(GeneStudyInfo studyInfo)
        {
            string fileNameBase = FileHelper.AsFileName(studyInfo.StudyName);
            // Used when the study name gives an empty file name. The extension comes from a
            // localized message.
            if (string.IsNullOrEmpty(fileNameBase)) fileNameBase = "Study_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            return fileNameBase + I18nHelper.GetMessage("StudyFileExt");
        }
    }
}
