namespace Qualero.LineGene.Algorithms
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 曲线上的点.
    /// </summary>
    public class Dot
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// 集合扩展.
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>
        /// 为 null 或没有元素 (字符串为空串) 时为 true.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }
}
