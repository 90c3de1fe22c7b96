/*
 * Holds QC configuration as a list of rules, each naming a role and an optional lower and upper
 * bound, plus records of how one rule fared on one well, sample or standard curve. Rules are keyed
 * by the role strings in KnownQcRules. GetDefaultRule builds a fresh rule with preset bounds for
 * any of those strings and rejects any other string. A result stores the role, detector, channel,
 * well and sample it refers to, the measured value and whether it passed.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 质控设置: 一组质控规则.
    /// </summary>
    [Serializable]
    public class QcSetting
    {
        public QcSetting()
        {
            // Starts empty, and the setter is private, so callers add or remove rules in this same
            // list rather than replacing it.
            Rules = new List<QcRule>();
        }

        public List<QcRule> Rules { get; private set; }
    }

    /// <summary>
    /// 质控规则: 规则角色与合格范围 (null 表示该端不限).
    /// </summary>
    [Serializable]
    public class QcRule
    {
        public string RoleId { get; set; }

        /// <summary>
        /// A null MinValue or MaxValue leaves that side unbounded.
        /// </summary>
        public double? MinValue { get; set; }

        public double? MaxValue { get; set; }
    }

    /// <summary>
    /// 一条规则对一个对象 (孔、样本或标准曲线) 的检查结果.
    /// </summary>
    [Serializable]
    public class QcRuleResult
    {
        public string RoleId { get; set; }

        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        /// <summary>
        /// 孔序号; 不针对单孔时为 -1.
        /// </summary>
        public int WellIndex { get; set; }

        public string SampleId { get; set; }

        public double Value { get; set; }

        public bool IsPassed { get; set; }
    }

    /// <summary>
    /// 已知的质控规则及其默认范围.
    /// </summary>
    public static class KnownQcRules
    {
        /// <summary>阴性对照 (阴性、水孔): 无 Ct, 或 Ct 不小于下限.</summary>
        public const string NegativeControl = "NegativeControl";

        /// <summary>阳性对照: 有 Ct 且不大于上限.</summary>
        public const string PositiveControl = "PositiveControl";

        /// <summary>标准曲线的 R².</summary>
        public const string StandardCurveRSquare = "StandardCurveRSquare";

        /// <summary>标准曲线的扩增效率 (%).</summary>
        public const string StandardCurveEfficiency = "StandardCurveEfficiency";

        /// <summary>复孔 Ct 的标准差.</summary>
        public const string ReplicateCtSD = "ReplicateCtSD";

        /// <summary>
        /// Lists exactly the five roles that GetDefaultRule accepts, so calling it for each entry
        /// never throws.
        /// </summary>
        public static readonly string[] AllRoleIds =
        {
            NegativeControl, PositiveControl, StandardCurveRSquare, StandardCurveEfficiency, ReplicateCtSD,
        };

        /// <summary>
        /// Each call returns a new QcRule, so editing one default does not change later ones. An
        /// unknown role, or null, falls to the default branch and throws. Example:
        /// StandardCurveEfficiency gives 90 to 110, so an efficiency of 95 is inside both bounds.
        /// </summary>
        public static QcRule GetDefaultRule(string roleId)
        {
            switch (roleId)
            {
                case NegativeControl:
                    // Only a lower bound is set here; the upper end stays open.
                    return new QcRule { RoleId = roleId, MinValue = 35 };
                case PositiveControl:
                    return new QcRule { RoleId = roleId, MaxValue = 35 };
                case StandardCurveRSquare:
                    return new QcRule { RoleId = roleId, MinValue = 0.98 };
                case StandardCurveEfficiency:
                    return new QcRule { RoleId = roleId, MinValue = 90, MaxValue = 110 };
                case ReplicateCtSD:
                    return new QcRule { RoleId = roleId, MaxValue = 0.5 };
                default:
                    throw new ArgumentException("Unknown QC rule: " + roleId, "roleId");
            }
        }
    }
}
