/*
 * Looks up localized text by key through the registered provider. When no provider is registered,
 * or the message is missing, it returns the key itself. Enum text uses a key of the type name plus
 * the value's first declared name, so values that share a number get the same text.
 */
namespace Qualero.LineGene
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// 本地化文本: 从注册的 <see cref="LocalizedMessageProvider"/> 取消息; 没有该消息时返回键本身.
    /// </summary>
    public static class I18nHelper
    {
        public const string ZH = "zh";
        public const string JA = "ja";
        public const string EN = "en";
        public const string RU = "ru";

        private static LocalizedMessageProvider provider;

        public static void RegistryLocalizedMessageProvider(LocalizedMessageProvider messageProvider)
        {
            provider = messageProvider;
        }

        /// <summary>
        /// 当前界面语言的两字母代码, 如 en, zh, ja.
        /// </summary>
        public static string GetCurrentLangName()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// 界面语言是中文.
        /// </summary>
        public static bool IsChinese()
        {
            return GetCurrentLangName() == ZH;
        }

        public static string GetMessage(string key)
        {
            if (key == null)
                return string.Empty;
            // A missing provider and a missing message both fall back to the key.
            string message = provider == null ? null : provider.GetMessage(key);
            return message ?? key;
        }

        public static string GetMessage(string key, params object[] args)
        {
            string message = GetMessage(key);
            // With no arguments, string.Format is skipped, so braces inside a message are not
            // parsed.
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        /// <summary>
        /// 枚举值的文本, 键为 "类型名.值名". 一个值有几个别名时取最先声明的名字, 所以别名得到同一文本.
        /// </summary>
        public static string GetEnumText(this Enum value)
        {
            return GetMessage(value.GetType().Name + "." + GetEnumName(value));
        }

        /// <summary>
        /// 枚举值最先声明的名字 (不受别名影响).
        /// </summary>
        public static string GetEnumName(Enum value)
        {
            // MetadataToken order follows declaration order. For MsgBoxResult.Ok, which equals OK,
            // the first match is OK, so the key is "MsgBoxResult.OK".
            FieldInfo field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .OrderBy(x => x.MetadataToken)
                .FirstOrDefault(x => Equals(x.GetValue(null), value));
            // When no field has this value, for example a combination of flags, the value's
            // ToString is used.
            return field == null ? value.ToString() : field.Name;
        }
    }
}
