/*
 * Lists and loads experiment templates kept as files in per-category folders under the configured
 * template directory, and saves experiments as templates. Categories are subfolder names, and
 * GetTemplateFullPath builds every template path from category and name for Open, Save and the
 * online listing. Save strips what the chosen ExperTemplateContents flags leave out and stores
 * those flags as the "TemplateContents" property. Open reads that property back to decide which
 * analysis and gain settings go into the new experiment's TemplateSetting. The well-count overload
 * reads a list file instead of scanning folders.
 */
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Qualero.LineGene.Services.Impl
{
    public class ExperimentTemplateService : IExperimentTemplateService
    {
        /// <summary>
        /// Returns the subfolder names of the template directory, sorted by full path, which under
        /// one parent sorts them by name.
        /// </summary>
        public string[] GetTemplateCategries()
        {
            var dir = AppHelper.Config.GetTemplateDir();
            return Directory.GetDirectories(dir)
                .OrderBy(x => x)
                .Select(x => Path.GetFileName(x))
                .ToArray();
        }

        /// <summary>
        /// Walks the categories in sorted order and, inside each, the files matching the localized
        /// template extension, sorted by path, yielding (category, name without extension) pairs;
        /// empty categories add nothing.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetAllTemplates()
        {
            var list = new List<KeyValuePair<string, string>>();

            var dir = AppHelper.Config.GetTemplateDir();
            var templateCategories = GetTemplateCategries();
            var searchPattern = "*" + I18nHelper.GetMessage("PcrFileExt.Template");
            foreach (var templateCategory in templateCategories)
            {
                var templateFiles = Directory.GetFiles(Path.Combine(dir, templateCategory), searchPattern);
                templateFiles = templateFiles.OrderBy(x => x).ToArray();
                foreach (var templateFile in templateFiles)
                {
                    list.Add(new KeyValuePair<string, string>(templateCategory, Path.GetFileNameWithoutExtension(templateFile)));
                }
            }
            return list;
        }

        /// <summary>
        /// A three-field line is always added; a four-field line is kept only when its last field
        /// equals wellCount as text, e.g. "A,B,C,96" is added for 96 and skipped for 48; lines with
        /// any other field count are ignored.
        /// </summary>
        public IEnumerable<RecentOpenExperItem> GetAllTemplates(int wellCount)
        {
            IList<RecentOpenExperItem> list = new List<RecentOpenExperItem>();

            var dir = AppHelper.Config.GetTemplateDir();

            string listDataDir;
            // In pad simple mode the list data sits in the template directory itself; otherwise it
            // is under PCR/template in the config directory.
            if (AppHelper.IsPadSimpleMode)
                listDataDir = AppHelper.Config.GetTemplateDir();
            else
                listDataDir = Path.Combine(Path.Combine(AppHelper.Config.GetConfigDir(), "PCR"), "template");

            var sl = TemplateListFileHelper.GetFileContent(dir, listDataDir);
            if (sl != null && sl.Count > 0)
            {
                foreach (var s in sl)
                {
                    string[] sa = s.Split(',');
                    if (sa.Count() == 3)
                    {
                        // Fields are passed third, first, second, the same order the online
                        // listing uses for path, category and name.
                        RecentOpenExperItem reItem = new RecentOpenExperItem(sa[2], sa[0], sa[1]);
                        list.Add(reItem);
                    }
                    if (sa.Count() == 4)
                    {
                        if (sa[3].Equals(wellCount.ToString()))
                        {
                            RecentOpenExperItem reItem = new RecentOpenExperItem(sa[2], sa[0], sa[1], wellCount);
                            list.Add(reItem);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns an empty list unless connected with user info set; each remote template gets the
        /// local path it would have, its ID and a true flag.
        /// </summary>
        public IEnumerable<RecentOpenExperItem> GetAllTemplatesOnline()
        {
            List<RecentOpenExperItem> resultList = new List<RecentOpenExperItem>();
            if (UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null)
            {
                var list = UpperService.Current.TemplateServProvider.TemplateQuery();
                foreach (var item in list)
                {
                    string cate = item.TemplateCategory;
                    string name = item.TemplateName;
                    int id = item.TemplateID;
                    String path = GetTemplateFullPath(cate, name);
                    resultList.Add(new RecentOpenExperItem(path, cate, name, id, true));
                }
            }
            return resultList;
        }

        public Experiment Open(string category, string name)
        {
            var path = GetTemplateFullPath(category, name);
            var exper = ExperimentFileHelper.Load(path);
            // A new experiment: it has no file yet.
            exper.FileName = null;
            exper.Properties.Name = ExperimentEditHelpers.ExperimentEditor.CreateExperimentName(name);
            exper.TemplateSetting = new ExperTemplateSettingContent();
            exper.TemplateSetting.TemplateCategory = category;
            exper.TemplateSetting.TemplateName = name;

            // A template without a "TemplateContents" property counts as holding targets, samples,
            // plate and program; a stored value is parsed as the flag integer and throws if it is
            // not a number.
            var templateContents = ExperTemplateContents.Target | ExperTemplateContents.Sample
                | ExperTemplateContents.Plate | ExperTemplateContents.Program;
            var s = exper.Properties.Properties.Get("TemplateContents");
            if (!string.IsNullOrEmpty(s))
            {
                templateContents = (ExperTemplateContents)int.Parse(s);
            }
            if (templateContents.HasFlag(ExperTemplateContents.ThresholdAndBaseline))
            {
                // These settings are copied into TemplateSetting before ClearRunAndResult runs
                // below.
                exper.TemplateSetting.AssaySettings = exper.Analysis.Setting.CtSetting.AssaySettings;
            }

            if (templateContents.HasFlag(ExperTemplateContents.Gain))
            {
                exper.TemplateSetting.IsUseTemplateGain = true;
            }
            if (templateContents.HasFlag(ExperTemplateContents.XYThreshold))
            {
                // X and Y thresholds come from the first SNP detector setting only, so this flag
                // needs at least one.
                exper.TemplateSetting.XCtThreshold = exper.Analysis.Setting.SnpSetting.DetectorSettings[0].XCtThreshold;
                exper.TemplateSetting.YCtThreshold = exper.Analysis.Setting.SnpSetting.DetectorSettings[0].YCtThreshold;
            }

            exper.ClearRunAndResult();
            return exper;
        }

        public void Save(string category, string name, Experiment exper, ExperTemplateContents templateContents)
        {
            var path = GetTemplateFullPath(category, name);
            // Everything below is removed from the DeepClone result, which is the object that gets
            // saved.
            exper = exper.DeepClone();

            if (!templateContents.HasFlag(ExperTemplateContents.ThresholdAndBaseline))
            {
                // Without the threshold flag, an SNP experiment whose first detector uses
                // end-point data loses only its result and temperatures; any other experiment goes
                // through ClearRunAndResult.
                if (exper.Analysis.Setting != null && exper.Properties.ExperimentType == ExperimentType.Snp
                    && exper.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.EndPoint)
                {
                    exper.Analysis.Result = null;
                    exper.RunInfo.Temps.Clear();
                }
                else
                {
                    exper.ClearRunAndResult();
                }
            }
            else
            {
                // With the threshold flag only the analysis result and recorded temperatures are
                // dropped.
                exper.Analysis.Result = null;
                exper.RunInfo.Temps.Clear();
            }

            // Without the gain flag the gain is reset to a fresh default, and under the "calvetix"
            // theme to the default custom gains.
            if (!templateContents.HasFlag(ExperTemplateContents.Gain))
            {
                exper.Calibration.Gain = new CaliGain();

                if (AppHelper.CurrentTheme.GetThemeName().Equals("calvetix"))
                {
                    exper.Calibration.Gain.GainType = GainType.Custom;
                    exper.Calibration.Gain.Gains = GainHelper.GetDefaultCustomGains();
                }
            }

            if (!templateContents.HasFlag(ExperTemplateContents.Sample))
            {
                exper.Samples.Clear();
            }

            if (!templateContents.HasFlag(ExperTemplateContents.Plate))
            {
                foreach (var well in exper.Plate.Wells)
                {
                    well.Tasks.Clear();
                    well.SampleId = null;
                }
            }
            else if (!templateContents.HasFlag(ExperTemplateContents.Sample))
            {
                // Plate kept but samples dropped: wells keep their tasks but lose sample IDs,
                // since those samples were cleared above.
                foreach (var well in exper.Plate.Wells)
                    well.SampleId = null;
            }

            exper.Properties.Properties.Set("TemplateContents", ((int)templateContents).ToString());
            ExperimentFileHelper.Save(path, exper);
        }

        /// <summary>
        /// Appends the localized template extension unless the lowercased path already ends with
        /// it, so "A" and "A" plus the extension name the same file.
        /// </summary>
        public static string GetTemplateFullPath(string category, string name)
        {
            var dir = AppHelper.Config.GetTemplateDir();
            var filter = I18nHelper.GetMessage("PcrFileExt.Template");
            var path = Path.Combine(Path.Combine(dir, category), name);
            if (!path.ToLower().EndsWith(filter))
                path = path + filter;
            return path;
        }

        public static string GetTemplateCategoryPath(string category)
        {
            var dir = AppHelper.Config.GetTemplateDir();
            var path = Path.Combine(dir, category);
            return path;
        }

    }
}
