/*
 * Computes a fluorescence proportion for each well from a standard-curve experiment and saves the
 * result as a calibration file named by the instrument serial number. Save checks for quantitative
 * results and works on a deep clone, so the caller's experiment is not changed. It clears the
 * clone's proportion calibration and re-analyzes it with default settings. FindWellAssays then
 * picks one dye whose Standard task is usable in every well, and that dye's channel decides which
 * intensity curves are sampled. Every failed check logs a warning and throws ApplicationException
 * with the same localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services
{
    public static class AmplificationEfficiencyHelper
    {
        /// <summary>
        /// Created on first use by the Logger getter and then reused.
        /// </summary>
        private static ILogger _logger;
        private static ILogger Logger
        {
            get
            {
                if (_logger == null) _logger = LogManager.GetCurrentClassLogger();
                return _logger;
            }
        }

        public static void Save(Experiment exper)
        {
            if (!exper.HasQuanResult())
            {
                Logger.Warn("No quantitative results");
                throw new ApplicationException(I18nHelper.GetMessage("AmplificationEfficiency.InvalidExperiment"));
            }

            Experiment newExper = exper.DeepClone();
            // Cleared before re-analysis, so the new Ct values and intensities do not include an
            // existing proportion correction.
            newExper.Calibration.FlrProportion = null;
            newExper.Analysis.Setting = AnalysisHelper.CreateDefaultAnalysisSetting(newExper);

            //采用默认校正参数重新分析
            ServiceHelper.GetAnalysisService().Analyze(newExper);

            //从Wells中查找Standard Task
            var dyeAssayKVPair = FindWellAssays(newExper);
            //计算应该标定的通道
            byte channelIndex = dyeAssayKVPair.Values.First().ChannelIndex;
            var ctResults = newExper.Analysis.Result.WcResults.Where(x => x.ChannelIndex == channelIndex).
                OrderBy(x => x.WellIndex).ToArray();
            double maxCt = ctResults.Max(x => x.Ct);
            //修正Ct的估计值
            int first = (int)(maxCt - 3);

            double[] intensities = new double[newExper.GetWellCount()];
            for (int iTube = 0; iTube < newExper.GetWellCount(); iTube++)
            {
                double[] wellIntensities = newExper.Analysis.CtData.GetIntensities(channelIndex, iTube);
                // Rise in intensity over the three cycles that end at the latest Ct found on the
                // plate.
                intensities[iTube] = wellIntensities[first + 3] - wellIntensities[first];
            }
            double maxIntensity = intensities.Max();
            // Each well is scaled against the brightest well and rounded to 3 decimals. For
            // example, 800 / 1000 gives 0.8, and the brightest well always gets 1.
            double[] proportions = intensities.Select(x => Math.Round(x / maxIntensity, 3)).ToArray();

            for (int i = 0; i < proportions.Length; i++)
            {
                // A proportion below 0.1 is logged with a 1-based tube number and reset to 1,
                // which leaves that well unscaled.
                if (proportions[i] < 0.1)
                {
                    Logger.Warn("Proportion of tube {0} is {1}", i + 1, proportions[i]);
                    proportions[i] = 1;
                }
            }
            CaliFlrProportion flrProp = new CaliFlrProportion() { Proportions = proportions };

            StringProperties properties = new StringProperties();
            // A fixed fallback serial number is used when the run recorded none. The serial number
            // picks the target file and is also stored in the file's properties.
            string serialNo = string.IsNullOrEmpty(exper.RunInfo.SerialNo) ? "600000" : exper.RunInfo.SerialNo;

            properties.Set("SerialNo", serialNo);
            AppHelper.ConfigFile.GetFlrProportionFile(serialNo).Save(flrProp, properties);
        }

        /// <summary>
        /// Maps each well to the assay of one dye that appears in a Standard task in every well.
        /// The candidate dyes are tried in the order they are first found, and the first dye that
        /// meets the conditions in all wells is kept.
        /// </summary>
        private static Dictionary<Well, Assay> FindWellAssays(Experiment exper)
        {
            var wellTaskKvPair = exper.Plate.Wells.Select(x => new { Well = x, Tasks = x.FindAssayTasks(y => y.TaskType == AssayTaskType.Standard) }).ToArray();
            // Select keeps one entry per plate well, so this only fails when the plate lists fewer
            // wells than the experiment's well count.
            if (wellTaskKvPair.Length < exper.GetWellCount())
            {
                Logger.Warn("Not enough standard task in all tubes.");
                throw new ApplicationException(I18nHelper.GetMessage("AmplificationEfficiency.InvalidExperiment"));
            }

            string[] dyeNames = wellTaskKvPair.SelectMany(x => x.Tasks.Select(task => task.Assay.DyeName)).Distinct().ToArray();
            Dictionary<Well, Assay> dict = new Dictionary<Well, Assay>();
            double knownConc = -1;
            var wcResults = exper.Analysis.Result.WcResults;

            foreach (string dyeName in dyeNames)
            {
                // Each dye starts from an empty map. Any break below drops that dye, because the
                // map can then no longer reach the full well count.
                dict.Clear();
                foreach (var item in wellTaskKvPair)
                {
                    var assay = item.Tasks.Where(x => x.Assay.DyeName == dyeName).Select(x => x.Assay).FirstOrDefault();
                    if (assay == null) break;
                    var result = wcResults.FirstOrDefault(x => x.WellIndex == item.Well.WellIndex && x.ChannelIndex == assay.ChannelIndex);
                    // A well with no result on the dye's channel, or with a Ct below 3, rules out
                    // the dye.
                    if (result == null || result.Ct < 3) break;
                    AssayTask task = item.Tasks.Where(x => x.Detector == assay.Detector).First();

                    //所有孔的Known Concentration必须与第一个孔相同
                    if (dict.Count > 0)
                    {
                        // The first accepted well sets knownConc, and every later well must give
                        // exactly the same KnownConcentration.
                        if (knownConc != task.KnownConcentration) break;
                    }
                    else
                    {
                        knownConc = item.Tasks.Where(x => x.Detector == assay.Detector).First().KnownConcentration;
                    }

                    dict.Add(item.Well, assay);
                }

                if (dict.Count == exper.GetWellCount()) break;
            }
            // Reached when no dye covered every well. The map may still hold a partial set from
            // the last dye tried.
            if (dict.Count != exper.GetWellCount())
            {
                Logger.Warn("Not found the dye of standard task in all tubes.");
                throw new ApplicationException(I18nHelper.GetMessage("AmplificationEfficiency.InvalidExperiment"));
            }

            return dict;
        }
    }
}
