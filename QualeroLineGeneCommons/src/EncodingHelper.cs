/*
 * Gets an encoding by name. When the name is unknown or not supported on this machine, it returns
 * the given fallback instead of throwing.
 */
namespace Qualero.LineGene.Commons
{
    using System;
    using System.Text;

    /// <summary>
    /// 编码工具.
    /// </summary>
    public static class EncodingHelper
    {
        /// <summary>
        /// 按名称取编码; 本机没有该编码时用 <paramref name="fallback"/>.
        /// </summary>
        public static Encoding GetEncoding(string name, Encoding fallback)
        {
            try
            {
                return Encoding.GetEncoding(name);
            }
            catch (ArgumentException)
            {
                // ArgumentException is what an unknown name raises. Other exceptions still
                // propagate.
                return fallback;
            }
            catch (NotSupportedException)
            {
                return fallback;
            }
        }
    }
}
