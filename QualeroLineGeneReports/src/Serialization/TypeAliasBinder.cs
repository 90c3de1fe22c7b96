/*
 * Keeps a two-way map between types and short alias strings, so serialized data can name a type by
 * its alias. RegistryType fills both dictionaries together under one lock, and BindToName and
 * BindToType read them under the same lock. Either lookup throws SerializationException for a type
 * or alias that is not registered, so registration must come before any binding.
 */
namespace Qualero.LineGene.Reports.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// 类型与短别名 (如 "u01") 的对照表; 文件里只写别名, 不写类型全名.
    /// </summary>
    public class TypeAliasBinder
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, Type> _typesByAlias = new Dictionary<string, Type>();
        private readonly Dictionary<Type, string> _aliasesByType = new Dictionary<Type, string>();

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create a binder.
        /// </summary>
        internal TypeAliasBinder()
        {
        }

        /// <summary>
        /// 登记类型的别名. 同一对再登记无妨; 别名或类型已另有对应时抛出 ArgumentException.
        /// </summary>
        public void RegistryType(Type type, string alias)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (string.IsNullOrEmpty(alias))
            {
                throw new ArgumentNullException("alias");
            }
            lock (_sync)
            {
                Type knownType;
                string knownAlias;
                bool hasType = _typesByAlias.TryGetValue(alias, out knownType);
                bool hasAlias = _aliasesByType.TryGetValue(type, out knownAlias);
                // Re-registering the exact same pair returns here. Both maps are always filled
                // together and never emptied, so a matching alias-to-type entry means the
                // type-to-alias entry matches too.
                if (hasType && knownType == type)
                {
                    return;
                }
                // Any other overlap is rejected, for example 'u01' already bound to another type,
                // or this type already registered under 'u02'.
                if (hasType || hasAlias)
                {
                    throw new ArgumentException(string.Format("Alias '{0}' or type '{1}' is already registered.", alias, type.FullName));
                }
                _typesByAlias.Add(alias, type);
                _aliasesByType.Add(type, alias);
            }
        }

        /// <summary>
        /// 类型的别名; 未登记时抛出 SerializationException.
        /// </summary>
        public string BindToName(Type type)
        {
            lock (_sync)
            {
                string alias;
                if (_aliasesByType.TryGetValue(type, out alias))
                {
                    return alias;
                }
            }
            throw new SerializationException(string.Format("Type '{0}' has no registered alias.", type.FullName));
        }

        /// <summary>
        /// 别名对应的类型; 未登记时抛出 SerializationException.
        /// </summary>
        public Type BindToType(string alias)
        {
            lock (_sync)
            {
                Type type;
                // A null alias skips the lookup and reaches the SerializationException below,
                // because Dictionary lookup with a null key would throw ArgumentNullException
                // instead.
                if (alias != null && _typesByAlias.TryGetValue(alias, out type))
                {
                    return type;
                }
            }
            throw new SerializationException(string.Format("Unknown type alias '{0}'.", alias));
        }
    }
}
