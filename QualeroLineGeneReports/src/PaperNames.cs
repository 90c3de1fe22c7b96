namespace Qualero.LineGene.Reports
{
    /// <summary>
    /// 报告纸张. 名字 (ToString) 即 PaperSizeHelper 的纸张名, 不要加别名.
    /// </summary>
    public enum PaperNames
    {
        /// <summary>A4 横向一张</summary>
        A4 = 0,

        /// <summary>A5 横向一张</summary>
        A5 = 1,

        /// <summary>A4 纵向一页印两张</summary>
        FourUp = 2,

        /// <summary>A4 纵向一页印三张 (门诊单)</summary>
        SixUpOutOfPatient = 3,

        /// <summary>A4 纵向一页印一张</summary>
        NineUp = 4,
    }
}
