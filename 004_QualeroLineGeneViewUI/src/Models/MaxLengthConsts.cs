namespace Qualero.LineGene.View.Models
{
    /// <summary>
    /// 界面输入框的最大长度 (字符数).
    /// </summary>
    public static class MaxLengthConsts
    {
        /// <summary>
        /// 样本 ID.
        /// </summary>
        public const int SampleId = 50;

        /// <summary>
        /// 样本名称.
        /// </summary>
        public const int Sample = 100;
    }
}
