/*
 * Resolves an experiment's QC setting and runs QcAlg with it. The lookup order is the setting
 * already on the experiment's analysis, then the QC configuration file, then one default rule per
 * known role. Whichever is found is cached on the experiment.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms.QC;

namespace Qualero.LineGene.Services
{
    public static class QcHelper
    {
        public static QcSetting GetQcSetting(Experiment exper)
        {
            var setting = exper.Analysis.QcSetting;
            if(setting != null)
            {
                return setting;
            }

            var file = AppHelper.ConfigFile.GetQcSettingFile();
            if (file.Exists())
                setting = file.Load().Model;
            if (setting == null)
                setting = GetDefaultQcSetting();
            // Caching means later calls return this same instance and do not read the file again.
            exper.Analysis.QcSetting = setting;
            return setting;
        }

        public static QcSetting GetDefaultQcSetting()
        {
            var setting = new QcSetting();
            // Adds one default rule for each known role id.
            foreach (var role in KnownQcRules.AllRoleIds)
                setting.Rules.Add(KnownQcRules.GetDefaultRule(role));
            return setting;
        }

        public static List<QcRuleResult> GetQcResults(Experiment exper, QcSetting setting = null)
        {
            // A null setting falls back to the experiment's own setting, and that lookup can cache
            // a setting on the experiment.
            if (setting == null)
                setting = GetQcSetting(exper);
            var alg = new QcAlg();
            return alg.Execute(exper, setting);
        }

        public static List<QcRuleResult> GetQcRuleResults(Experiment exper, QcSetting setting, QcRule rule)
        {
            // Runs just one rule. Unlike GetQcResults, a null setting is passed through unchanged.
            var alg = new QcAlg();
            return alg.ExecuteRule(exper, setting, rule);
        }
    }
}
