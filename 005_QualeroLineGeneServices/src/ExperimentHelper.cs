/*
 * Extension methods on experiments and Ct analysis settings. Edit permissions come from looking up
 * the chosen algorithm's info by name. A reference-dye detector is built lazily, cached on the
 * experiment, and rebuilt when the passive reference dye changes. Imported standard pseudo-wells
 * for one assay and concentration are summarized into a Ct result.
 */
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 实验帮助类
    /// </summary>
    public static class ExperimentHelper
    {
        public static bool CanEditBaseline(this CtAnalysisSetting analysisSetting)
        {
            // An algorithm name with no matching info gives false instead of failing.
            var info = AlgorithmManager.Analysis.GetCtAlgorithmInfos().FirstOrDefault(x => x.Name == analysisSetting.AlgorithmName);
            return info != null && info.CanEditBaseline;
        }

        public static bool CanEditThreshold(this CtAnalysisSetting analysisSetting)
        {
            // Same lookup as CanEditBaseline; an unknown name means the threshold cannot be
            // edited.
            var info = AlgorithmManager.Analysis.GetCtAlgorithmInfos().FirstOrDefault(x => x.Name == analysisSetting.AlgorithmName);
            return info != null && info.CanEditThreshold;
        }

        /// <summary>
        /// 返回当前实验的参考染料检测器
        /// </summary>
        /// <param name="exper"></param>
        public static Detector GetReferenceDyeDetector(this Experiment exper)
        {
			// 参考染料有变更，重建检测器
			if (exper.ReferenceDyeDetector != null && exper.ReferenceDyeDetector.Assays[0].DyeName != exper.Properties.PassiveReferenceDyeName)
				exper.ReferenceDyeDetector = null;

            // 一次性创建
            if (exper.ReferenceDyeDetector == null)
            {
                // A detector is built only when a passive reference dye name is set; otherwise
                // null is cached and returned.
                if (!string.IsNullOrEmpty(exper.Properties.PassiveReferenceDyeName))
                {
                    exper.ReferenceDyeDetector = new Detector
                    {
                        Name = I18nHelper.GetMessage("TargetName.ReferenceDye"),
                        Assays = {
                            new Assay {
                                // First throws if no dye in exper.Dyes has that name.
                                Dye = exper.Dyes.First(x => x.Name == exper.Properties.PassiveReferenceDyeName)
                            }
                        }
                    };
                    // The detector always holds exactly one assay, which the dye-change check
                    // above relies on when it reads Assays[0].
                    exper.ReferenceDyeDetector.Assays[0].RenderSetting.BackColor = Color.Red;
                }
            }
            else
            {
                // Clearing the dye name drops the cached detector, so callers get null.
                if (string.IsNullOrEmpty(exper.Properties.PassiveReferenceDyeName))
                    exper.ReferenceDyeDetector = null;
            }
            // The same cached instance is returned until the dye name changes, so callers share
            // it.
            return exper.ReferenceDyeDetector;
        }

        /// <summary>
        /// 导入的标准曲线中一个检测同一浓度的各标准品伪孔的汇总结果; 没有这样的伪孔时为 null.
        /// </summary>
        public static CtScResult GetStandardCtScResult(this Experiment exper, Assay assay, double knownConcentration)
        {
            // Wells must match the detector name, channel index, Standard task type and the known
            // concentration by exact double equality.
            CtWcResult[] wells = exper.Analysis.Result.ExWcResults
                .Where(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex
                    && x.TaskType == AssayTaskType.Standard && x.KnownConcentration == knownConcentration)
                .ToArray();
            // When no wells match, null is returned and no empty result is calculated.
            if (wells.Length == 0)
                return null;
            // The summary result gets an empty name.
            var scResult = new CtScResult(string.Empty, assay, AssayTaskType.Standard);
            Qualero.LineGene.Algorithms.Commons.CtScResultHelper.Calculate(scResult, wells);
            return scResult;
        }
    }
}
