namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 仪器阶段的运行模式.
    /// </summary>
    public enum RunMode : byte
    {
        /// <summary>本底 (基线) 测量</summary>
        BaselineCorrection = 1,

        /// <summary>孔间荧光校准</summary>
        WellCalibrationWithFluorescence = 2,

        /// <summary>定量比较 (普通采样)</summary>
        QuantitativeComapre = 3,

        /// <summary>分型比较</summary>
        GenotypingComapre = 4,

        /// <summary>熔解: 逐步升温并采样</summary>
        Melt = 5,

        /// <summary>扩增</summary>
        Amplification = 6,

        /// <summary>不可中断 (不采样的保温阶段)</summary>
        Uninterruptable = 7,
    }
}
