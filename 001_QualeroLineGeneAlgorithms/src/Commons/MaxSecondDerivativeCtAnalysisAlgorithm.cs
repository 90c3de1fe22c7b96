/*
 * Runs the base Ct calculation, then replaces the Ct of every fitted well of the current target
 * with its knee cycle, or 0 when there is no knee.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System.Linq;

    /// <summary>
    /// 二阶导数最大值法: 扩增孔的 Ct 取曲线拟合得到的拐点循环 (二阶导数最大处).
    /// </summary>
    public class MaxSecondDerivativeCtAnalysisAlgorithm : CtAnalysisAlgorithm
    {
        protected override void CalculateCurrentTargetCt(ICtAnalyzeAlgorithmContext context)
        {
            base.CalculateCurrentTargetCt(context);

            ICtAnalyzedTarget target = context.CurrentTarget;
            foreach (var kv in context.SCurveResults.Where(x => target.Wells.Contains(x.Key)))
            {
                // A fitted well whose KneeCycle is not positive is set to 0 here, whatever Ct the
                // base step gave it.
                target.WcResults[kv.Key.WellIndex].Ct = kv.Value.KneeCycle > 0 ? kv.Value.KneeCycle : 0;
            }
        }
    }
}
