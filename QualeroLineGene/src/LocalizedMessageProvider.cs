/*
 * Collects the .resources names from an assembly and lets the caller remove or reorder them. It
 * then reads each one into a single dictionary, where a later entry overwrites an earlier entry
 * with the same key. Calling Registry again adds to the same dictionary.
 */
namespace Qualero.LineGene
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;

    /// <summary>
    /// 从资源程序集 (如 en\Resources.dll) 读取消息. 程序集里的每个 .resources 按过滤后的顺序读入,
    /// 后读入的同名消息覆盖先读入的 (主题专用的消息因此放在最后).
    /// </summary>
    public class LocalizedMessageProvider
    {
        private readonly Dictionary<string, string> messages = new Dictionary<string, string>();

        /// <param name="assembly">资源程序集.</param>
        /// <param name="filter">可删除或重排资源名 (不含 .resources 后缀).</param>
        public void Registry(Assembly assembly, Action<List<string>> filter)
        {
            const string suffix = ".resources";
            List<string> names = assembly.GetManifestResourceNames()
                .Where(x => x.EndsWith(suffix, StringComparison.Ordinal))
                .Select(x => x.Substring(0, x.Length - suffix.Length))
                .ToList();
            // The filter is called only when there are names to pass to it.
            if (filter != null && names.Count > 0)
                filter(names);

            foreach (string name in names)
            {
                using (Stream stream = assembly.GetManifestResourceStream(name + suffix))
                using (ResourceReader reader = new ResourceReader(stream))
                {
                    foreach (DictionaryEntry entry in reader)
                        messages[(string)entry.Key] = entry.Value as string;
                }
            }
        }

        public string GetMessage(string key)
        {
            string message;
            // Unknown keys give null, not an exception.
            return messages.TryGetValue(key, out message) ? message : null;
        }
    }
}
