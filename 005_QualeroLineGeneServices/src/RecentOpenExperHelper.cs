/*
 * Keeps the recently opened experiments, templates and studies as comma-separated lines in one
 * config file. Each Open overload loads its document first and then calls
 * UpdateRecentOpenExperItems, which reads every record without the well filter, moves the new
 * record to the front, trims the list to MaxRecentOpenExperCount and rewrites the file.
 * GetRecentOpenExperItems stores its argument in the shared static WellCount before loading,
 * because the non-update load shows only records whose stored well count matches it. Records
 * missing a trailing well count are always shown. ClearRecentOpenExperItems edits the raw lines
 * directly instead of going through load and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Impl;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 最近打开的实验文件记录助手类
    /// </summary>
    public static class RecentOpenExperHelper
	{
        /// <summary>
        /// 获取最大的“最近打开的实验”记录数
        /// </summary>
        public static int MaxRecentOpenExperCount = 20;

        /// <summary>
        /// Well-count filter read by LoadRecentOpenExperItems when it is not updating; at its
        /// default 0, records carrying a nonzero well count are hidden.
        /// </summary>
        public static int WellCount = 0;
        /// <summary>
        /// 获取最近打开的实验文件记录列表(最新的记录在前)
        /// </summary>
        public static IEnumerable<RecentOpenExperItem> GetRecentOpenExperItems(int wellCount)
        {
            // Must be set before loading, since the load reads the static field rather than a
            // parameter.
            WellCount = wellCount;
            IList<RecentOpenExperItem> items = LoadRecentOpenExperItems();
            // The file is saved newest first, so taking the first items keeps the most recent
            // ones.
            return items.Take(MaxRecentOpenExperCount).ToArray();
        }

        /// <summary>
        /// 打开指定的实验模板
        /// </summary>
        public static Experiment Open(string category, string name)
        {
            // This full path becomes the record's FilePath, which UpdateRecentOpenExperItems uses
            // to recognise the template when it is opened again.
            string templateFullPath = ExperimentTemplateService.GetTemplateFullPath(category, name);
            var experiment = ServiceHelper.GetExperimentTemplateService().Open(category, name);
            // Recording happens only after Open has returned, so a template that fails to open
            // leaves the list unchanged; unlike the file overloads, a failure while recording is
            // not caught here.
            UpdateRecentOpenExperItems(new RecentOpenExperItem(templateFullPath, category, name, (int)experiment.Plate.PlateType.WellCount));

            return experiment;
        }

        /// <summary>
        /// 打开指定路径的实验文件
        /// </summary>
        public static Experiment Open(string filePath)
        {
            var experiment = ExperimentFileHelper.Load(filePath);

            try
            {
                // Files ending in .tmp are opened but never recorded; any error while recording is
                // logged and swallowed so the loaded experiment is still returned.
                if (!filePath.EndsWith(".tmp"))
                    UpdateRecentOpenExperItems(new RecentOpenExperItem(filePath, (int)experiment.Plate.PlateType.WellCount));
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
            }

            return experiment;
        }

        /// <summary>
        /// 打开指定路径的DNA实验文件
        /// </summary>
        public static GeneStudyInfo OpenStudy(string filePath)
        {
            var study = GeneStudyFileHelper.Load(filePath);

            try
            {
                // The record is built from the path alone, with no well count argument.
                UpdateRecentOpenExperItems(new RecentOpenExperItem(filePath));
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
            }
            return study;
        }
        /// <summary>
        /// 打开最近的实验文件记录
        /// </summary>
        public static Object Open(RecentOpenExperItem experItem)
        {
            // Non-template records go to OpenStudy when the path ends with the localized study
            // extension, otherwise to Open(path); templates reopen by category and name, so the
            // caller gets either an Experiment or a GeneStudyInfo.
            if (!experItem.IsTemplate())
            {
                string studyExt = I18nHelper.GetMessage("StudyFileExt");
                if (experItem.FilePath.EndsWith(studyExt))
                    return OpenStudy(experItem.FilePath);
                else
                    return Open(experItem.FilePath);
            }
            return Open(experItem.TemplateCategory, experItem.TemplateName);
        }

        /// <summary>
        /// Removes every record whose trailing well count equals well, plus every four-field record
        /// without a well count; lines with fewer fields are kept. For example, with well 96 the
        /// line ",,{date},C:\a.exp, 96" is removed, while ",,{date},C:\b.exp, 384" stays.
        /// </summary>
        public static void ClearRecentOpenExperItems(int well)
        {
            string cfgFilePath = GetRecentOpenExperConfigFilePath();
            if (File.Exists(cfgFilePath))
            {
                List<string> list = new List<string>();
                var lines = File.ReadAllLines(cfgFilePath, System.Text.Encoding.UTF8);
                List<int> removeInex = new List<int>();
               
                for (int index = 0; index < lines.Count(); index++)
                {
                    string[] texts = SplitRecord(lines[index]);
                    // Convert.ToInt32 accepts the space the saver writes before the well count.
                    // SplitRecord gives five fields only when the last is numeric.
                    if (texts.Length == 5 && Convert.ToInt32(texts.Last()) == well)
                    {
                        removeInex.Add(index);

                    }
                    else if(texts.Length == 4)
                    {
                        removeInex.Add(index);

                    }    
                }
                // A second pass copies the lines whose indexes were not marked, preserving their
                // order.
                for (int index = 0; index < lines.Count(); index++)
                {
                    if (!removeInex.Contains(index))
                    {
                        list.Add(lines[index]);
                    }
                }
                File.WriteAllLines(cfgFilePath, list.ToArray());
            }

        }
        private static string GetRecentOpenExperConfigFilePath()
        {
            return Path.Combine(AppHelper.Config.GetRecentOpenExperDir(), "recently_opened_experiments.cfg");
        }
        /// <summary>
        /// Splits a record into its fields. The path may contain commas, so only a trailing
        /// numeric field is taken as the well count.
        /// </summary>
        private static string[] SplitRecord(string line)
        {
            // At most four pieces are split, so a path containing commas stays whole in the fourth
            // piece. For ",,{date},C:\a,b.exp, 96" the rest is "C:\a,b.exp, 96"; its last comma is
            // followed by " 96", which parses, so five fields result. Without the count, "b.exp"
            // does not parse and four fields are returned.
            string[] parts = line.Split(new[] { ',' }, 4);
            // Lines with fewer than four fields come back unchanged, and every caller ignores
            // them.
            if (parts.Length < 4) return parts;
            string rest = parts[3];
            int comma = rest.LastIndexOf(',');
            int well;
            if (comma >= 0 && int.TryParse(rest.Substring(comma + 1).Trim(), out well))
                return new[] { parts[0], parts[1], parts[2], rest.Substring(0, comma), rest.Substring(comma + 1) };
            return parts;
        }
        /// <summary>
        /// With isUpdate true the well filter is skipped, so a save after an update keeps records
        /// for other well counts.
        /// </summary>
        private static IList<RecentOpenExperItem> LoadRecentOpenExperItems(bool isUpdate = false)
        {
            var items = new List<RecentOpenExperItem>();

            string cfgFilePath = GetRecentOpenExperConfigFilePath();
            if (!File.Exists(cfgFilePath)) return items;

            string[] lines = File.ReadAllLines(cfgFilePath, System.Text.Encoding.UTF8);
            //微孔为自定义，需求：切换微孔后，只显示与切换后微孔数相同的实验；
            foreach (string line in lines)
            {
                //category, name, openDate, filePath
                string[] texts = SplitRecord(line);
                // Only four-field records (no well count) and five-field records (with one) are
                // used.
                if (!(texts.Length == 5 || texts.Length == 4))
                    continue;
                string category = texts[0].Trim();
                string name = texts[1].Trim();
                DateTime openDate;
                // Records that are skipped here, including those for missing files below, are also
                // dropped from the file by the next update, because the update saves only the
                // loaded items.
                if (!DateTime.TryParse(texts[2].Trim(), out openDate))
                {
                    continue; //INFO:忽略没有打开日期的记录
                }
                string filePath = texts[3].Trim();
                int well = 0;
                if (texts.Length == 5)
                {
                    // Parsing cannot fail here, because SplitRecord produces a fifth field only
                    // when it parsed as an integer.
                    well = Convert.ToInt32(texts[4].Trim());
                    if (!isUpdate)
                    {
                        if (well != WellCount)
                        {
                            continue;
                        }
                    }
                }
                RecentOpenExperItem item = null;
                // An empty category marks a directly opened file; a template record's stored path
                // is empty, so its path is rebuilt from category and name.
                if (category == string.Empty)
                {
                    if (!File.Exists(filePath))
                    {
                        continue; //INFO:忽略不存在的实验文件
                    }
                    item = new RecentOpenExperItem(filePath, well) { OpenDate = openDate };
                    
                }
                else
                {
                    filePath = ExperimentTemplateService.GetTemplateFullPath(category, name);
                    if (!File.Exists(filePath))
                    {
                        continue; //INFO:忽略不存在的实验模板文件
                    }
                    item = new RecentOpenExperItem(filePath, category, name, well) { OpenDate = openDate };

                }
                // When two lines share the exact same path, the earlier one is dropped and the
                // later one is appended, so the later line wins and moves to the end.
                if (items.Any(x => x.FilePath == filePath))
                    items.Remove(items.First(x => x.FilePath == filePath));
                items.Add(item);
                
            }
            return items;
        }
        /// <summary>
        /// Template records are written with an empty path, and the well count is appended after ",
        /// " only when it is nonzero, producing the five-field form that SplitRecord recognises.
        /// </summary>
        private static void SaveRecentOpenExperItems(IList<RecentOpenExperItem> items)
        {
            string cfgFilePath = GetRecentOpenExperConfigFilePath();

            // The old file is deleted first because File.OpenWrite does not truncate an existing
            // file. With a null or empty list, no file is left at all.
            FileHelper.Delete(cfgFilePath);

            if (items != null && items.Count > 0)
            {
                using (FileStream fileStream = File.OpenWrite(cfgFilePath))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream, System.Text.Encoding.UTF8))
                    {
                        foreach (RecentOpenExperItem item in items)
                        {
                            if (string.IsNullOrEmpty(item.TemplateCategory))
                            {
                                //INFO:一条记录形式为{类型}, {名称}, {打开日期}?format=yyyy/MM/dd, {路径}
                                //INFO:当{类型}与{名称}为空时说明是直接打开了实验文件
                                if(item.WellCount==0)
                                    streamWriter.WriteLine(string.Format("{0},{1},{2:yyyy/MM/dd},{3}", string.Empty, string.Empty, item.OpenDate, item.FilePath));
                                else
                                    streamWriter.WriteLine(string.Format("{0},{1},{2:yyyy/MM/dd},{3}, {4}", string.Empty, string.Empty, item.OpenDate, item.FilePath, item.WellCount));
                            }
                            else
                            {
                                //INFO:一条记录形式为{类型}, {名称}, {打开日期}?format=yyyy/MM/dd, {路径}
                                //INFO:打开实验模板时路径位置为空
                                if(item.WellCount==0)
                                    streamWriter.WriteLine(string.Format("{0},{1},{2:yyyy/MM/dd},{3}", item.TemplateCategory, item.TemplateName, item.OpenDate, string.Empty));
                                else
                                    streamWriter.WriteLine(string.Format("{0},{1},{2:yyyy/MM/dd},{3}, {4}", item.TemplateCategory, item.TemplateName, item.OpenDate, string.Empty, item.WellCount));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Matches the path case-insensitively and the category and name exactly. If 20 records are
        /// loaded and the new one is not among them, the list grows to 21 and the oldest is
        /// dropped.
        /// </summary>
        private static void UpdateRecentOpenExperItems(RecentOpenExperItem newItem)
        {
            IList<RecentOpenExperItem> foundItems = LoadRecentOpenExperItems(true);
            // Only the first match is removed; any exact-case duplicates were already collapsed by
            // the load.
            var foundItem = foundItems.FirstOrDefault(x => x.FilePath.ToLower() == newItem.FilePath.ToLower() && x.TemplateCategory == newItem.TemplateCategory && x.TemplateName == newItem.TemplateName);
            if (foundItem != null)
                foundItems.Remove(foundItem);
            foundItems.Insert(0, newItem);

            while (foundItems.Count > MaxRecentOpenExperCount)
                foundItems.RemoveAt(foundItems.Count - 1);

            SaveRecentOpenExperItems(foundItems);
        }
	}
}
