/*
 * Brings analysis setting collections into line with the assays and detectors the experiment's
 * plate uses. Each method adds a default setting for anything that has none and leaves existing
 * settings in place; only the imported standard-curve list also loses entries that are no longer
 * used. Ct, melt and HRM settings are matched per assay, and SNP settings per detector name.
 * SuggestUsedImportedStdCurves only changes UsedAssays entries that PrepeareUsedImportedStdCurves
 * has already created, so preparation has to run first. StandardCurveExtractor builds, from an
 * analysed experiment, standard curves grouped by detector and channel, each holding raw
 * intensities and a known concentration.
 */
namespace Qualero.LineGene.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 分析设置的准备: 为板上用到的每个检测 (或检测器) 建立缺少的设置.
    /// </summary>
    public static class AnalysisSettingHelper
    {
        /// <summary>
        /// 为每个用到的检测加入 Ct 设置 (已有的保留, 并关联到检测).
        /// </summary>
        public static void PrepareCtAssaySettings(CtAssayAnalysisSettingCollection settings, Experiment exper)
        {
            // A setting matches only when detector name, channel and assay name all agree, so an
            // assay whose name changes gets a new setting while the old one stays in the
            // collection.
            foreach (Assay assay in exper.Plate.GetUsedAssays())
            {
                CtAssayAnalysisSetting setting = settings.FirstOrDefault(x => x.DetectorName == assay.Detector.Name
                    && x.ChannelIndex == assay.ChannelIndex && x.AssayName == assay.Name);
                if (setting == null)
                {
                    setting = new CtAssayAnalysisSetting
                    {
                        DetectorName = assay.Detector.Name,
                        ChannelIndex = assay.ChannelIndex,
                        AssayName = assay.Name,
                    };
                    settings.Add(setting);
                }
                // Assay is attached on every call, both to settings that already existed and to
                // new ones, so settings found in the collection get their Assay reference here.
                setting.Assay = assay;
            }
        }

        public static SnpDetectorAnalysisSetting CreateDefaultSnpDetectorAnalysisSetting(string detectorName)
        {
            return new SnpDetectorAnalysisSetting { DetectorName = detectorName };
        }

        /// <summary>
        /// 为每个用到的 SNP 检测器加入设置.
        /// </summary>
        public static void PrepareSnpDetectorSettings(SnpDetectorAnalysisSettingCollection settings, Experiment exper)
        {
            foreach (Detector detector in exper.Plate.GetUsedDetectors())
            {
                // SNP settings are looked up by detector name alone; how Find matches the name is
                // up to the collection.
                if (settings.Find(detector.Name) == null)
                    settings.Add(CreateDefaultSnpDetectorAnalysisSetting(detector.Name));
            }
        }

        public static MeltAssayAnalysisSetting CreateDefaultMeltAssayAnalysisSetting(Assay assay)
        {
            return new MeltAssayAnalysisSetting
            {
                DetectorName = assay.Detector.Name,
                ChannelIndex = assay.ChannelIndex,
                AssayName = assay.Name,
            };
        }

        /// <summary>
        /// 为每个用到的检测加入熔解设置.
        /// </summary>
        public static void PrepareMeltDetectorSettings(MeltAssayAnalysisSettingCollection settings, Experiment exper)
        {
            foreach (Assay assay in exper.Plate.GetUsedAssays())
            {
                // The lookup goes through the collection's Find with the experiment type, so which
                // existing setting counts as a match depends on that method rather than on this
                // loop.
                if (settings.Find(assay, exper.Properties.ExperimentType) == null)
                    settings.Add(CreateDefaultMeltAssayAnalysisSetting(assay));
            }
        }

        public static HRMAssayAnalysisSetting CreateDefaultHRMAssayAnalysisSetting(Assay assay)
        {
            // Unlike the melt default, this one also sets Assay, because
            // PrepareHrmDetectorSettings does not attach it after adding.
            return new HRMAssayAnalysisSetting
            {
                DetectorName = assay.Detector.Name,
                ChannelIndex = assay.ChannelIndex,
                AssayName = assay.Name,
                Assay = assay,
            };
        }

        /// <summary>
        /// 为每个用到的检测加入 HRM 设置.
        /// </summary>
        public static void PrepareHrmDetectorSettings(HRMAssayAnalysisSettingCollection settings, Experiment exper)
        {
            foreach (Assay assay in exper.Plate.GetUsedAssays())
            {
                // Matching ignores the assay name, so two assays on the same detector and channel
                // share one HRM setting, and the first of them to be seen creates it.
                if (!settings.Any(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex))
                    settings.Add(CreateDefaultHRMAssayAnalysisSetting(assay));
            }
        }

        /// <summary>
        /// 本实验用到的每个检测 (检测器、通道与名称) 一个使用设置, 新加的不使用导入检测; 不再用到的检测的设置去掉.
        /// </summary>
        public static void PrepeareUsedImportedStdCurves(Experiment exper)
        {
            ImportedStdCurveSetting imported = exper.Analysis.Setting.StdCurveSetting.ImportedSetting;
            Assay[] assays = exper.Plate.GetUsedAssays();
            // Removal runs first, so the add loop below only has to check entries for assays still
            // in use. An entry survives only if its detector name, channel and assay name all
            // match a used assay.
            imported.UsedAssays.RemoveAll(x => !assays.Any(a => IsUsedAssayOf(x, a)));
            // The Where filter is evaluated lazily while Add grows UsedAssays. This is allowed
            // because the sequence being enumerated is the assays array, and each entry added
            // matches only its own assay, so later assays are still tested correctly.
            foreach (Assay assay in assays.Where(a => !imported.UsedAssays.Any(x => IsUsedAssayOf(x, a))))
                imported.UsedAssays.Add(new ImportedStdCurveUsedAssay { DetectorName = assay.Detector.Name, ChannelIndex = assay.ChannelIndex, AssayName = assay.Name, ImportedAssayId = -1 });
        }

        /// <summary>
        /// This is the equality both imported standard-curve methods use: detector name, channel
        /// index and assay name must all be equal.
        /// </summary>
        private static bool IsUsedAssayOf(ImportedStdCurveUsedAssay used, Assay assay)
        {
            return used.DetectorName == assay.Detector.Name && used.ChannelIndex == assay.ChannelIndex && used.AssayName == assay.Name;
        }

        /// <summary>
        /// 本实验自己没有标准品的检测, 建议使用导入的同名检测 (检测器与通道).
        /// </summary>
        public static void SuggestUsedImportedStdCurves(Experiment exper)
        {
            ImportedStdCurveSetting imported = exper.Analysis.Setting.StdCurveSetting.ImportedSetting;
            foreach (Assay assay in exper.Plate.GetUsedAssays())
            {
                // Every well is scanned for a standard task of this exact assay object, compared
                // by reference. Assays with standards of their own are skipped and keep whatever
                // imported choice they already have.
                bool hasOwnStandards = exper.Plate.Wells.Any(w => w.FindAssayTasks(t => t.Assay == assay && t.TaskType == AssayTaskType.Standard).Any());
                if (hasOwnStandards)
                    continue;
                foreach (ImportedStdCurveUsedAssay used in imported.UsedAssays.Where(x => IsUsedAssayOf(x, assay)))
                    used.ImportedAssayId = imported.ImportedAssays.FindIndex(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
            }
        }
    }

    /// <summary>
    /// 从分析过的实验取出标准品曲线 (原始荧光与已知浓度), 供其他实验导入.
    /// </summary>
    public class StandardCurveExtractor
    {
        /// <summary>
        /// Returns one entry per detector name and channel, with one curve per standard task, in
        /// the order those pairs are first met while scanning the wells.
        /// </summary>
        public IEnumerable<ImportedStdCurveAssay> Extract(Experiment exper)
        {
            var assays = new List<ImportedStdCurveAssay>();
            int[] usedStages = exper.Analysis.Setting.CtSetting.UsedStages;
            // A null or empty stage list keeps every raw data block; otherwise only blocks whose
            // stage index is listed are kept. Each curve below takes one intensity per kept block,
            // so every curve has flrs.Length points.
            RawFlrData[] flrs = exper.RawData.Where(x => usedStages == null || usedStages.Length == 0 || usedStages.Contains(x.StageIndex)).ToArray();
            foreach (Well well in exper.Plate.Wells.Where(w => !w.Omit))
            {
                // Only standards whose known concentration is above zero contribute; zero or
                // negative concentrations are skipped.
                foreach (AssayTask task in well.FindAssayTasks(t => t.TaskType == AssayTaskType.Standard && t.KnownConcentration > 0))
                {
                    int channel = task.ChannelIndex;
                    ImportedStdCurveAssay assay = assays.FirstOrDefault(x => x.DetectorName == task.Detector.Name && x.ChannelIndex == channel);
                    if (assay == null)
                    {
                        assay = new ImportedStdCurveAssay { DetectorName = task.Detector.Name, ChannelIndex = channel };
                        assays.Add(assay);
                    }
                    // Each kept block is read as Intensities[channel][well index], which gives
                    // this well's trace on the task's channel.
                    assay.Curves.Add(new ImportedStdCurveItem
                    {
                        Concentration = task.KnownConcentration,
                        Intensities = flrs.Select(x => x.Intensities[channel][well.WellIndex]).ToArray(),
                    });
                }
            }
            return assays;
        }
    }
}
