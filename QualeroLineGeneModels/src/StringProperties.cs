/*
 * Wraps a Dictionary<string,string> so that a missing key reads as null and writing null deletes
 * the key. The indexer and Add both route through Get and Set, so Add overwrites a duplicate key
 * instead of throwing. Keys, ContainsKey and enumeration only ever see keys with non-null values.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// 字符串属性表: 按键存取字符串值; 取不到时为 null, 设为 null 即删除. 可按 (键, 值) 枚举.
    /// </summary>
    [Serializable]
    public class StringProperties : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string this[string key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        public IEnumerable<string> Keys
        {
            get { return values.Keys; }
        }

        public string Get(string key)
        {
            string value;
            // A null key throws ArgumentNullException from the dictionary, here and in Set.
            return values.TryGetValue(key, out value) ? value : null;
        }

        public void Set(string key, string value)
        {
            // Removing on null keeps the rule that no key maps to null, so ContainsKey being true
            // means Get returns a value.
            if (value == null)
                values.Remove(key);
            else
                values[key] = value;
        }

        public void Add(string key, string value)
        {
            Set(key, value);
        }

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public StringProperties DeepClone()
        {
            var clone = new StringProperties();
            // Strings are immutable, so copying the references gives an independent table.
            foreach (var kv in values)
                clone.values[kv.Key] = kv.Value;
            return clone;
        }
    }
}
