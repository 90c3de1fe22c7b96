namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;

    /// <summary>
    /// The services keep their configuration in process-wide state that can be set once, so every
    /// services test shares one work folder, started as the program starts: a system setting is
    /// written where the installer puts it, then AppStartupService.Startup runs.
    /// </summary>
    internal static class ServicesFixture
    {
        private static readonly object syncRoot = new object();
        private static string workRoot;

        public static string WorkRoot
        {
            get
            {
                EnsureStarted();
                return workRoot;
            }
        }

        public static void EnsureStarted()
        {
            lock (syncRoot)
            {
                if (workRoot != null)
                    return;
                string root = Path.Combine(Path.GetTempPath(), "linegene-work-" + Guid.NewGuid().ToString("N"));
                WriteSystemSetting(Path.Combine(root, "config"));
                File.WriteAllText(Path.Combine(root, "config", "user.properties"), "is_single_mode=true\ntcp_port=6611\n");
                AppHelper.CurrentTheme = new DefaultTheme();
                new AppStartupService { WorkRootDir = root }.Startup("default");
                workRoot = root;
            }
        }

        /// <summary>
        /// The system setting as the installer writes it: English, 4 channels, the usual columns.
        /// </summary>
        public static void WriteSystemSetting(string configDir)
        {
            var setting = new SystemSetting { LangName = "en", AppTitle = "LineGene" };
            setting.Channel.ValidChannelCount = 4;
            AddColumn(setting, KnownColumns.SampleId, ColumnDataType.String, ColumnHelper.Categoies.Query | ColumnHelper.Categoies.AbsoluteReport | ColumnHelper.Categoies.SnpReport);
            AddColumn(setting, KnownColumns.SampleName, ColumnDataType.String, ColumnHelper.Categoies.Sample | ColumnHelper.Categoies.AbsoluteReport | ColumnHelper.Categoies.SnpReport);
            AddColumn(setting, KnownColumns.Sex, ColumnDataType.String, ColumnHelper.Categoies.Sample | ColumnHelper.Categoies.AbsoluteReport);
            AddColumn(setting, KnownColumns.SamplingTime, ColumnDataType.Date, ColumnHelper.Categoies.Sample | ColumnHelper.Categoies.AbsoluteReport).DefaultValue.IsNow = true;
            AddColumn(setting, KnownColumns.Color, ColumnDataType.Color, ColumnHelper.Categoies.Sample);
            AddColumn(setting, KnownColumns.HospitalName, ColumnDataType.String, ColumnHelper.Categoies.AbsoluteReportSetting);
            new Qualero.LineGene.Services.Configs.GenericConfigFile(configDir).GetSystemSettingFile().Save(setting);
        }

        /// <summary>
        /// The theme the program registers at start-up (the default one).
        /// </summary>
        private class DefaultTheme : IThemeNamable
        {
            public string GetThemeName()
            {
                return "default";
            }
        }

        private static ColumnDef AddColumn(SystemSetting setting, string name, ColumnDataType type, ColumnHelper.Categoies categories)
        {
            var column = new ColumnDef { Name = name, DataType = type, Categories = categories };
            setting.ColumnSetting.Columns.Add(column);
            return column;
        }
    }
}
