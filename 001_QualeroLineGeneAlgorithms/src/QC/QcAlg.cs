/*
 * Checks an analysed experiment against each QC rule in the setting and returns one pass or fail
 * record per checked well, standard curve or replicate group. Execute concatenates the per-rule
 * lists in rule order. ExecuteRule reads the Ct analysis result already stored on the experiment
 * and picks, by rule id, which entries to test and which value to compare with the rule's optional
 * minimum and maximum. A rule whose id matches no case yields no records.
 */
namespace Qualero.LineGene.Algorithms.QC
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 质控: 按质控规则检查分析过的实验.
    /// </summary>
    public class QcAlg
    {
        public List<QcRuleResult> Execute(Experiment exper, QcSetting setting)
        {
            return setting.Rules.SelectMany(rule => ExecuteRule(exper, setting, rule)).ToList();
        }

        public List<QcRuleResult> ExecuteRule(Experiment exper, QcSetting setting, QcRule rule)
        {
            AnalysisResult result = exper.Analysis.Result;
            List<QcRuleResult> results = new List<QcRuleResult>();
            switch (rule.RoleId)
            {
                // Negative and water wells pass when they have no Ct (0 or below) or when the Ct
                // lies inside the range. Example: with minimum 35, Ct 0 passes, Ct 38 passes and
                // Ct 30 fails.
                case KnownQcRules.NegativeControl:
                    foreach (var item in GetControlWells(exper, AssayTaskType.Negative, AssayTaskType.Water))
                    {
                        // 没有 Ct 是合格的阴性对照.
                        double ct = item.Ct;
                        results.Add(Create(rule, item, ct, ct <= 0 || InRange(rule, ct)));
                    }
                    break;
                case KnownQcRules.PositiveControl:
                    // A positive control must have a Ct above 0 and within range, so a missing Ct
                    // always fails.
                    foreach (var item in GetControlWells(exper, AssayTaskType.Positive))
                        results.Add(Create(rule, item, item.Ct, item.Ct > 0 && InRange(rule, item.Ct)));
                    break;
                case KnownQcRules.StandardCurveRSquare:
                    // Curves with fewer than two valid standards are skipped.
                    foreach (var std in result.StandardResults.Where(x => x.NumberOfValidStandard >= 2))
                        results.Add(Create(rule, std, std.RSquare));
                    break;
                case KnownQcRules.StandardCurveEfficiency:
                    // Efficiency is multiplied by 100 before the range check, so a stored 0.95 is
                    // compared as 95.
                    foreach (var std in result.StandardResults.Where(x => x.NumberOfValidStandard >= 2))
                        results.Add(Create(rule, std, std.Efficiency * 100));
                    break;
                case KnownQcRules.ReplicateCtSD:
                    foreach (var sc in result.ScResults)
                    {
                        // Counts the replicate wells of the same sample, detector, channel and
                        // task type that have a Ct. The SD is judged only when at least two such
                        // wells exist, because a single value has no spread.
                        int replicates = result.WcResults.Count(x => x.SampleId == sc.SampleId && x.DetectorName == sc.DetectorName
                            && x.ChannelIndex == sc.ChannelIndex && x.TaskType == sc.TaskType && x.Ct > 0);
                        if (replicates < 2)
                            continue;
                        // Replicate records carry WellIndex -1 because they describe a group, not
                        // one well.
                        results.Add(new QcRuleResult
                        {
                            RoleId = rule.RoleId, DetectorName = sc.DetectorName, ChannelIndex = sc.ChannelIndex,
                            WellIndex = -1, SampleId = sc.SampleId, Value = sc.CtSD, IsPassed = InRange(rule, sc.CtSD),
                        });
                    }
                    break;
            }
            return results;
        }

        private static IEnumerable<CtWcResult> GetControlWells(Experiment exper, params AssayTaskType[] taskTypes)
        {
            return exper.Analysis.Result.WcResults.Where(x => taskTypes.Contains(x.TaskType));
        }

        /// <summary>
        /// An unset bound does not limit the value, and both bounds are inclusive. Example: with
        /// Min 1.5 and Max 2.0, the values 1.5 and 2.0 both pass.
        /// </summary>
        private static bool InRange(QcRule rule, double value)
        {
            return (!rule.MinValue.HasValue || value >= rule.MinValue.Value)
                && (!rule.MaxValue.HasValue || value <= rule.MaxValue.Value);
        }

        private static QcRuleResult Create(QcRule rule, CtWcResult item, double value, bool isPassed)
        {
            return new QcRuleResult
            {
                RoleId = rule.RoleId, DetectorName = item.DetectorName, ChannelIndex = item.ChannelIndex,
                WellIndex = item.WellIndex, SampleId = item.SampleId, Value = value, IsPassed = isPassed,
            };
        }

        /// <summary>
        /// Standard-curve records have no well or sample. Pass or fail is decided here from the
        /// value itself.
        /// </summary>
        private static QcRuleResult Create(QcRule rule, StdCurveResult std, double value)
        {
            return new QcRuleResult
            {
                RoleId = rule.RoleId, DetectorName = std.DetectorName, ChannelIndex = std.ChannelIndex,
                WellIndex = -1, Value = value, IsPassed = InRange(rule, value),
            };
        }
    }
}
