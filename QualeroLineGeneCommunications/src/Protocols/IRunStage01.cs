namespace Qualero.LineGene.Communications.Protocols
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 下发给仪器的一个阶段 (熔解阶段在解链步处拆成几个仪器阶段).
    /// </summary>
    public interface IRunStage01
    {
        /// <summary>
        /// 仪器阶段序号 (0, 1, 2 … 按下发顺序).
        /// </summary>
        byte StageIndex { get; }

        RunMode RunMode { get; }

        int CycleCount { get; }

        RunStepCollection Steps { get; }
    }
}
