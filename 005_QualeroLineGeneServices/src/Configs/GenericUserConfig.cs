/*
 * Keeps a user properties file in a dictionary loaded once in the constructor, and rewrites the
 * whole file on every Set. The static ReadProperties is also the parser the gain, install and TCP
 * port loaders use. The rewrite emits only key=value lines, in the dictionary's enumeration order,
 * so comment lines and blank lines in the original file do not survive a Set.
 */
namespace Qualero.LineGene.Services.Configs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// 用户配置文件: 每行 "键=值", # 开头的行为注释. 修改后立即写回文件.
    /// </summary>
    public class GenericUserConfig : IUserConfig
    {
        private readonly string filePath;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public GenericUserConfig(string filePath)
        {
            this.filePath = filePath;
            // A key that appears more than once ends up with its last value.
            foreach (var pair in ReadProperties(filePath))
                values[pair.Key] = pair.Value;
        }

        public string ExperimentArchivedDirectory
        {
            get { return GetValue("experiment_archived_directory"); }
        }

        public string ScanMethod
        {
            get { return GetValue("scan_method"); }
        }

        public string GetValue(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public void Set(string key, string value)
        {
            // A null value deletes the key, so GetValue afterwards returns null for it, just as
            // for a key that was never set.
            if (value == null)
                values.Remove(key);
            else
                values[key] = value;
            // The directory is created when needed, so the first Set can create a file that did
            // not exist.
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllLines(filePath, values.Select(x => x.Key + "=" + x.Value).ToArray());
        }

        /// <summary>
        /// 读一个 "键=值" 文件; 文件不存在时为空.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> ReadProperties(string filePath)
        {
            // Because this is an iterator, the existence check and the file read happen when the
            // caller enumerates the result, not at call time.
            if (!File.Exists(filePath))
                yield break;
            foreach (string line in File.ReadAllLines(filePath))
            {
                string text = line.Trim();
                int index = text.IndexOf('=');
                // Lines with no '=' or with '=' first (an empty key) are skipped. Only the first
                // '=' splits the line, so for example " a = b=c " gives key "a" and value "b=c".
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal) || index <= 0)
                    continue;
                yield return new KeyValuePair<string, string>(text.Substring(0, index).Trim(), text.Substring(index + 1).Trim());
            }
        }
    }
}
