namespace Qualero.LineGene.Commons
{
    /// <summary>
    /// 数组工具.
    /// </summary>
    public static class ArrayHelper
    {
        /// <summary>
        /// 复制数组 (元素按值复制).
        /// </summary>
        public static T[] DeepClone<T>(this T[] array)
        {
            return array == null ? null : (T[])array.Clone();
        }
    }
}
