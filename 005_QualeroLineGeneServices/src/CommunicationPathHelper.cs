/*
 * Builds folders under the user's Documents folder inside a PCR subfolder, creating each one on
 * demand so callers can write into the returned path directly.
 */
using System;
using System.IO;

namespace Qualero.LineGene.Services
{
    public class CommunicationPathHelper
    {
        /// <summary>
        /// 获取文档目录
        /// </summary>
        /// <param name="subFolder"></param>
        /// <returns></returns>
        public static string GetPath(string subFolder)
        {
            string mainPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Every call checks the disk and creates the folder if it is missing; for example,
            // GetPath("template") yields Documents\PCR\template.
            return EnsureDirExists(Path.Combine(Path.Combine(mainPath, "PCR"), subFolder));
        }
        /// <summary>
        /// 通信数据交换的文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetCommunicationPath()
        {
            return GetPath("Communication");
        }

        public static string GetTemplatePath()
        {
            return GetPath("template");
        }

        private static string EnsureDirExists(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
