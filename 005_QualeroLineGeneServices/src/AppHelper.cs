/*
 * Holds state shared across the whole process: app and user configuration, a config-file cache
 * that is created on first use, run-mode flags, the logger, the current theme and analysis screen
 * flags. Config and UserConfig can be set only once, and a second assignment throws. ConfigFile,
 * IsDiagnosisVersion, IsSingleMode and the properties built on them read these configurations, so
 * both must be assigned before those are used.
 */
using System;

using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Configs;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// App应用相关的帮助类。
    /// <remarks>
    /// App配置文件放置目录：<see cref="IAppConfig.GetConfigDir"/>
    /// </remarks>
    /// </summary>
    /// <example>
    /// 使用示例：
    /// <code>
    /// // 设置app的配置文件。
    /// AppHelper.Config = new QualeroLineGeneAppConfig();
    /// </code>
    /// </example>
    public static class AppHelper
    {
        public static readonly string SoftVersion = "20220817";
        public static readonly string AppVerNo = "V1.0.15";
        public static readonly string AppBulidVerNo = "V1.0.14 RC 20220817";
        #region 环境相关的属性

        #region 配置类属性
        private static IAppConfig _config;
        /// <summary>
        /// 获取或设置App的所有配置。
        /// </summary>
        public static IAppConfig Config
        {
            get { return _config; }
            set
            {
                // Setting the config a second time throws, even with the same instance; null can
                // be assigned while no config is set yet.
                if (_config != null)
                    throw new Exception("config has setted.");
                _config = value;
            }
        }
        private static IUserConfig _userConfig;
        /// <summary>
        /// 获取用户配置
        /// </summary>
        public static IUserConfig UserConfig
        {
            get
            {
                return _userConfig;
            }
            set
            {
                if (_userConfig != null)
                    throw new Exception("user config has setted.");
                _userConfig = value;
            }
        }
        private static IConfigFile _configFile;
        /// <summary>
        /// 获取Config配置文件缓存类
        /// </summary>
        public static IConfigFile ConfigFile
        {
            get
            {
                // Created on first access from Config.GetConfigDir and reused after that, so
                // Config must already be set.
                if (_configFile == null)
                    _configFile = new GenericConfigFile(AppHelper.Config.GetConfigDir());
                return _configFile;
            }
        }

        public static bool IsDiagnosisVersion
        {
            get
            {
                // Ordinal, case-sensitive comparison; any other value, or a missing one, counts as
                // not the diagnosis version.
                return Config.Setting.Properties.Get("ScientificMedical") == "Medical";
            }
        }
        #endregion

        /// <summary>
        /// 获取一个值，该值指示是否联机模式
        /// </summary>
        public static bool IsOnlineMode
        {
            get { return !IsSingleMode; }
        }
        /// <summary>
        /// 获取一个值，该值指示是否单机模式
        /// </summary>
        public static bool IsSingleMode
        {
            get
            {
                // Only the exact lowercase "true" means single mode; null or any other text means
                // online. _userConfig must already be assigned.
                return "true".Equals(_userConfig.GetValue("is_single_mode"));
            }
        }

        /// <summary>
        /// 获取一个值 ，该值指示是否简版模式
        /// </summary>
        public static bool IsPadSimpleMode
        {
            get
            {
                // Requires online mode and an install device setting of 1.
                return IsOnlineMode && ProgramInfoConfig.Install_device == 1;
            }
        }

        /// <summary>
        /// 指示程序是否从主程序（Metro UI）启动。
        /// </summary>
        public static bool IsStartupFromMetroUI { get; set; }

        #region 运行日志帮助类
        /// <summary>
        /// 获取或设置 运行日志实例。
        /// </summary>
        public static ILogger Logger { get; set; }
        #endregion
        #endregion
        #region  皮肤相关 临时处理方式
        /// <summary>
        /// 获取或设置 当前使用的皮肤
        /// </summary>
        public static IThemeNamable CurrentTheme
        {
            get;
            set;
        }
        #endregion
        public static bool IsMeltReport
        {
            get;
            set;
        }
        public static bool IsFirstEnterAnalysis
        {
            get;
            set;
        }
        public static bool IsAnalysisFinsh
        {
            get;
            set;
        }
    }
}
