/*
 * Builds the application's folder and file paths under one work root and creates folders on
 * demand. The constructor requires a non-empty root and creates it. Most folder getters go through
 * GetFullPath or EnsureDirExists, so the folder exists by the time its path is returned. File-path
 * getters make sure only the parent folder exists, if any, and never the file. Setting must be
 * assigned before GetValidChannelCount or LisInterfaceEnabled is used, because both read through
 * it with no null check.
 */
using System;
using System.IO;
using Qualero.LineGene.Models;
using Communication;

namespace Qualero.LineGene.Services.Configs
{
    public class GenericAppConfig : IAppConfig
    {
        public SystemSetting Setting { get; set; }
        public readonly string WorkRootDir;


        public GenericAppConfig(string workRootDir)
        {
            // An empty string is rejected the same way as null, so every path built later has a
            // real root.
            if (string.IsNullOrEmpty(workRootDir))
                throw new ArgumentNullException("workRootDir");
            WorkRootDir = workRootDir;

            if (!Directory.Exists(workRootDir)) Directory.CreateDirectory(workRootDir);
        }


        public string GetTempDir()
        {
            return GetFullPath("temp");
        }

        public string GetTemplateDir()
        {
            // In pad simple mode the template folder comes from CommunicationPathHelper and is not
            // created here.
            if (AppHelper.IsPadSimpleMode)
            {
                return CommunicationPathHelper.GetTemplatePath();
            }
            return EnsureDirExists(Path.Combine(Path.Combine(GetConfigDir(), "PCR"), "template"));
        }

        public string GetRecentOpenExperDir()
        {
            return CommunicationPathHelper.GetTemplatePath();
        }

        public string GetConfigDir()
        {
            return GetFullPath("config");
        }

        public string GetExperimentDir()
        {
            return GetFullPath("experiment");
        }

        public string GetReportConfigDir()
        {
            return EnsureDirExists(Path.Combine(GetConfigDir(), "report"));
        }

        public string GetAutoSaveDir()
        {
            return EnsureDirExists(Path.Combine(GetExperimentDir(), "auto-save"));
        }

        public string GetDataQueryFilePath()
        {
            // Only the data folder is created; the default.rdb file itself is not.
            return Path.Combine(GetFullPath("data"), "default.rdb");
        }

        public string GetAutoLoginFilePath()
        {
            return Path.Combine(GetConfigDir(), "user.cfg");
        }

        public string GetExcelFilePath()
        {
            return GetFullPath("excel");
        }

        public string GetTemplateReferenceGainFilePath(string serialNo)
        {
            // The config folder is created, but the per-serial-number subfolder is not, so the
            // caller must create it before writing the file.
            return Path.Combine(Path.Combine(GetConfigDir(), serialNo), "template_reference_gain.csv");
        }

        public byte GetValidChannelCount()
        {
            return Setting.Channel.ValidChannelCount;
        }

        public bool LisInterfaceEnabled
        {
            // The stored value must equal true.ToString(), which is "True"; any other text,
            // including lowercase "true", gives false.
            get { return Setting.Properties.Get("LisInterfaceEnabled") == true.ToString(); }
        }


        private string GetFullPath(string relativePath)
        {
            return EnsureDirExists(Path.Combine(WorkRootDir, relativePath));
        }

        private string EnsureDirExists(string dir)
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
