/*
 * Keeps a most-recent-first list of at most five connectable addresses. The list is loaded from
 * connectable_upper.cfg in the config directory when the class is first used and rewritten on each
 * Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 存储可以连接的上位机/虚拟设备的IP地址的文件
    /// </summary>
    public static class ConnectableUpperHelper
    {
        /// <summary>
        /// 获取可连接地址列表
        /// </summary>
        public static List<string> ConnectableUpperIPs = Load();

        /// <summary>
        /// 可连接地址保存文件的路径
        /// </summary>
        public static string GetSaveFilePath()
        {
            return Path.Combine(AppHelper.Config.GetConfigDir(), "connectable_upper.cfg");
        }

        /// <summary>
        /// Lines are trimmed and kept even when blank, and a missing file gives an empty list.
        /// Needs AppHelper.Config, so the static field initializer fails if the class is touched
        /// before Startup.
        /// </summary>
        public static List<string> Load()
        {
            List<string> ips = new List<string>();
            string file = GetSaveFilePath();
            if (!File.Exists(file))
                return ips;
            var lines = File.ReadAllLines(file);
            foreach (string line in lines)
            {
                ips.Add(line.Trim());
            }
            return ips;
        }
        private static void Save()
        {
            string file = GetSaveFilePath();
            StringBuilder sb = new StringBuilder();
            foreach (string ip in ConnectableUpperIPs)
                sb.AppendLine(ip);
            File.WriteAllText(file, sb.ToString());
        }
        /// <summary>
        /// Moves the address to the front, or inserts it there, then trims the list to five entries
        /// and saves it; for example, adding F to [A,B,C,D,E] gives [F,A,B,C,D].
        /// </summary>
        public static void Update(string ip)
        {
            ConnectableUpperIPs.Remove(ip);
            ConnectableUpperIPs.Insert(0, ip);
            while (ConnectableUpperIPs.Count > 5)
            {
                ConnectableUpperIPs.RemoveAt(5);
            }
            Save();
        }
    }
}
