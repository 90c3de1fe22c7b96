/*
 * Array helpers: a deep copy that also copies nested arrays at any depth, a length and element
 * equality check, and creation of a jagged array with rows of equal length.
 */
namespace Qualero.LineGene.Commons
{
    using System;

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
            if (array == null)
                return null;
            // Clone makes a shallow copy. Only elements that are arrays are then replaced with
            // copies, and other reference elements stay shared.
            T[] clone = (T[])array.Clone();
            // 交错数组的每一行也复制.
            for (int i = 0; i < clone.Length; i++)
            {
                Array row = clone[i] as Array;
                if (row != null)
                    clone[i] = (T)(object)DeepCloneArray(row);
            }
            return clone;
        }

        private static Array DeepCloneArray(Array array)
        {
            Array clone = (Array)array.Clone();
            for (int i = 0; i < clone.Length; i++)
            {
                Array row = clone.GetValue(i) as Array;
                if (row != null)
                    clone.SetValue(DeepCloneArray(row), i);
            }
            return clone;
        }

        /// <summary>
        /// 两个数组长度相同且各元素相等.
        /// </summary>
        public static bool AreEqual<T>(this T[] a, T[] b)
        {
            if (a == null || b == null)
                return a == b;
            if (a.Length != b.Length)
                return false;
            // Uses the default comparer, so nested arrays are compared by reference, not by their
            // contents.
            var comparer = System.Collections.Generic.EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++)
            {
                if (!comparer.Equals(a[i], b[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 建一个 rows 行、每行 cols 个元素的交错数组.
        /// </summary>
        public static T[][] Initalize<T>(int rows, int cols)
        {
            // rows of 0 gives an empty array. A negative size throws.
            T[][] array = new T[rows][];
            for (int i = 0; i < rows; i++)
                array[i] = new T[cols];
            return array;
        }
    }
}
