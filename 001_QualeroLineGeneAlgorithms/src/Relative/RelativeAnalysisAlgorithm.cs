/*
 * Computes relative quantities for each unknown sample and each non-control detector, using either
 * delta-delta-Ct or standard-curve concentrations, from the replicate summaries held in a context.
 * Execute clears the result, picks the endogenous controls, gathers the distinct unknown sample
 * ids and the interval factor, then runs one method per target detector. Each method first builds
 * per-sample normalised values and then relates them to the reference sample's value. If the
 * reference sample lacks data for a target, that target gets no rows. The interval factor comes
 * from a bisection search over an approximate normal CDF.
 */
namespace Qualero.LineGene.Algorithms.Relative
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 相对定量: 每个样本的目标检测器先用内参归一化, 再与参照样本比较 (参照样本 RQ = 1).
    /// 输入是 Ct 分析得出的复孔汇总结果 (未知样本任务); 没有 Ct 的样本或目标不出结果.
    /// </summary>
    public class RelativeAnalysisAlgorithm : IAnalysisAlgorithm
    {
        /// <summary>
        /// 在一个实验上分析, 结果写入 exper.Analysis.Result.RqResult.
        /// </summary>
        public void Execute(Experiment exper)
        {
            // Wrapping the experiment in a context lets the same code serve single experiments and
            // gene studies.
            Execute(new RqAnalysisContext(exper));
        }

        /// <summary>
        /// 按 context 的设置分析, 结果写入 context.Result (原有结果先清除).
        /// </summary>
        public void Execute(RqAnalysisContext context)
        {
            // Clearing first means that any early return below leaves the result empty rather than
            // holding old rows.
            context.Result.Clear();
            RqAnalysisSetting setting = context.Setting;
            if (setting == null || string.IsNullOrEmpty(setting.ReferenceSampleId))
                return;

            // Detectors without assays are dropped, since FindScResult reads Assays[0].
            Detector[] detectors = context.Detectors.Where(x => x.Assays.Count > 0).ToArray();
            Detector[] controls = GetEndogenousControls(setting, detectors);
            // Without a control nothing can be normalised, so the result stays empty.
            if (controls.Length == 0)
                return;

            string[] sampleIds = context.ScResults
                .Where(x => x.TaskType == AssayTaskType.Unknown && !string.IsNullOrEmpty(x.SampleId))
                .Select(x => x.SampleId)
                .Distinct()
                .ToArray();
            double factor = GetIntervalFactor(setting);

            // Every non-control detector is a target. Controls get no RQ rows of their own.
            foreach (Detector target in detectors.Where(x => !controls.Contains(x)))
            {
                if (setting.Algorithm == RqAnalysisAlgorithm.DeltaDeltaCt)
                    AddDeltaDeltaCtResults(context, controls, target, sampleIds, factor);
                else
                    AddStandardCurveResults(context, controls, target, sampleIds, factor);
            }
        }

        /// <summary>
        /// ΔCt = Ct(目标) - Ct(内参), SD = sqrt(SD目标² + SD内参²); ΔΔCt = ΔCt - ΔCt(参照样本);
        /// RQ = 2^-ΔΔCt, 上下限 2^-(ΔΔCt ∓ factor * SD).
        /// 多个内参时内参 Ct 取平均, 其 SD 为 sqrt(ΣSD²) / n.
        /// </summary>
        private static void AddDeltaDeltaCtResults(RqAnalysisContext context, Detector[] controls, Detector target, string[] sampleIds, double factor)
        {
            List<RqSdResult> results = new List<RqSdResult>();
            foreach (string sampleId in sampleIds)
            {
                CtScResult targetResult = FindScResult(context, sampleId, target);
                CtScResult[] controlResults = controls.Select(x => FindScResult(context, sampleId, x)).ToArray();
                if (!HasCt(targetResult) || !controlResults.All(HasCt))
                    continue;

                int n = controlResults.Length;
                // Averages several controls. The variance of a mean of n values is ΣSD²/n².
                // Example: two controls with SD 0.2 and 0.4 give (0.04 + 0.16) / 4 = 0.05.
                double controlCt = controlResults.Average(x => x.CtMean);
                double controlVariance = controlResults.Sum(x => x.CtSD * x.CtSD) / (n * n);
                RqSdResult result = new RqSdResult(sampleId, target.Name);
                result.DeltaCtMean = targetResult.CtMean - controlCt;
                // Target and control spreads add in quadrature. Example: target SD 0.3 with
                // control variance 0.05 gives sqrt(0.09 + 0.05) ≈ 0.374.
                result.DeltaCtSD = Math.Sqrt(targetResult.CtSD * targetResult.CtSD + controlVariance);
                results.Add(result);
            }

            RqSdResult reference = results.FirstOrDefault(x => x.SampleId == context.Setting.ReferenceSampleId);
            // With no reference row there is nothing to compare against, so none of this target's
            // rows are stored.
            if (reference == null)
                return;

            double referenceDeltaCt = reference.DeltaCtMean;
            foreach (RqSdResult result in results)
            {
                result.DeltaDeltaCt = result.DeltaCtMean - referenceDeltaCt;
                result.Avg = Math.Pow(2, -result.DeltaDeltaCt);
                // A larger ΔΔCt means less product, so subtracting the SD term gives the upper
                // bound. Example: ΔΔCt 1, SD 0.5, factor 1 give RQ 0.5, Max 2^-0.5 ≈ 0.707 and Min
                // 2^-1.5 ≈ 0.354.
                result.Max = Math.Pow(2, -(result.DeltaDeltaCt - factor * result.DeltaCtSD));
                result.Min = Math.Pow(2, -(result.DeltaDeltaCt + factor * result.DeltaCtSD));
            }
            context.Result.SdResults.AddRange(results);
        }

        /// <summary>
        /// 归一化量 = 浓度(目标) / 浓度(内参), 除以参照样本的归一化量; 变异系数 CV = sqrt(CV目标² + CV内参²),
        /// SD = 归一化量 * CV (参照样本的比值当作常数). RQ = 归一化量, 上下限 RQ ± factor * SD (下限不小于 0).
        /// 多个内参时内参浓度取几何平均, 其 CV 为 sqrt(ΣCV²) / n.
        /// </summary>
        private static void AddStandardCurveResults(RqAnalysisContext context, Detector[] controls, Detector target, string[] sampleIds, double factor)
        {
            List<RqSdResult> results = new List<RqSdResult>();
            foreach (string sampleId in sampleIds)
            {
                CtScResult targetResult = FindScResult(context, sampleId, target);
                CtScResult[] controlResults = controls.Select(x => FindScResult(context, sampleId, x)).ToArray();
                if (!HasQuantity(targetResult) || !controlResults.All(HasQuantity))
                    continue;

                int n = controlResults.Length;
                // Takes the geometric mean as the exponential of the mean of logs. HasQuantity has
                // already required positive concentrations, so Log is defined. Example: 4 and 16
                // give 8.
                double controlQuantity = Math.Exp(controlResults.Average(x => Math.Log(x.ConcentrationMean)));
                double controlCv2 = controlResults.Sum(x => Cv(x) * Cv(x)) / (n * n);
                double quantity = targetResult.ConcentrationMean / controlQuantity;
                RqSdResult result = new RqSdResult(sampleId, target.Name);
                result.NormalizedQuantityMean = quantity;
                // Example with one control: quantity 2, target CV 0.1 and control CV 0.05 give SD
                // 2 · sqrt(0.01 + 0.0025) ≈ 0.224.
                result.NormalizedQuantityStdDev = quantity * Math.Sqrt(Cv(targetResult) * Cv(targetResult) + controlCv2);
                results.Add(result);
            }

            RqSdResult reference = results.FirstOrDefault(x => x.SampleId == context.Setting.ReferenceSampleId);
            if (reference == null)
                return;

            double referenceQuantity = reference.NormalizedQuantityMean;
            foreach (RqSdResult result in results)
            {
                // The reference sample ends at exactly 1. Dividing by the reference leaves each CV
                // unchanged.
                result.NormalizedQuantityMean /= referenceQuantity;
                result.NormalizedQuantityStdDev /= referenceQuantity;
                result.Avg = result.NormalizedQuantityMean;
                result.Max = result.Avg + factor * result.NormalizedQuantityStdDev;
                // The lower bound is clipped at 0 because a linear interval can go negative.
                // Example: RQ 0.3, SD 0.2 and factor 2 give Min 0 and Max 0.7.
                result.Min = Math.Max(0, result.Avg - factor * result.NormalizedQuantityStdDev);
            }
            context.Result.SdResults.AddRange(results);
        }

        /// <summary>
        /// 内参: 设置里列出的检测器; 设置未列出时取标为内参的检测器.
        /// </summary>
        private static Detector[] GetEndogenousControls(RqAnalysisSetting setting, Detector[] detectors)
        {
            // When the setting names controls, only those named detectors are used, even if none
            // match, in which case Execute stops. The detector flag is used only when the list is
            // null or empty.
            if (setting.EndogenousControlDetectors != null && setting.EndogenousControlDetectors.Length > 0)
                return detectors.Where(x => setting.IsEndogenousControl(x.Name)).ToArray();
            return detectors.Where(x => x.IsEndogenousControl).ToArray();
        }

        /// <summary>
        /// 样本在检测器第一个检测上的未知样本汇总结果.
        /// </summary>
        private static CtScResult FindScResult(RqAnalysisContext context, string sampleId, Detector detector)
        {
            // Only the first assay's channel is looked at.
            int channelIndex = detector.Assays[0].ChannelIndex;
            return context.ScResults.FirstOrDefault(x => x.SampleId == sampleId && x.DetectorName == detector.Name
                && x.ChannelIndex == channelIndex && x.TaskType == AssayTaskType.Unknown);
        }

        private static bool HasCt(CtScResult scResult)
        {
            // A Ct of 0 or below counts as no Ct.
            return scResult != null && scResult.CtMean > 0;
        }

        private static bool HasQuantity(CtScResult scResult)
        {
            return HasCt(scResult) && scResult.ConcentrationMean > 0;
        }

        /// <summary>
        /// Called only after HasQuantity, so ConcentrationMean is positive here.
        /// </summary>
        private static double Cv(CtScResult scResult)
        {
            return scResult.ConcentrationSD / scResult.ConcentrationMean;
        }

        /// <summary>
        /// 上下限取几倍 SD: 置信水平 (双侧, 正态分布) 优先, 其次标准差倍数, 都未设时为 1.
        /// </summary>
        private static double GetIntervalFactor(RqAnalysisSetting setting)
        {
            // A two-sided level L maps to the quantile at 0.5 + L/200. Example: 95 gives p = 0.975
            // and a factor near 1.96. Levels of 0 or less, or 100 or more, fall through to the
            // next option.
            if (setting.ConfidenceLevel > 0 && setting.ConfidenceLevel < 100)
                return NormalQuantile(0.5 + setting.ConfidenceLevel / 200);
            if (setting.StandardDeviations > 0)
                return setting.StandardDeviations;
            return 1;
        }

        /// <summary>
        /// 标准正态分布的分位数 (p 在 0.5 与 1 之间), 二分求解.
        /// </summary>
        private static double NormalQuantile(double p)
        {
            // Searches on [0, 10]. Sixty halvings shrink the interval to 10/2^60, far below the
            // CDF approximation's error.
            double low = 0;
            double high = 10;
            for (int i = 0; i < 60; i++)
            {
                double mid = (low + high) / 2;
                if (NormalCdf(mid) < p)
                    low = mid;
                else
                    high = mid;
            }
            return (low + high) / 2;
        }

        /// <summary>
        /// 标准正态分布函数, 误差函数用 Abramowitz-Stegun 7.1.26 近似 (误差小于 1.5e-7).
        /// </summary>
        private static double NormalCdf(double z)
        {
            // Evaluates erf on |z|/√2 and mirrors the result for negative z, since the polynomial
            // form covers non-negative arguments.
            double x = Math.Abs(z) / Math.Sqrt(2);
            double t = 1 / (1 + 0.3275911 * x);
            double erf = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
            return z >= 0 ? 0.5 * (1 + erf) : 0.5 * (1 - erf);
        }
    }
}
