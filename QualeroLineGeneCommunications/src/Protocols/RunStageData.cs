/*
 * Plain holder that SendRunStageProtocol.ReadRequest fills from a stage packet and exposes through
 * IRunStage01. Steps is created once in the constructor, and afterwards only its contents change.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 从阶段包读出的仪器阶段 (仪器一方用).
    /// </summary>
    public class RunStageData : IRunStage01
    {
        public RunStageData()
        {
            Steps = new RunStepCollection();
        }

        public byte StageIndex { get; set; }

        public RunMode RunMode { get; set; }

        public int CycleCount { get; set; }

        public RunStepCollection Steps { get; private set; }
    }
}
