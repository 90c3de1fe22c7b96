/*
 * Brings an Experiment loaded from an older file up to the current structure. A static registry
 * holds upgrade actions, each keyed by a file version, kept in ascending order and filled once by
 * the static constructor. Upgrade runs, in that order, each action whose version is greater than
 * the file's version. It then ensures that an experiment with results has an analysis setting and
 * clears the re-analysis flag for non-normal experiments. RelativeExperUpgrader201205 restructures
 * relative-quantification experiments by splitting detectors, moving plate tasks, setting a
 * reference sample and resetting results for re-analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms.Analysis;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.ExperimentEditHelpers;

namespace Qualero.LineGene.Services.ExperFileUpgraders
{
    /// <summary>
    /// 实验文件升级器
    /// 当软件版本升级时，需要修改Experiment数据结构时使用
    /// Version 2.0时间后，Experiment结构依然存在修改的可能性，此类可帮助v2.0之前的文件升级
    /// </summary>
    internal static class ExperFileUpgrader
    {
        #region Private Methods

        /// <summary>
        /// 当其中一个升级器抛出异常时，将不能继续升级，导致实验文件可能无法正常打开！
        /// 如果存在打开异常文件的严重问题，建议修改此处。
        /// </summary>
        public static void Upgrade(Experiment exper, int fileVersion)
        {
            // The comparison is strictly greater-than, so a file already at an action's version
            // skips that action. An exception from any action propagates and stops the remaining
            // ones.
            var upgraders = _upgraders.Where(x => x.FileVersion > fileVersion);
            foreach (var upgrader in upgraders)
                upgrader.Upgrade(exper);

            //Ensure analysis setting is exists!!!
            if (exper.HasResult() && exper.Analysis.Setting == null)
                exper.Analysis.Setting = AnalysisHelper.CreateDefaultAnalysisSetting(exper);

            // Applied after all actions, so it also overrides the re-analysis flag set by actions
            // that requested one.
            if (exper.HasResult() && !ExperimentPurpose.IsNormalExperiment(exper))
                exper.Analysis.IsNeedAnalyzeAgain = false;  //实验目的潜在含义为：是否自动化验，所以不自动化验的实验，清除IsNeedAnalyzeAgain的值
        }

        #endregion

        #region Upgraders Registery

        /// <summary>
        /// Pairs an upgrade action with the version threshold that selects it.
        /// </summary>
        private class UpgraderInfo
        {
            public readonly int FileVersion;
            public readonly Action<Experiment> Upgrade;

            public UpgraderInfo(int fileVersion, Action<Experiment> upgrader)
            {
                FileVersion = fileVersion;
                Upgrade = upgrader;
            }
        }
        /// <summary>
        /// Kept sorted ascending by FileVersion through RegistryUpgrader.
        /// </summary>
        private static List<UpgraderInfo> _upgraders = new List<UpgraderInfo>();

        /// <param name="fileVersion">从哪个文件版本开始，执行此升级程序</param>
        public static void RegistryUpgrader(int fileVersion, Action<Experiment> upgrade)
        {
            // Inserting before the first entry with a strictly larger version keeps the list
            // sorted, and a new entry goes after existing ones of equal version, so same-version
            // actions run in registration order. With 1, 3, 5 registered, adding 3 lands between
            // the existing 3 and 5.
            var upgrader = _upgraders.FirstOrDefault(x => x.FileVersion > fileVersion);
            if (upgrader == null) _upgraders.Add(new UpgraderInfo(fileVersion, upgrade));
            else _upgraders.Insert(_upgraders.IndexOf(upgrader), new UpgraderInfo(fileVersion, upgrade));
        }

        /// <summary>
        /// 实验文件升级器
        /// </summary>
        static ExperFileUpgrader()
        {
            #region 早期化验项数为3个，更改为常量2(基因和内参)
            //20111221  Experiment中，Detector由原来的三个Assay，变成最多两个Assay后
            //                         需要使用此升级程序对以前的实验文件迚行升级处理
            RegistryUpgrader(20111221, delegate(Experiment exper)
            {
                // Indexes 0 and 1 are used without a count check, so each detector of a relative
                // experiment must hold at least two assays here.
                if (exper.Properties.ExperimentType == ExperimentType.Relative)
                {
                    foreach (var detector in exper.Detectors)
                    {
                        detector.Assays[0].Name = AppConsts.GOI;
                        detector.Assays[1].Name = AppConsts.HKG;
                    }
                }
            });
            #endregion

            #region 旧版本测定值不标准，所以在此处重新计算一次
            //20111228  Experiment中，CtScResult.SampleValue由均值，改为中位数
            //                          需要使用此升级程序对以前的实验文件重新计算
            RegistryUpgrader(20111228, delegate(Experiment exper)
            {
                if (exper.HasQuanResult())
                {
                    // The old results are dropped first and recalculated per plate assay only when
                    // no re-analysis is pending; otherwise they stay empty.
                    exper.Analysis.Result.ScResults.Clear();

                    if (!exper.Analysis.IsNeedAnalyzeAgain)
                    {
                        foreach (var assay in exper.GetPlateUsedAssays())
                        {
                            CtScResultHelper.Calculate(exper, assay);
                        }
                    }
                }
            });
            #endregion

            #region 去除理论增益时染料权重不为0的情况(早期系统会出现此现象)
            //20111228  增益那块设置需要去通过以前的实验数据，判定染料是否通道匹配
            RegistryUpgrader(20111228, delegate(Experiment exper)
            {
                // Only experiments that have results and crosstalk correction enabled are touched.
                if (exper.HasResult() && exper.Calibration.CrosstalkEnabled) 
                {
                    //设置染料矩阵中所属通道目标染料的权重为最大增益
                    byte[] maxgains = new byte[AppConsts.ChannelCount];
                    for (var i = 0; i < maxgains.Length; i++)
                    {
                        // Every channel starts at the maximum gain; only the channel a dye belongs
                        // to takes that dye's own coefficient gain.
                        maxgains[i] = (byte)GainSettingConfig.MaxGainNum;
                    }

                    var coes = exper.Calibration.Crosstalk.DyeCoes;
                    foreach (var dye in exper.Dyes)
                    {
                        var coe = coes.FirstOrDefault(x => x.DyeName == dye.Name);
                        // dye.Channel is 1-based: a dye on channel 2 whose coefficient lists gain
                        // g at index 1 sets maxgains[1] to g, and the other entries keep the
                        // maximum. Dyes without a coefficient entry leave their channel at the
                        // maximum.
                        if (coe != null) maxgains[dye.Channel - 1] = coe.Gains[dye.Channel - 1];
                    }

                    foreach (var coe in coes)
                    {
                        // Every coefficient ends up sharing this one array, so a later change to
                        // one coefficient's Gains shows up in all of them.
                        coe.Gains = maxgains; //注意：Gains是以引用方式使用的！
                    }
                }
            });
            #endregion

            #region 去掉以前重复的标准曲线
            //20111230  对于相对定量实验，标准曲线部分求值的问题
            RegistryUpgrader(20111230, delegate(Experiment exper)
            {
                if (exper.Properties.ExperimentType == ExperimentType.Relative
                    && exper.HasQuanResult()
                    && !exper.Analysis.IsNeedAnalyzeAgain
                    && exper.Analysis.Result.StandardResults.Count > 0)
                {
                    // The standard results are cleared and rebuilt only through the re-analysis
                    // flagged next.
                    exper.Analysis.Result.StandardResults.Clear();
                    exper.Analysis.IsNeedAnalyzeAgain = true;
                }
            });
            #endregion

            //20120521  Experiment中，Detector由原来的两个Assay，变成最多两个Assay后
            //                         需要使用此升级程序对以前的实验文件迚行升级处理
            RegistryUpgrader(20120521, delegate(Experiment exper)
            {
                //绝对不不要修改这里，不然将导致部分文件会出现打不开的情况
                //修改了原来的版本一旦打开就会自动保存，从而修改了文件，导致以后打开老版本时出现异常

                if (exper.Properties.ExperimentType != ExperimentType.Relative) return;
                // Non-relative experiments return before this call, so only relative experiments
                // are restructured.
                RelativeExperUpgrader201205.Upgrade(exper);
            });

            #region 导入标准曲线情况下，需要重新计算
            RegistryUpgrader(20120612, delegate(Experiment exper)
            {
                if (exper.HasQuanResult() && exper.Analysis.Setting != null)
                {
                    // Only experiments whose standard curve uses an imported setting lose their
                    // Ct, ExWc and standard results and are flagged for re-analysis.
                    if (exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting)
                    {
                        exper.Analysis.IsNeedAnalyzeAgain = true;
                        exper.Analysis.Result.ClearCtResult();
                        exper.Analysis.Result.ExWcResults.Clear();
                        exper.Analysis.Result.StandardResults.Clear();
                    }
                }
            });
            #endregion

            #region 绝对定量下，检查测定值，如果有，但为空则重新计算
            RegistryUpgrader(20120618, delegate(Experiment exper)
            {
                if (exper.HasQuanResult() && exper.Analysis.Setting != null && !exper.Analysis.IsNeedAnalyzeAgain)
                {
                    // An empty ScResults list is left as it is; a non-empty one is cleared and
                    // recalculated for every assay in use on the plate.
                    if (exper.Analysis.Result.ScResults.Count == 0) return;
                    exper.Analysis.Result.ScResults.Clear();

                    foreach (var assay in exper.Plate.GetUsedAssays())
                        CtScResultHelper.Calculate(exper, assay);
                }
            });
            #endregion

            #region 初始化熔解曲线分析项设置
            RegistryUpgrader(20120712, delegate(Experiment exper)
            {
                if (exper.HasMeltResult() && exper.Analysis.Setting != null)
                {
                    AnalysisHelper.InitializeDefaultMeltAnalysisSetting(exper.Analysis.Setting.MeltSetting, exper);
                }
            });
            #endregion

            #region 如果没有设置使用的熔解阶段，则当有熔解结果时设置为第一个可分析的阶段
            RegistryUpgrader(20120724, delegate(Experiment exper)
            {
                if (exper.HasMeltResult() && exper.Analysis.Setting != null)
                {
                    if (exper.Analysis.Setting.MeltSetting.UsedStageIndex < 0)
                        exper.Analysis.Setting.MeltSetting.UsedStageIndex = exper.GetCanAnalyzedMeltStageIndexes().First();
                }
            });
            #endregion

            #region 添加负值判定默认设置
            RegistryUpgrader(20120829, delegate(Experiment exper)
            {
                if (!exper.HasQuanResult()) return;
                // The default setting is changed to judge all targets. Its reference concentration
                // is replaced by the report's value when that value parses as a double; an
                // unparsable value keeps the default.
                var setting = NegativeJudgementHelper.GetDefaultSetting();
                setting.Judgement = NegativeJudgementTargets.All;
                if (exper.Report != null && exper.Report.Setting != null && exper.Report.Setting.Properties.Get(KnownColumns.ReferenceConcentration) != null)
                {
                    string value = exper.Report.Setting.Properties.Get(KnownColumns.ReferenceConcentration);
                    double temp = 0;
                    if (Double.TryParse(value, out temp))
                        setting.ReferenceConcentration = temp;
                }
                // Stored on AnalysisSetting2, not on Analysis.Setting.
                exper.AnalysisSetting2.DefaultNegativeJudgementSetting = setting;
            });
            #endregion
        }

        #endregion
    }

    /// <summary>
    /// Restructures a relative-quantification experiment whose detectors carry an "HKG" assay as
    /// their second assay. That assay moves to a new endogenous-control detector, and the plate
    /// tasks are split to match. Wells marked StdRQ become reference-sample wells, and existing
    /// results give way to a pending re-analysis with default settings.
    /// </summary>
    internal static class RelativeExperUpgrader201205
    {
        public static void Upgrade(Experiment exper)
        {
            //一个Detetor可能包含HKG!!!这样的话会导致内参金属也无法得到正确的化验项，这是不允许的
            List<Detector> newDetectors = new List<Detector>();
            foreach (var detector in exper.Detectors)
            {
                // Only detectors with exactly two assays, the second named "HKG", are split; a
                // detector named D yields a new detector named D + "HKG" that owns the moved
                // assay.
                if (detector.Assays.Count == 2 && detector.Assays[1].Name == "HKG")
                {
                    var newDetector = new Detector() { Name = detector.Name + detector.Assays[1].Name, IsEndogenousControl = true };
                    var newAssay = detector.Assays[1];
                    detector.Assays.RemoveAt(1);

                    // Both assay names are set to null once each detector holds a single assay.
                    newAssay.Name = null;
                    newDetector.Assays.Add(newAssay);

                    // New detectors are collected and added after the loop, because adding to
                    // exper.Detectors while enumerating it would throw.
                    newDetectors.Add(newDetector);

                    detector.Assays[0].Name = null;
                }
            }
            foreach (var new_detector in newDetectors) exper.Detectors.Add(new_detector);

            // Runs after the detector split, since it compares each assay's detector with its
            // task's detector.
            UpgradePlateForDetectorTask(exper);
            UpgradePlateForReferenceSample(exper);

            #region 有结果时清除结果，并以默认参数重新分析

            // Results are cleared and replaced by a re-analysis with fresh default settings,
            // because the detector and task layout changed.
            if (exper.HasResult())
            {
                exper.Analysis.Result.ClearCtResult();          //清除Ct值最终结果
                exper.Analysis.Result.RqResult.Clear();         //清除相对定量结果
                exper.Analysis.IsNeedAnalyzeAgain = true;       //重新分析
                exper.Analysis.Setting = AnalysisHelper.CreateDefaultAnalysisSetting(exper);    //设置默认参数
            }

            #endregion
        }

        private static void UpgradePlateForDetectorTask(Experiment exper)
        {
            foreach (var well in exper.Plate.Wells)
            {
                //一个Detetor可能包含HKG!!!这样的话会导致内参金属也无法得到正确的化验项，这是不允许的
                //有两个Assay的Task，且Assay所属Detector不一致，说明此Task是内参Task
                var detTasks = well.Tasks.Where(x => x.AssayTasks.Count == 2).ToArray();
                // ToArray takes a snapshot because AddAssayTask changes well.Tasks during the
                // loop.
                foreach (var dt in detTasks)
                {
                    // The assay task whose assay now belongs to another detector is removed and
                    // added again as its own task with the same type and known concentration;
                    // First throws if both assays share the task's detector.
                    var gt = dt.AssayTasks.First(x => x.Assay.Detector != dt.Detector);
                    dt.AssayTasks.Remove(gt);
                    well.Tasks.AddAssayTask(gt.Assay, dt.TaskType, dt.KnownConcentration);
                }
            }
        }

        private static void UpgradePlateForReferenceSample(Experiment exper)
        {
            //101为QS-RC类型检测
            var stdcmpWells = exper.Plate.Wells.Where(x => x.Tasks.Any(y => y.TaskType == AssayTaskType.StdRQ)).ToArray();

            // A well that mixes StdRQ with other task types stops this step with a warning and
            // leaves the plate and reference sample unchanged.
            if (stdcmpWells.Any(x => x.Tasks.Any(y => y.TaskType != AssayTaskType.StdRQ)))
            {
                log.Warn("同一孔中有标准较比和非标准较比化验项，无法升级。");
                return;
            }

            //升级的样本，将样本更改为101时所有孔都是样本ID，这时情况已经固定，不存在多个标准较比的情况
            //非升级的文件，这里为兼容后续版本，可能会存在多个孔都设置为标准较比，
            //这时为避免多修改，如果能找到相同的ID则使用之。
            var sampleIds = stdcmpWells.Select(x => x.SampleId).Distinct().ToArray(); //如果去重后已经小于2个了，那么将只存在一个ID

            bool needNewSample = true; //升级的实验时为true
            // An existing sample id is reused only when all StdRQ wells share one non-empty id
            // that no other well uses; otherwise a new sample is created from "REF.".
            if (sampleIds.Length == 1 && !string.IsNullOrEmpty(sampleIds[0]))
            {
                if (!exper.Plate.Wells.Where(x => !stdcmpWells.Contains(x)).Any(x => x.SampleId == sampleIds[0]))
                    needNewSample = false;
            }

            if (needNewSample)
            {
                var sample = ExperimentEditor.CreateSample(exper, "REF.");
                exper.Samples.Add(sample);
                // The id is written both to the properties under "ReferenceSampleId" and through
                // SetReferenceSampleId.
                exper.Properties.Properties.Set("ReferenceSampleId", sample.SampleId);
                exper.SetReferenceSampleId(sample.SampleId);
            }
            else
            {
                exper.Properties.Properties.Set("ReferenceSampleId", sampleIds[0]);
                exper.SetReferenceSampleId(sampleIds[0]);
            }

            // Every assay task in these wells loses its StdRQ type, and each well is reassigned to
            // the reference sample, so the wells become ordinary wells of that sample.
            foreach (var well in stdcmpWells)
            {
                foreach (var detTask in well.Tasks)
                    foreach (var gTask in detTask.AssayTasks)
                        gTask.TaskType = AssayTaskType.Unkonw;

                //非101比较类型的Task，全部转为样本
                well.SampleId = exper.GetReferenceSampleId();
            }
        }

        #region Private Fields

        /// <summary>
        /// Logger for the warning written when the reference-sample step is skipped.
        /// </summary>
        private static readonly ILogger log = LogManager.Default.GetLogger(typeof(RelativeExperUpgrader201205));

        #endregion
    }
}
