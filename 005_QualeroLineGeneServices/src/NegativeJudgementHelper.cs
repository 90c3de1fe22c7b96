/*
 * Loads the default negative judgement setting from its configuration file, falls back to built-in
 * values when the file is absent, and saves it back to the same file.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class NegativeJudgementHelper
    {
        public static NegativeJudgementSetting GetDefaultSetting()
        {
            var file = AppHelper.ConfigFile.GetDefaultNegativeJudgementSettingFile();
            if(file.Exists())
            {
                return file.Load().Model;
            }
            else
            {
                // Built-in defaults are used only when no file exists.
                return new NegativeJudgementSetting(1000, 30, NegativeJudgementTargets.EndPointRFU);   
            }
        }

        public static void SaveDefaultSetting(NegativeJudgementSetting setting)
        {
            var file = AppHelper.ConfigFile.GetDefaultNegativeJudgementSettingFile();
            // Overwrites the same file that GetDefaultSetting reads.
            file.Save(setting);
        }
    }
}
