/*
 * Acts as a launcher that passes a file from the command line to one of several installed
 * programs, chosen by plate type, or registers file associations under HKEY_CLASSES_ROOT when
 * started with no file. Main reads the installed programs from the registry as three-part entries.
 * A ".fqx" command file is parsed and can start a firmware upgrade, name an experiment file, or
 * pick the program of the last registry entry. Other files, and OPEN commands, are loaded to read
 * their plate type, which selects the program. The chosen program is started with the quoted
 * command-line path, and any exception is only logged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Configs;

namespace PcrStartup
{
    internal static class Program
    {
        /// <summary>
        /// ProgID written as the default value of every extension key, and also the name of the key
        /// holding the icon and the open command.
        /// </summary>
        private const string LINEGENE_EXPER_FILE = "LineGeneExperimentFile";
        private const string METRO_EXTER = ".fqx";

        private const string PLATE_TYPE_4800 = "4800";
        private const string PLATE_TYPE_9600 = "9600"; 
        private const string PLATE_TYPE_1600 = "1600";

        private static ILogger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Main compares against the lower-cased extension, so entries must be lower case;
        /// CheckAndRepairFileAssociation registers every entry here.
        /// </summary>
        private static List<String> externsions = new List<string> { ".fqd", ".fqh", ".fqt", ".fqgs", METRO_EXTER };

        [STAThread]
        static void Main(string[] args)
        {
            log.Info("Start...");

            try
            { 
                // A null path means the launcher was started with no file, so it only repairs
                // associations and exits.
                string experimentPath = FileAssociationHelper.GetFilePathFromCommandLine();
                if(experimentPath == null)
                {
                    // direct start application 
                    CheckAndRepairFileAssociation();

                    return;
                }

                // An unlisted extension exits without showing any message.
                if (!externsions.Contains(Path.GetExtension(experimentPath).ToLower()))
                {
                    return;
                }

                string exe = string.Empty;
                // In each entry, element 0 is the plate type string and element 2 is the
                // executable path; element 1 is not read here. An empty list means the registry
                // keys or values are missing.
                List<string[]> exeInfos = GetInstalledExeInfoFromReg();
                if(exeInfos.Count == 0)
                {
                    MessageBox.Show("The installation information is corrupt, please reinstall the application");
                    return;
                }

                string experFile = string.Empty;
                // direct click on a command file associated with the application
                if (METRO_EXTER.Equals(Path.GetExtension(experimentPath).ToLower()))
                {
                    MetroCommand command = MetroCommandHelper.ParseMetroCommand(experimentPath);
                    if (command == null)
                    {
                        MessageBox.Show("File version not supported");
                        return;
                    }

                    switch (command.Command)
                    {
                        case "UPGRADE":
                            // An UPGRADE with any other parameter leaves exe empty, so the "not
                            // installed" message at the end is shown.
                            if (command.Parameter == "FIRMWARE")
                            {
                                // FirmwareUpgrade.exe is looked up beside the entry assembly and
                                // gets the language name, possibly empty, as its only argument.
                                string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                                string langName = GetLanguageName();                                
                                Process.Start(Path.Combine(appPath,"FirmwareUpgrade.exe"), langName);
                                return;
                            }

                            break;
                        case "OPEN":
                            experFile = command.Parameter;
                            break;
                        case "NEW":
                        case "SEE":
                            // NEW and SEE use only the last registry entry, in the order
                            // GetValueNames returned it. If that entry's type is none of the
                            // three, exe stays empty.
                            if (exeInfos[exeInfos.Count - 1][0] == PLATE_TYPE_9600)
                            {
                                exe = GetExePath(PLATE_TYPE_9600, exeInfos);
                            }
                            else
                            {
                                if (exeInfos[exeInfos.Count - 1][0] == PLATE_TYPE_4800)
                                {
                                    exe = GetExePath(PLATE_TYPE_4800, exeInfos);
                                }
                                else if (exeInfos[exeInfos.Count - 1][0] == PLATE_TYPE_1600)
                                {
                                    exe = GetExePath(PLATE_TYPE_1600, exeInfos);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Double Click File
                    experFile = experimentPath;
                }

                // Only OPEN commands and directly opened files set experFile. An empty plate type,
                // for example after a failed load, falls through to "File version not supported".
                if(!string.IsNullOrEmpty(experFile))
                {
                    // 根据实验文件中不同的型号打开不同的 exe 文件
                    // 实验文件中 有实验的全部信息
                    string plateType = GetExperFilePlateType(experFile);
                    if (PLATE_TYPE_4800.Equals(plateType))
                    {
                        exe = GetExePath(PLATE_TYPE_4800, exeInfos);
                        if(String.IsNullOrEmpty(exe))
                        {
                            MessageBox.Show("You need to install 4800 version to open this file.");
                            return;
                        }
                    }
                    else if (PLATE_TYPE_9600.Equals(plateType))
                    {
                        exe = GetExePath(PLATE_TYPE_9600, exeInfos);
                        if (String.IsNullOrEmpty(exe))
                        {
                            MessageBox.Show("You need to install 9660 version to open this file.");
                            return;
                        }
                    }
                    else if (PLATE_TYPE_1600.Equals(plateType))
                    {
                        exe = GetExePath(PLATE_TYPE_1600, exeInfos);
                        if (String.IsNullOrEmpty(exe))
                        {
                            MessageBox.Show("You need to install 1600 version to open this file.");
                            return;
                        }
                    }
                    else 
                    {
                        MessageBox.Show("File version not supported");
                        return;
                    }
                }

                if(!string.IsNullOrEmpty(exe))
                {
                    // Quoting keeps a path with spaces as one argument. For a ".fqx" command this
                    // is still the command file's path, not the experiment file named inside it.
                    experimentPath = "\"" + experimentPath + "\"";
                    Process.Start(exe, experimentPath);
                }
                else
                {
                    MessageBox.Show("Appropriate program is not installed。");
                    return;
                }
            }
            catch(Exception e)
            {
                // Errors are logged only, so the user sees no message when registry access,
                // parsing or process start fails.
                log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Returns the path of the first entry whose type matches, or an empty string, which
        /// callers treat as not installed. With entries [9600,x,a.exe] and [4800,y,b.exe], type
        /// "4800" gives b.exe.
        /// </summary>
        private static string GetExePath(string type, List<string[]> exeInfos)
        {
            string path = string.Empty;
            foreach (string[] exeInfo in exeInfos)
            {
                if (exeInfo[0] == type)
                {
                    path = exeInfo[2];
                    break;
                }
            }

            return path;
        }

        /// <summary>
        /// Reads every value under HKCR\PcrSettings\Installed as a comma-separated string and keeps
        /// only values that split into exactly three parts. "4800,x,C:\app.exe" is kept, but a path
        /// containing a comma gives four parts and is dropped. If either key is missing, the list
        /// is empty.
        /// </summary>
        private static List<string[]> GetInstalledExeInfoFromReg()
        {
            List<string[]> exeInfos = new List<string[]>();

            RegistryKey regHkcr = Registry.ClassesRoot;
            RegistryKey regPcrSetKey = regHkcr.OpenSubKey("PcrSettings", false);
            if(regPcrSetKey == null)
            {
                return exeInfos;
            }

            RegistryKey regInstalledKey = regPcrSetKey.OpenSubKey("Installed", false);
            if(regInstalledKey == null)
            {
                return exeInfos;
            }

            string[] valueNames = regInstalledKey.GetValueNames();
            foreach(string valueName in valueNames)
            {
                string[] values = regInstalledKey.GetValue(valueName).ToString().Split(',');
                if (values.Length == 3)
                {
                    exeInfos.Add(values);
                }
            }

            return exeInfos;
        }

        /// <summary>
        /// Creates only keys that are absent and leaves existing keys unchanged, even if they point
        /// elsewhere. Registry failures propagate to the catch in Main.
        /// </summary>
        private static void CheckAndRepairFileAssociation()
        {
            //direct click on the icon to start application
            string exePath = Process.GetCurrentProcess().MainModule.FileName;

            RegistryKey cr = Registry.ClassesRoot;

            // 1. Check file extension
            foreach (string externsion in externsions)
            {
                CheckExter(cr, externsion);
            }

            // 2. Experiment file
            if (cr.OpenSubKey(LINEGENE_EXPER_FILE ,false) == null)
            {
                RegistryKey sre = cr.CreateSubKey(LINEGENE_EXPER_FILE);
                sre.SetValue("", "LineGene Eperiment File");

                RegistryKey fiz = sre.CreateSubKey("DefaultIcon");
                string exeFile = GetCurrentLinegeneExePath();
                // Uses icon index 0 of the found program; when none is found the value becomes
                // ",0".
                fiz.SetValue("", exeFile + ",0");

                RegistryKey op = sre.CreateSubKey(@"shell\open\command");
                string startup = Assembly.GetEntryAssembly().Location;
                // The open verb runs this launcher with the clicked file as a quoted "%1", so a
                // double-click returns to Main with that path.
                op.SetValue("", "\"" + startup + "\" \"%1\"");
            }
        }

        private static void CheckExter(RegistryKey cr, string fileExter)
        {
            if (cr.OpenSubKey(fileExter, false) == null)
            {
                RegistryKey subK = cr.CreateSubKey(fileExter);
                subK.SetValue("", LINEGENE_EXPER_FILE);
            }
        }

        /// <summary>
        /// Searches the application base directory for a name ending in 9660.exe first, then
        /// 4800.exe, and returns the first match or an empty string.
        /// </summary>
        private static string GetCurrentLinegeneExePath()
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string[] exes = Directory.GetFiles(appPath, "*9660.exe");
            if (exes.Length == 0)
            {
                exes = Directory.GetFiles(appPath, "*4800.exe");
            }

            if (exes.Length > 0)
            {
                return exes[0];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns "9600", "4800" or "1600" for the 96, 48 and 16 plate types. It returns an empty
        /// string when loading throws, yields null, or gives another plate type.
        /// </summary>
        private static string GetExperFilePlateType(string filePath)
        {
            string plateType = string.Empty;

            Experiment experiment = null;
            try
            {
                experiment = ExperimentFileHelper.GetFile(filePath).Load();
            }
            catch
            {
                return plateType;
            }

            if (experiment == null)
            {
                return plateType;
            }

            if (experiment.Plate.PlateType.AreEqual(PlateType.Pt96))
            {
                plateType = PLATE_TYPE_9600;
            }
            else if(experiment.Plate.PlateType.AreEqual(PlateType.Pt48))
            {
                plateType = PLATE_TYPE_4800;
            }
            else if(experiment.Plate.PlateType.AreEqual(PlateType.Pt16))
            {
                plateType = PLATE_TYPE_1600;
            }

            return plateType;
        }

        /// <summary>
        /// As a side effect, replaces the shared AppHelper.Config with a config rooted at the entry
        /// assembly directory before reading the system setting. It returns an empty string when
        /// the setting file is missing or any step throws.
        /// </summary>
        private static string GetLanguageName()
        {
            try
            {
                AppHelper.Config = new GenericAppConfig(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location));

                IModelFile<SystemSetting> file = AppHelper.ConfigFile.GetSystemSettingFile();

                if (!file.Exists())
                {
                    return String.Empty;
                }

                ((GenericAppConfig)(AppHelper.Config)).Setting = file.Load();

                return AppHelper.Config.Setting.LangName;                
            }
            catch (Exception)
            {       
                return String.Empty;
            }
        }

    }
}
