/*
 * Entry point of the report template designer. Main applies the command-line switches to the UI
 * culture and to the shared report settings, registers the localized messages, and then runs the
 * designer form. ApplyArguments runs first, so a culture set by /Lang is already in place when
 * RegistryMessages asks I18nHelper for the current language name. Any exception that escapes
 * startup or the form is logged and then rethrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Qualero.LineGene;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 报告模板设计器的入口. 由 InspectionSheetHelper.StartDesigner 启动:
    /// /Lang:&lt;语言&gt; /ReportType:&lt;int&gt; "/TemplateDir:&lt;目录&gt;" "/SettingFile:&lt;文件&gt;"
    /// "/KnownControlFile:&lt;文件&gt;" ["&lt;默认模板&gt;.rpt"] (.rpt 由窗体自己从命令行取).
    /// </summary>
    public static class Program
    {
        private const string LangSwitch = "/Lang:";
        private const string ReportTypeSwitch = "/ReportType:";
        private const string TemplateDirSwitch = "/TemplateDir:";
        private const string SettingFileSwitch = "/SettingFile:";
        private const string KnownControlFileSwitch = "/KnownControlFile:";
        /// <summary>
        /// File name of the message assembly, looked up under a language-named subfolder of the
        /// program directory.
        /// </summary>
        private const string MessagesAssemblyName = "Resources.dll";

        /// <summary>
        /// One logger for the whole class, exposed through Logger so other designer code can log
        /// the same way.
        /// </summary>
        private static readonly ILogger logger = LogManager.Default.GetLogger(typeof(Program));

        public static ILogger Logger
        {
            get { return logger; }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                ApplyArguments(args);
                RegistryMessages(AppDomain.CurrentDomain.BaseDirectory);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ReportDesignerForm());
            }
            catch (Exception err)
            {
                Logger.Error(err);
                // A bare throw keeps the original stack trace, so the failure still surfaces after
                // it is logged.
                throw;
            }
        }

        /// <summary>
        /// 读入命令行开关 (不区分大小写); 未知的参数 (如模板路径) 被忽略.
        /// </summary>
        public static void ApplyArguments(string[] args)
        {
            foreach (string arg in args)
            {
                string value;
                // Each argument is tested against the switches in a fixed order and matches at
                // most one. An argument that matches none, such as a template path, is skipped. A
                // switch given twice keeps its last value.
                if (TryGetSwitchValue(arg, LangSwitch, out value))
                {
                    try
                    {
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(value);
                    }
                    catch (CultureNotFoundException)
                    {
                        // An unknown culture name only logs a warning, and the UI culture stays as
                        // it was.
                        Logger.Warn("Unknown language '{0}'.", value);
                    }
                }
                else if (TryGetSwitchValue(arg, ReportTypeSwitch, out value))
                {
                    int reportType;
                    // Example: "/ReportType:2" sets the type only if 2 is a defined ReportType
                    // value. "abc" or an undefined number logs a warning and leaves the setting
                    // unchanged.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out reportType)
                        && Enum.IsDefined(typeof(ReportType), reportType))
                    {
                        ReportSettingHelper.ReportType = (ReportType)reportType;
                    }
                    else
                    {
                        Logger.Warn("Unknown report type '{0}'.", value);
                    }
                }
                else if (TryGetSwitchValue(arg, TemplateDirSwitch, out value))
                {
                    // Directory and file paths are stored as given. Nothing here checks that they
                    // exist.
                    ReportSettingHelper.ReportTemplateDir = value;
                }
                else if (TryGetSwitchValue(arg, SettingFileSwitch, out value))
                {
                    ReportSettingHelper.SettingFilePath = value;
                }
                else if (TryGetSwitchValue(arg, KnownControlFileSwitch, out value))
                {
                    ReportSettingHelper.KnownControlFilePath = value;
                }
            }
        }

        /// <summary>
        /// 注册 &lt;程序目录&gt;\&lt;界面语言&gt;\Resources.dll 里的消息, 没有时用 en\Resources.dll; 都没有时不注册
        /// (消息取键本身).
        /// </summary>
        public static void RegistryMessages(string programDir)
        {
            string path = Path.Combine(programDir, I18nHelper.GetCurrentLangName(), MessagesAssemblyName);
            if (File.Exists(path) == false)
            {
                // If the current language has no message assembly, the English folder is tried
                // next.
                path = Path.Combine(programDir, I18nHelper.EN, MessagesAssemblyName);
            }
            if (File.Exists(path) == false)
            {
                Logger.Warn("No messages found ({0}).", path);
                // With no assembly found, no provider is registered, and messages come back as
                // their keys.
                return;
            }
            LocalizedMessageProvider provider = new LocalizedMessageProvider();
            provider.Registry(Assembly.LoadFrom(path), null);
            I18nHelper.RegistryLocalizedMessageProvider(provider);
        }

        private static bool TryGetSwitchValue(string arg, string name, out string value)
        {
            value = null;
            // The switch match is a case-insensitive prefix test, so "/lang:de" also matches.
            // Example: "/Lang: de " gives the value "de" after trimming. A bare "/Lang:" gives an
            // empty string.
            if (arg == null || arg.StartsWith(name, StringComparison.OrdinalIgnoreCase) == false)
            {
                return false;
            }
            value = arg.Substring(name.Length).Trim();
            return true;
        }
    }
}
