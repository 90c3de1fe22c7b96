/*
 * Builds the default analysis settings for an experiment, restores saved settings before analysis,
 * and supplies helpers for grouping amplification stages, comparing plates and importing standard
 * curves. CreateDefaultAnalysisSetting fills the Ct assay settings first. Template values are then
 * laid over them, and AnalysisSetting2 thresholds after that, so the later source wins where both
 * match. The template step also sets the experiment's TemplateSetting to null, so a second call
 * starts from plain defaults. SNP, relative, melt and HRM sections are filled only for the
 * matching experiment type or when melt data exists, and GetCtAnalyzableStages supplies the
 * default UsedStages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 分析设置元素的帮助类
    /// </summary>
    public static class AnalysisHelper
    {
        public static readonly double MaxThresholdWhenNoIntensity = 200;
        #region Analysis Setting 初始化
        /// <summary>
        /// 创建一个缺省的分析设置。
        /// </summary>
        /// <param name="exper">实验对象</param>
        /// <returns>分析设置</returns>
        public static AnalysisSetting CreateDefaultAnalysisSetting(Experiment exper)
        {
            AnalysisSetting result = new AnalysisSetting();
            // SNP setup runs before the template step clears exper.TemplateSetting, which is why
            // it can still copy the template X/Y Ct thresholds.
            if (exper.Properties.ExperimentType == ExperimentType.AbsoluonOrRelativeSnpGenoTyping)
            {
                InitializeDefaultSnpAnalysisSetting(result.SnpSetting, exper);
            }
            // The Ct assay settings built here are the list that both override steps below search,
            // so this call must come before them.
            InitializeDefaultCtAnalysisSetting(result.CtSetting, exper);
            // 使用模板的设置覆盖Ct分析设置
            if (exper.TemplateSetting != null && exper.TemplateSetting.AssaySettings != null)
            {
                // Template values are applied first; ApplyDefaultThresholds then overwrites
                // Threshold and AutomaticThreshold for every entry whose detector name and channel
                // also match in AnalysisSetting2.
                ApplyTemplateAssaySettings(exper, result);
            }
            if (exper.AnalysisSetting2 != null && exper.AnalysisSetting2.AssaySettings != null)
            {
                ApplyDefaultThresholds(exper, result);
            }
            if (exper.Properties.ExperimentType == ExperimentType.Relative)
            {
                InitializeDefaultRelativeAnalysisSetting(result.RqSetting, exper);
            }
            // Melt and HRM setup exclude each other by experiment type, and both need melt results
            // to exist.
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
            {
                InitializeDefaultMeltAnalysisSetting(result.MeltSetting, exper);
            }
            //创建默认的HRM
            if (exper.HasMeltResult() && exper.Properties.ExperimentType == ExperimentType.HRM)
            {
                InitializeDefaultHRMAnalysisSetting(result.HRMSetting,exper);
            }
            return result;
        }
        /// <summary>
        /// 使用默认的阈值
        /// </summary>
        /// <param name="exper"></param>
        /// <param name="setting"></param>
        private static void ApplyDefaultThresholds(Experiment exper, AnalysisSetting setting)
        {
            if (exper.AnalysisSetting2 != null && exper.AnalysisSetting2.AssaySettings != null)
            {
                // Every Ct assay setting is checked against every AnalysisSetting2 entry; a match
                // needs equal detector name and channel index, and if several entries match, the
                // last one's values stay.
                for (int i = 0; i < setting.CtSetting.AssaySettings.Count; i++)
                {
                    for (int k = 0; k < exper.AnalysisSetting2.AssaySettings.Count; k++)
                    {
                        if (setting.CtSetting.AssaySettings[i].DetectorName == exper.AnalysisSetting2.AssaySettings[k].DetectorName
                       && setting.CtSetting.AssaySettings[i].ChannelIndex == exper.AnalysisSetting2.AssaySettings[k].ChannelIndex)
                        {
                            setting.CtSetting.AssaySettings[i].Threshold = exper.AnalysisSetting2.AssaySettings[k].Threshold;
                            setting.CtSetting.AssaySettings[i].AutomaticThreshold = exper.AnalysisSetting2.AssaySettings[k].AutomaticThreshold;
                            setting.CtSetting.AssaySettings[i].ChannelIndex = exper.AnalysisSetting2.AssaySettings[k].ChannelIndex;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 使用模板的基线和阈值 初始化分析设置
        /// </summary>
        /// <param name="exper"></param>
        /// <param name="setting"></param>
        private static void ApplyTemplateAssaySettings(Experiment exper, AnalysisSetting setting)
        {
            if (exper.TemplateSetting != null && exper.TemplateSetting.AssaySettings != null)
            {
                //覆盖前进行缓存引用
                CtAssayAnalysisSettingCollection tplAssaySettings = exper.TemplateSetting.AssaySettings;
                // The template collection was cached on the line above, so it is still available
                // after this reference is cleared.
                exper.TemplateSetting = null;//【重要】清除实验模板设置，为了界面设置时使用实验自身的分析设置进行初始化
                CtAssayAnalysisSettingCollection newAssaySettings = setting.CtSetting.AssaySettings;
                bool needApplyThreshold = true;
                // The template is applied all-or-nothing: counts must be equal and every template
                // entry must match a new entry on detector, dye and assay name. For example, 3
                // template entries against 4 new settings apply nothing.
                if (newAssaySettings.Count == tplAssaySettings.Count)
                {
                #region 如果条目都能对应，那么使用模板设置覆盖
                    // Any(... == null) is true when some template entry has no match, so the
                    // negation is true only when all of them match.
                    needApplyThreshold = !tplAssaySettings.Any(tplAssaySetting => newAssaySettings.FirstOrDefault(x => x.DetectorName == tplAssaySetting.DetectorName && x.Assay.DyeName == tplAssaySetting.Assay.DyeName && x.AssayName == tplAssaySetting.AssayName) == null);
                    #endregion
                }
                else
                {
                    needApplyThreshold = false;
                }
                if (needApplyThreshold)
                {
                    foreach (var tplAssaySetting in tplAssaySettings)
                    {
                        var assaySetting = newAssaySettings.FirstOrDefault(x => x.DetectorName == tplAssaySetting.DetectorName && x.Assay.DyeName == tplAssaySetting.Assay.DyeName && x.AssayName == tplAssaySetting.AssayName);
                        // Only manual template values are carried over; where the template used
                        // automatic threshold or baseline, the defaults stay.
                        if (!tplAssaySetting.AutomaticThreshold)
                        {
                            assaySetting.AutomaticThreshold = false;
                            assaySetting.Threshold = tplAssaySetting.Threshold;
                        }
                        if (!tplAssaySetting.AutomaticBaseline)
                        {
                            assaySetting.AutomaticBaseline = false;
                            assaySetting.BaselineStart = tplAssaySetting.BaselineStart;
                            assaySetting.BaselineEnd = tplAssaySetting.BaselineEnd;
                            // A manual baseline is also copied to each well, so the per-well
                            // baselines agree with the assay baseline.
                            foreach (var wellBaseline in assaySetting.WellSettings)
                            {
                                wellBaseline.AutomaticBaseline = false;
                                wellBaseline.BaselineStart = tplAssaySetting.BaselineStart;
                                wellBaseline.BaselineEnd = tplAssaySetting.BaselineEnd;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// 初始化默认的Ct分析设置
        /// </summary>
        /// <param name="setting">Ct分析设置</param>
        /// <param name="exper">实验对象</param>
        private static void InitializeDefaultCtAnalysisSetting(CtAnalysisSetting setting, Experiment exper)
        {
            string alg = AlgorithmNames.Ct.Linreg;
            // A setting of 2 selects MaxSecondDerivative; 1 or any other value leaves Linreg.
            if (CalculateConfig.CtDefaultAlgorithm == 1)
            {
                alg = AlgorithmNames.Ct.Linreg;
            }
            else if (CalculateConfig.CtDefaultAlgorithm == 2)
            {
                alg = AlgorithmNames.Ct.MaxSecondDerivative;
            }
            setting.AlgorithmName = alg;

            string quanAlg = QuanCurveAlgorithmNames.QuanCurve.AbsoluteFluorescence;
            // A setting of 2 selects RelativeFluorescence; 1 or any other value leaves
            // AbsoluteFluorescence.
            if (CalculateConfig.QuanCurveAlgorithm == 1)
            {
                quanAlg = QuanCurveAlgorithmNames.QuanCurve.AbsoluteFluorescence;
            }
            else if (CalculateConfig.QuanCurveAlgorithm == 2)
            {
                quanAlg = QuanCurveAlgorithmNames.QuanCurve.RelativeFluorescence;
            }
            setting.QuanCurveAlgorithmName = quanAlg;

            setting.IsSCurveFittingEnabled = false;

            //默认使用推荐的阶段分组
            int index;
            // GetCtAnalyzableStages always returns 0 as the suggested index, so this takes the
            // first group after sorting: the lowest starting stage, and among those the shortest
            // group.
            IList<int[]> stageIndexAndCyclesArys = GetCtAnalyzableStages(exper, out index);
            // When no stage run has enough cycles, UsedStages becomes an empty array rather than
            // null.
            if (stageIndexAndCyclesArys.Count == 0)
                setting.UsedStages = new int[0];
            else
                setting.UsedStages = stageIndexAndCyclesArys[index];
            setting.UsedStep = -1; //为了强制初始化UsedStep，所以不能使用默认值（即除非用户再设置，否则始终为-1）

            AnalysisSettingHelper.PrepareCtAssaySettings(setting.AssaySettings, exper); //准备CtAssaySettings
            //默认判阴阳，低于阈值的显示阈值
            setting.IsPCJudge = true;
            setting.IsShowBelowThreshold =true;
        }
        /// <summary>
        /// 初始化默认的SNP分析设置
        /// </summary>
        /// <param name="setting">SNP分析设置</param>
        /// <param name="exper">实验对象</param>
        private static void InitializeDefaultSnpAnalysisSetting(SnpAnalysisSetting setting, Experiment exper)
        {
            // A detector gets a default SNP setting only if some well's task references it.
            IEnumerable<Detector> detectors = exper.Plate.GetUsedDetectors(); //获取使用了的检测通道集合
            foreach (var detector in detectors)
            {
                if (exper.Plate.Wells.Any(well => well.Tasks.Any(task => task.Detector == detector)))
                {
                    setting.DetectorSettings.Add(AnalysisSettingHelper.CreateDefaultSnpDetectorAnalysisSetting(detector.Name));
                }
            }
            if (exper.TemplateSetting != null)
            {
                // The template X/Y Ct thresholds go only to the first detector setting.
                setting.DetectorSettings[0].XCtThreshold = exper.TemplateSetting.XCtThreshold;
                setting.DetectorSettings[0].YCtThreshold = exper.TemplateSetting.YCtThreshold;
            }
        }
        /// <summary>
        /// 初始化默认的相对定量分析设置
        /// </summary>
        /// <param name="setting">相对定量分析设置</param>
        /// <param name="exper">实验对象</param>
        private static void InitializeDefaultRelativeAnalysisSetting(RqAnalysisSetting setting, Experiment exper)
        {
            setting.Algorithm = RqAnalysisAlgorithm.Std;
            // The reference sample comes from the experiment property "ReferenceSampleId", and the
            // endogenous controls are the names of detectors flagged IsEndogenousControl.
            setting.ReferenceSampleId = exper.Properties.Properties.Get("ReferenceSampleId");
            setting.EndogenousControlDetectors = exper.Detectors.Where(x => x.IsEndogenousControl).Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// 初始化融解分析设置。
        /// </summary>
        /// <param name="setting">融解分析设置</param>
        /// <param name="exper">实验对象</param>
        public static void InitializeDefaultMeltAnalysisSetting(MeltAnalysisSetting setting,Experiment exper)
        {
            if (setting.AssaySettings == null)
                setting.AssaySettings = new MeltAssayAnalysisSettingCollection();
            Assay[] curUsedAssays = exper.Plate.GetUsedAssays();//获取使用了的的Assay集合
            //分析设置融解温度的默认值
            double defaultMinTem = 0;
            double defaultMaxTem = 0;
            //计算降温的开始和停止温度
            int stageIndex = 0;
            // stageIndex tracks the position of the current stage so the previous stage can be reached
            // when the scan step is the first step.
            foreach (var stage in exper.Program.Stages)
            {
                // Each melt stage overwrites the range, so the last melt stage in the program
                // decides it. The max is the target temperature of the first scan step, and the
                // min is the step just before it.
                if (stage.StageType == RunStageType.Melt)
                {
                    int i = 0;
                    foreach (var step in stage.Steps[0].Stage.Steps)
                    {
                        if (step.IsScan)
                        {
                            //扫描开始温度
                            defaultMaxTem = step.TargetTemp;
                            break;
                        }
                        i++;
                    }
                    // After the loop, i is the index of the scan step. The decrement points at the
                    // step before it, or at -1 when the scan step comes first; then the previous
                    // stage's last step is used, and for the first stage the min stays 0. If there
                    // is no scan step, i ends on the last step and max stays 0.
                    i--;
                    if(i>=0)
                        defaultMinTem = stage.Steps[0].Stage.Steps[i].TargetTemp;//扫描步骤的前一步温度
                    else if(stageIndex>0)
                        defaultMinTem = exper.Program.Stages[stageIndex-1].Steps.Last().TargetTemp;
                }
                stageIndex++;
            }
            double edgeShrink = 0.5;//温度范围两端各收缩0.5
            // Shrinking applies only when the range is wider than 1 degree. For example, steps at
            // 60 and 95 (scan) give 60..95, which narrows to 60.5..94.5, while 60..60.8 is left as
            // it is.
            if(defaultMaxTem-defaultMinTem>edgeShrink*2)
            {
                defaultMinTem += edgeShrink;
                defaultMaxTem -= edgeShrink;
            }
            // Only entries already in the collection get the computed range and MinTm 50; entries
            // added below keep whatever CreateDefaultMeltAssayAnalysisSetting gives them.
            foreach (var assaySetting in setting.AssaySettings)
            {
                assaySetting.MinTem = defaultMinTem;
                assaySetting.MaxTem = defaultMaxTem;
                assaySetting.NewMinTem = defaultMinTem;
                assaySetting.NewMaxTem = defaultMaxTem;
                assaySetting.MinTm = 50;
            }
            foreach (var assay in curUsedAssays)
            {
                setting.AssaySettings.Add(AnalysisSettingHelper.CreateDefaultMeltAssayAnalysisSetting(assay));
            }
            // First() throws on an empty sequence, so callers need at least one melt stage that
            // can be analysed; the create path checks HasMeltResult first.
            setting.UsedStageIndex = exper.GetCanAnalyzedMeltStageIndexes().First();
        }

        /// <summary>
        /// 初始化HRM分析设置
        /// </summary>
        /// <param name="setting">HRM分析设置</param>
        /// <param name="exper">实验对象</param>
        public static void InitializeDefaultHRMAnalysisSetting(HRMAnalysisSetting setting, Experiment exper)
        {
            if (setting.HRMAssaySettings == null)
                setting.HRMAssaySettings = new HRMAssayAnalysisSettingCollection();
           Assay[] curUsedAssays = exper.Plate.GetUsedAssays();//获取使用了的的Assay集合
            foreach (var assay in curUsedAssays)
            {
                setting.HRMAssaySettings.Add(AnalysisSettingHelper.CreateDefaultHRMAssayAnalysisSetting(assay));
            }
            // As with melt setup, this needs at least one melt stage that can be analysed, or
            // First() throws.
            setting.HRMUsedStageIndex = exper.GetCanAnalyzedMeltStageIndexes().First();
        }
        #endregion


        #region 分析设置参数准备
        /// <summary>
        /// 为分析做的准备工作。还原CtDetectSetting.WellSettings中可以直接使用的元素
        /// </summary>
        /// <param name="exper">实验对象</param>
        public static void PrepareAnalysisSetting(Experiment exper)
        {
            // Each preparation step runs only when its result type exists and the experiment type
            // fits. This mirrors the conditions in CreateDefaultAnalysisSetting, so each step sees
            // only sections that were created.
            if (exper.HasQuanResult())
                AnalysisSettingHelper.PrepareCtAssaySettings(exper.Analysis.Setting.CtSetting.AssaySettings, exper);  //准备CtAssaySettings

            if (exper.HasQuanResult() && exper.Properties.ExperimentType != ExperimentType.AbsoluonOrRelativeSnpGenoTyping)
            {
                // Imported standard curves are re-prepared only when the saved setting says they
                // are in use.
                if (exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting) //如果使用导入的设置
                    AnalysisSettingHelper.PrepeareUsedImportedStdCurves(exper); //准备UsedImportedStdCurves
            }

            if (exper.HasQuanResult() && exper.Properties.ExperimentType == ExperimentType.AbsoluonOrRelativeSnpGenoTyping)
                AnalysisSettingHelper.PrepareSnpDetectorSettings(exper.Analysis.Setting.SnpSetting.DetectorSettings, exper); //准备SnpDetectorSettings
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
                AnalysisSettingHelper.PrepareMeltDetectorSettings(exper.Analysis.Setting.MeltSetting.AssaySettings, exper); //准备MeltDetectorSettings

            // HRM preparation is gated on melt results, like melt preparation.
            if (exper.HasMeltResult() && exper.Properties.ExperimentType == ExperimentType.HRM)
                AnalysisSettingHelper.PrepareHrmDetectorSettings(exper.Analysis.Setting.HRMSetting.HRMAssaySettings, exper); //准备HrmDetectorSettings
        }
        #endregion
        #region 辅助计算的方法
        /// <summary>
        /// 分析出可用于Ct定量分析的阶段
        /// </summary>
        /// <param name="exper">实验对象</param>
        /// <param name="suggestGroupIndex">推荐的分组下标</param>
        /// <returns>按<see cref="CompareIntAaary"/>排序的StageIndexAndCyclesArys，其中StageIndexAndCyclesAry为stageIndex升序排序且为连续的</returns>
        public static IList<int[]> GetCtAnalyzableStages(Experiment exper,out int suggestGroupIndex)
        {
            suggestGroupIndex = 0;
            List<int[]> stageGroups = new List<int[]>();
            List<int[]> stageIndexAndCycles = new List<int[]>();
            // Gives every run of stage sub-ranges whose total cycle count reaches
            // AppConsts.MinSamplingPointCount. For each start, prefixes are tried from longest to
            // shortest; because sums shrink with length, the first failure ends that start. The
            // first stage is then dropped and the rest is tried again. With a minimum of 10, stage
            // 0 with 5 cycles and stage 1 with 40 give [0,1] and [1], but not [0].
            Action endStage = () =>
                {
                    while (stageIndexAndCycles.Count > 0)
                    {
                        int i = stageIndexAndCycles.Count;
                        while (i > 0 && stageIndexAndCycles.Take(i).Sum(x => x[1]) >= AppConsts.MinSamplingPointCount)//最小采样点数
                        {
                            stageGroups.Add(stageIndexAndCycles.Take(i).Select(x => x[0]).ToArray());
                            i--;
                        }
                        stageIndexAndCycles.RemoveAt(0); //缩小分析范围重新计算
                    }
                };
            RunStageCollection stages = exper.RunInfo.Program.Stages;
            // Each raw data record counts as one cycle of its stage; counts build up per stage
            // until a melt stage or the end of the data closes the run.
            foreach (RawFlrData rawData in exper.RawData)
            {
                if (stages[rawData.StageIndex].StageType == RunStageType.Melt)
                {
                    // A melt stage splits the amplification stages into separate runs, so no group
                    // ever spans a melt stage.
                    if (stageIndexAndCycles.Count > 0)
                    {
                        endStage();
                    }
                    continue;
                }
                // If a stage shows up again later in the same run, its existing counter is
                // increased instead of a new entry being added.
                int[] stageIndexAndCyclesArray = stageIndexAndCycles.Where(x => x[0] == rawData.StageIndex).FirstOrDefault();
                if (stageIndexAndCyclesArray == null)
                    stageIndexAndCycles.Add(new int[] { rawData.StageIndex, 1 });
                else
                    stageIndexAndCyclesArray[1]++;
            }
            // Closes the last run, which has no melt stage after it to trigger endStage.
            endStage();

            stageGroups.Sort(CompareIntAaary);
            return stageGroups;
        }
        /// <summary>
        /// 比较两个阶段分组int[]的大小（先比较首个StageIndex，再比较分组长度）
        /// </summary>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <returns></returns>
        public static int CompareIntAaary(int[] i1, int[] i2)
        {
            // Example: [1,2] against [1] gives 2 - 1 = 1, so [1] sorts before [1,2], and [0,…]
            // sorts before both. Both arrays must be non-empty.
            if (i1[0] != i2[0])//stageIndex升序
                return i1[0] - i2[0];
            else //首个stageIndex相同时按分组长度升序
                return i1.Length - i2.Length;
        }
        #endregion

        #region 修改文件帮助类
        /// <summary>
        /// 比较两个Plate中参数是否一样，忽略RenderSetting的属性比较
        /// </summary>
        /// <param name="plate1">Plate</param>
        /// <param name="plate2">Plate</param>
        /// <returns></returns>
        public static bool IsAnalysisParamChanged(Plate plate1, Plate plate2)
        {
            // The static RenderSetting comparer is swapped for one that always returns true, so
            // render differences are ignored during AreEqual, and it is reset to null straight
            // after.
            RenderSetting.EqualsComparer = (x, y) => true;
            bool result = !plate1.AreEqual(plate2);
            RenderSetting.EqualsComparer = null;
            return result;
        }
        #endregion
        /// <summary>
        /// 导入标准曲线
        /// </summary>
        /// <param name="currentExper"></param>
        /// <param name="importedExper"></param>
        /// <param name="importedExperFileName"></param>
        public static void ImportStdCurve(Experiment currentExper, Experiment importedExper, string importedExperFileName)
        {
            //检查导入的实验 是否含有 标准曲线
            var wellHasStdCurves = importedExper.Plate.Wells.Where(x => x.Tasks.Any(task => task.AssayTasks.Any(aTask => aTask.TaskType == AssayTaskType.Standard && aTask.KnownConcentration > 0))).ToArray();
            // The import is rejected unless some well has a Standard task with a positive known
            // concentration and the imported experiment has quantification results.
            if (wellHasStdCurves.Count() == 0 || !importedExper.HasQuanResult())
                throw new ApplicationException(I18nHelper.GetMessage("ImportStandardCurve.CannotNotFundStandardCurves"));

            //检验导入的文件是否 符合相关要求。
            var stdCurveExtractor = new StandardCurveExtractor();
            var ImportedStdCurveAssays = stdCurveExtractor.Extract(importedExper);
            // A null or empty extraction result is rejected with the same message as a missing
            // standard curve.
            if (ImportedStdCurveAssays == null || ImportedStdCurveAssays.Count() == 0)
                throw new ApplicationException(I18nHelper.GetMessage("ImportStandardCurve.CannotNotFundStandardCurves"));

            var importedSetting = currentExper.Analysis.Setting.StdCurveSetting.ImportedSetting;
            // Both lists are cleared so a new import replaces the previous one instead of adding
            // to it.
            importedSetting.UsedAssays.Clear();
            importedSetting.ImportedAssays.Clear();
            foreach (var ass in ImportedStdCurveAssays)
                importedSetting.ImportedAssays.Add(ass);
            // The flag is set before Prepare and Suggest run, and both work on the newly filled
            // ImportedAssays.
            currentExper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting = true;
            AnalysisSettingHelper.PrepeareUsedImportedStdCurves(currentExper);
            AnalysisSettingHelper.SuggestUsedImportedStdCurves(currentExper);
            importedSetting.ExperimentName = importedExper.Properties.Name;
            // Only the file name is stored, without its directory.
            importedSetting.FileName = System.IO.Path.GetFileName(importedExperFileName);
        }
    }
}
