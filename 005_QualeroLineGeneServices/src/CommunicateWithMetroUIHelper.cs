/*
 * Exchanges state with the Metro UI process through small files in the Communication folder under
 * Documents\PCR. BackToMetroUI writes the requested page name to a trigger file and launches that
 * file. The running-experiment file holds the owning process id and the experiment name: it is
 * written when a run starts, read by GetRunningExperInfo, and deleted at stop only by the process
 * that wrote it. Except in BackToMetroUI, errors are logged rather than thrown.
 */
using System;
using System.Linq;
using System.IO;
using Qualero.LineGene.Commons.Log;
using System.Diagnostics;
using System.Text;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// Metro界面与EXE进程进行通信的帮助类
    /// 内容包含：切换到Metro页面，运行中实验及固件升级实例的文件记录
    /// </summary>
    public class CommunicateWithMetroUIHelper
    {
        public const string FROM_METROUI_EXT = "fqx";
        private const string OPEN_METRO_FILE_NAME = "OpenMetroUI.fqy";
        private const string RUNNING_EXPER_INSTANCE_FILE_NAME = "RunningExperInstance.txt";

        public const string TARGET_PAGE_MAIN = "main";//切换到起始页
        public const string TARGET_PAGE_TEMPLATE = "template";//切换到实验模板管理界面
        public const string TARGET_PAGE_RECENTLY_FILE = "recently_file";//切换到最近打开的实验界面

        public static void BackToMetroUI(string targetPage)
        {
            string communicationPath = CommunicationPathHelper.GetCommunicationPath();
            string metroFile = Path.Combine(communicationPath, OPEN_METRO_FILE_NAME);
            // FileMode.Create overwrites any earlier request, so only the latest target page is
            // kept; the page name is written as UTF-8 with no newline.
            using (Stream stream = new FileStream(metroFile, FileMode.Create))
            {
                byte[] fileContent = Encoding.UTF8.GetBytes(targetPage);
                stream.Write(fileContent, 0, fileContent.Count());
            }
            // Process.Start receives the file path, so what runs depends on what the system
            // associates with the .fqy file type. A write or launch failure propagates to the
            // caller.
            Process.Start(metroFile);
        }

        public static void InstatanceRunningExperStart(string experName)
        {
            try
            {
                string communicationPath = CommunicationPathHelper.GetCommunicationPath();
                string instanceFile = Path.Combine(communicationPath, RUNNING_EXPER_INSTANCE_FILE_NAME);

                Process process = Process.GetCurrentProcess();
                using (FileStream fs = new FileStream(instanceFile, FileMode.Create))
                {
                    // The content is the process id and the experiment name joined by a comma, for
                    // example 4312,Run1, which GetRunningExperInfo splits back apart.
                    string content = process.Id.ToString() + "," + experName;
                    byte[] bContent = Encoding.UTF8.GetBytes(content);
                    fs.Write(bContent, 0, bContent.Count());
                    fs.Flush();
                }
            }
            catch (Exception ex)
            {
                AppHelper.Logger.Error(ex.Message);
            }
        }

        public static void InstatanceRunningExperStop()
        {
            try
            {
                string communicationPath = CommunicationPathHelper.GetCommunicationPath();
                string instanceFile = Path.Combine(communicationPath, RUNNING_EXPER_INSTANCE_FILE_NAME);
                if (File.Exists(instanceFile))
                {
                    Process process = Process.GetCurrentProcess();
                    string[] arrInfo = GetRunningExperInfo();
                    if (arrInfo != null && arrInfo.Length == 2)
                    {
                        // Deletes the file only when the recorded id equals this process's id, so
                        // a record left by another instance survives. A name that contains a comma
                        // yields more than two fields, and then the file is kept.
                        if (process.Id.ToString().Equals(arrInfo[0]))
                        {
                            File.Delete(instanceFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppHelper.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// 获取当前运行的实验的ID和名字
        /// </summary>
        /// <returns></returns>
        public static string[] GetRunningExperInfo()
        {
            string[] arrInfo = null;
            try
            {
                string communicationPath = CommunicationPathHelper.GetCommunicationPath();
                string instanceFile = Path.Combine(communicationPath, RUNNING_EXPER_INSTANCE_FILE_NAME);
                if (File.Exists(instanceFile))
                {
                    using (StreamReader reader = new StreamReader(instanceFile))
                    {
                        // For an empty file, ReadLine returns null and the resulting exception is
                        // logged, so null is returned, the same as for a missing file.
                        string instanceInfo = reader.ReadLine().Trim();
                        arrInfo = instanceInfo.Split(',');
                    }
                }
            }
            catch (Exception ex)
            {
                AppHelper.Logger.Error(ex.Message);
            }
            return arrInfo;
        }
    }
}
