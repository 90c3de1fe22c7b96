/*
 * Persists the buzzer alarm settings as key=value lines in a UTF-8 text file in the configuration
 * directory. Reading starts from built-in defaults and overrides a value only when its line
 * parses, so a missing file or a bad line leaves the default in place. Saving writes both keys in
 * the form the reader expects and replaces the whole file.
 */
using System;
using System.IO;
using System.Text;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 蜂鸣器警报设置帮助类
    /// </summary>
    public static class BuzzerAlarmSettingHelper
    {
        /// <summary>
        /// 读取警报设置
        /// </summary>
        /// <returns></returns>
        public static BuzzerAlarmSetting ReadAlarmSetting()
        {
            // Defaults apply when the file is absent or a key is missing or invalid.
            var setting = new BuzzerAlarmSetting
            {
                IsAlarmEnabled = true,
                AlarmSeconds = 10
            };
            string filePath = GetAlarmSettingPath();
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    // A line whose split does not give exactly two parts is skipped, including
                    // "a=b=c" and lines with no '='.
                    string[] kv = line.Split('=');
                    if (kv.Length == 2)
                    {
                        // Keys are compared in lower case, so "IsAlarmEnabled" as written by
                        // SaveAlarmSetting matches.
                        kv[0] = kv[0].Trim().ToLower();
                        kv[1] = kv[1].Trim();
                        if (kv[0] == "isalarmenabled")
                        {
                            // Any value other than "true", in any case, disables the alarm,
                            // including an empty value or a misspelling.
                            if (kv[1].ToLower() == "true")
                                setting.IsAlarmEnabled = true;
                            else
                                setting.IsAlarmEnabled = false;
                        }
                        else if (kv[0] == "alarmseconds")
                        {
                            int seconds = 0;
                            // A failed parse leaves 0, which falls outside 1..99, so the previous
                            // value is kept; "150" is ignored the same way.
                            int.TryParse(kv[1], out seconds);
                            if (seconds >= 1 && seconds <= 99)
                                setting.AlarmSeconds = seconds;
                        }
                    }
                }
            }
            return setting;
        }

        private static string GetAlarmSettingPath()
        {
            return Path.Combine(AppHelper.Config.GetConfigDir(), "buzzer_alarm_options.cfg");
        }

        /// <summary>
        /// 保存警报设置
        /// </summary>
        /// <param name="alarmSetting"></param>
        public static void SaveAlarmSetting(BuzzerAlarmSetting alarmSetting)
        {
            string filePath = GetAlarmSettingPath();
            // bool formats as "True" or "False", which the reader's case-insensitive check
            // accepts. AlarmSeconds is written without a range check, but values outside 1..99 are
            // ignored when read back.
            File.WriteAllLines(filePath, 
                new string[] { 
                    string.Format("IsAlarmEnabled={0}", alarmSetting.IsAlarmEnabled),
                    string.Format("AlarmSeconds={0}", alarmSetting.AlarmSeconds)}, 
                Encoding.UTF8);
        }
    }
}
