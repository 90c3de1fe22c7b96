/*
 * Sets up process-wide configuration once at startup. Startup first fixes the work root and
 * creates AppHelper.Config and AppHelper.UserConfig. It then loads the system setting file into
 * that config, applies several config files from its config directory, picks the culture and
 * registers localized resources, and finally loads dye and column settings into their helpers.
 * Each step reads what an earlier step stored, so the order inside Startup matters. WorkRootDir
 * and CultureName can be set only before Startup, because both setters and Startup throw once
 * AppHelper.Config exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Services.Configs;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 应用程序启动服务, 读取用户 Setting 文件, 以及各其它相关设置, 设置到配置单例.
    /// </summary>
    public class AppStartupService
    {
        private string _workRootDir;
        /// <summary>
        /// 默认设为当前应用程序的上级目录.
        /// </summary>
        public string WorkRootDir
        {
            get { return _workRootDir; }
            // Blocks changes once configuration exists, since AppHelper.Config is built from this
            // directory and is not rebuilt when the value changes later.
            set
            {
                if (AppHelper.Config!=null)
                    throw new Exception("Setting has been completed.Can not be modified");
                _workRootDir = value;
            }
        }

        private string _cultureName; //zh-CN en-US如果为空,则按配置文件确定
        /// <summary>
        /// 全球化(I18n)-文化(Culture)名称: zh-CN
        /// </summary>
        public string CultureName
        {
            get { return _cultureName; }
            // Must be set before Startup; when it is null or empty, ConfigureCulture derives it
            // from Setting.LangName.
            set
            {
                if (AppHelper.Config != null)
                    throw new Exception("Setting has been completed.Can not be modified");
                _cultureName = value;
            }
        }

        /// <summary>
        /// Set only by ConfigureWorkRootDir, when the work root is derived from a bin\Debug or
        /// bin\Release folder; it switches GetLocalResourcePath to the development folder layout.
        /// </summary>
        private bool _isDevMode; //开发(Development)模式
        public virtual void Startup(string themeName)
        {
            try
            {
                // Rejects the call once AppHelper.Config is set, for example by an earlier Startup
                // that got past ConfigureWorkRootDir.
                if (AppHelper.Config!=null)
                    throw new Exception("Setting has been completed.Can not be modified");
                // Must run first: it creates AppHelper.Config, which every following step uses for
                // its config directory and settings.
                ConfigureWorkRootDir(WorkRootDir);

                //#.读取系统配置
                IModelFile<SystemSetting> systemSettingFile = AppHelper.ConfigFile.GetSystemSettingFile();
                if (!systemSettingFile.Exists())
                    throw new FileNotFoundException(Path.GetFileName(systemSettingFile.FilePath));

                // Any load or freeze error is replaced by a generic message, which the outer catch
                // writes to the log file. LoadColumnSetting later falls back to a DeepClone of the
                // frozen ColumnSetting.
                try
                {
                    ((GenericAppConfig)AppHelper.Config).Setting = systemSettingFile.Load();
                    AppHelper.Config.Setting.ColumnSetting.Freeze();
                }
                catch (Exception)
                {
                    throw new Exception("Failed to read the system settings.");
                }

                //#.相关配置(计算阈值)
                CalculateConfig.SetThreshold(Path.Combine(AppHelper.Config.GetConfigDir(), "calculate.cfg"));
                //#.相关配置(设置默认Gain值)
                GainSettingConfig.SetDefaultGain();
                //#.相关配置(检查是否为指定机器)
                ProgramInfoConfig.SetInstallDevice(Path.Combine(AppHelper.Config.GetConfigDir(), "program_info.cfg"));
                //#.相关配置(设置相机TCP端口)
                TcpPortConfig.SetTcpPort(Path.Combine(AppHelper.Config.GetConfigDir(), "user.properties"));
                
                // Runs after the system setting is loaded, because the default culture comes from
                // Setting.LangName.
                ConfigureCulture(themeName);

                // Needs Setting.Channel and Setting.ColumnSetting, so it comes after the settings
                // load.
                LoadDefaultConfig();

                ConcentrationHelper.DefaultStandardConcentration = 1;

            }
            catch (Exception ex)
            {
                // Failures are not rethrown. The full exception text overwrites a file named after
                // the assembly with a .log suffix, and setup stops at the failing step, leaving
                // the later settings unset.
                File.WriteAllText(Assembly.GetExecutingAssembly().Location + ".log", ex.ToString());
            }
        }

        /// <summary>
        /// Configures the culture.
        /// </summary>
        protected void ConfigureCulture(string themeName)
        {
            // An explicit CultureName wins. Otherwise LangName maps to zh-CN or ja-JP, and any
            // other value maps to en-US.
            if (string.IsNullOrEmpty(CultureName))
            {
                if (AppHelper.Config.Setting.LangName == I18nHelper.ZH) _cultureName = "zh-CN";
                else if (AppHelper.Config.Setting.LangName == I18nHelper.JA) _cultureName = "ja-JP";
                else _cultureName = "en-US";//如果都不匹配,则默认为英文.
            }

            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string localResourcePath = GetLocalResourcePath(appPath);

            // Checks for the resource assembly before changing any thread culture, so a missing
            // file leaves the culture untouched and ends Startup through its catch.
            if (!File.Exists(localResourcePath))
                throw new Exception(string.Format("Resource file '{0}' does not exist.", localResourcePath));

            // Stored statically so SetCurrentThreadCulture can apply the same culture to other
            // threads later.
            MainCulture = new CultureInfo(CultureName);
            SetCurrentThreadCulture();

            LocalizedMessageProvider provider = new LocalizedMessageProvider();

            // The callback filters the names handed in by the provider. It keeps only the entries
            // with the fewest dots, sorted, then appends the deeper entries that contain the theme
            // as a dotted segment, also sorted. For example, with theme Dark, [a.b, a.x.b,
            // a.Dark.b] has dot counts 1, 2 and 2; the minimum is 1, so a.x.b is dropped and the
            // result is [a.b, a.Dark.b].
            provider.Registry(Assembly.LoadFile(localResourcePath), delegate(List<string> messages)
            {
                // The first pass finds the smallest dot count over all entries.
                int min = messages[0].ToCharArray().Sum(x => x == '.' ? 1 : 0);
                for (int i = 1; i < messages.Count; i++)
                {
                    int tmpMin = messages[i].ToCharArray().Sum(x => x == '.' ? 1 : 0);
                    if (tmpMin < min) min = tmpMin;
                }

                List<string> exists = new List<string>();
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                for (int i = messages.Count - 1; i >= 0; i--)
                {
                    int max = messages[i].ToCharArray().Sum(x => x == '.' ? 1 : 0);
                    if (max > min)
                    {
                        // When no theme name is given, none of the deeper entries are kept.
                        if (!string.IsNullOrEmpty(themeName) && messages[i].Contains("." + themeName + "."))
                            exists.Add(messages[i]);
                        messages.RemoveAt(i);
                    }
                }

                messages.Sort();

                exists.Sort();
                foreach (var tmp in exists)
                {
                    messages.Add(tmp);
                }
            });

            I18nHelper.RegistryLocalizedMessageProvider(provider);
        }

        /// <summary>
        /// Dev mode builds a path four directories above the exe folder, into a localization tree
        /// keyed by the two-letter culture prefix and the exe folder's last path segment. Release
        /// mode looks for a language subfolder beside the exe and uses the EN folder for any
        /// culture not starting with ZH or JA.
        /// </summary>
        protected virtual string GetLocalResourcePath(string appPath)
        {
            string localResourcePath = appPath;
            if (_isDevMode)
            {
                //For Debug.目录格式为 XXX/51Localizations/LANG/bin/应用程序名称/Resources.dll
                string exeFiileName = Path.GetFileName(appPath);
                localResourcePath =
                    Path.Combine(appPath, string.Format(@"..\..\..\..\51Localizations\{0}\bin\{1}\Resources.dll",
                                                            CultureName.Substring(0, 2), exeFiileName));
                // GetFullPath collapses the .. segments, so the existence check and the error
                // message show a plain path.
                localResourcePath = Path.GetFullPath(localResourcePath);
            }
            else
            {
                //For Release目录格式为 XXX/LANG/Resources.dll
                if (CultureName.StartsWith(I18nHelper.ZH))
                    localResourcePath = Path.Combine(appPath, I18nHelper.ZH);
                else if (CultureName.StartsWith(I18nHelper.JA))
                    localResourcePath = Path.Combine(appPath, I18nHelper.JA);
                else
                    localResourcePath = Path.Combine(appPath, I18nHelper.EN);
                localResourcePath = Path.Combine(localResourcePath, "Resources.dll");
            }
            return localResourcePath;
        }

        /// <summary>
        /// 设置主文化
        /// </summary>
        private static CultureInfo MainCulture
        {
            get;
            set;
        }

        /// <summary>
        /// 设置当前线程的文化
        /// </summary>
        public static void SetCurrentThreadCulture()
        {
            // Affects only the calling thread, so each other thread must call this itself.
            // MainCulture is set only by ConfigureCulture, so call this after Startup.
            Thread.CurrentThread.CurrentCulture = MainCulture;
            Thread.CurrentThread.CurrentUICulture = MainCulture;
        }

        /// <summary>
        /// 加载默认配置
        /// </summary>
        protected void LoadDefaultConfig()
        {
            LoadDyes();

            LoadColumnSetting();
        }

        /// <summary>
        /// 加载染料配置
        /// 读取已经配置的信息
        /// </summary>
        private void LoadDyes()
        {
            // A missing or unreadable dye file leaves DyeHelper.UsedDyes as it was; load errors
            // are only logged.
            IModelFile2<DyeCollection> dyeFile = AppHelper.ConfigFile.GetDyeFile();
            if (dyeFile.Exists())
            {
                try
                {
                    DyeHelper.UsedDyes = dyeFile.Load().Model;
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex);
                }
            }

            DyeCollection dyes = DyeHelper.UsedDyes;
            // Dyes on channels beyond the valid channel count are collected into an array first,
            // so the removal does not change the collection being enumerated. For example, with 4
            // valid channels, a dye on channel 5 is dropped.
            Dye[] unusedDyes = (from x in dyes where x.Channel > AppHelper.Config.Setting.Channel.ValidChannelCount select x).ToArray();
            if (unusedDyes.Length>0)
            {
                // The collection is unfrozen only for the removal and frozen again afterwards.
                dyes.Unfreeze();
                foreach (Dye unusedDye in unusedDyes)
                    dyes.Remove(unusedDye);
                dyes.Freeze();
            }

        }

        /// <summary>
        /// 加载行列细节设置
        /// </summary>
        private static void LoadColumnSetting()
        {
            //#.先从保存文件中加载
            IModelFile2<ColumnSetting> file = AppHelper.ConfigFile.GetColumnSettingFile();
            // A load error is logged and leaves ColumnHelper.ColumnSetting as it was, possibly
            // null, in which case the DeepClone of the system setting is used.
            if (file.Exists())
            {
                try
                {
                    ColumnHelper.ColumnSetting = file.Load().Model;
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex);
                }
            }

            //#.如果保存文件中没有数据
            if (ColumnHelper.ColumnSetting == null)
                ColumnHelper.ColumnSetting = AppHelper.Config.Setting.ColumnSetting.DeepClone();

        }

        /// <summary>
        /// Assigns through the WorkRootDir setter, which passes because AppHelper.Config is still
        /// null here. A null root is derived from the exe folder, compared case-insensitively. A
        /// folder ending in bin\debug or bin\release turns on dev mode and uses a fixed directory.
        /// A folder ending in bin uses its parent, so D:\App\bin gives D:\App. Any other folder is
        /// used as it is.
        /// </summary>
        protected void ConfigureWorkRootDir(string workRootDir)
        {
            WorkRootDir = workRootDir;
            if (WorkRootDir == null)
            {
                //default as parent dir
                string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (appDir.ToLower().EndsWith(@"bin\debug") || appDir.ToLower().EndsWith(@"bin\release"))
                {
                    _isDevMode = true;
                    _workRootDir = "c:\\pcr96";
                }
                else
                {
                    if (appDir.ToLower().EndsWith(@"bin"))
                        _workRootDir = Path.GetDirectoryName(appDir);
                    else
                        _workRootDir = appDir;//支持放到子目录下.
                }
            }

            // Creates the configs from the final root. The user config reads user.properties from
            // the same config directory that TcpPortConfig reads in Startup.
            AppHelper.Config = new GenericAppConfig(WorkRootDir);
            AppHelper.UserConfig = new GenericUserConfig(Path.Combine(AppHelper.Config.GetConfigDir(), "user.properties"));
        }
    }
}
