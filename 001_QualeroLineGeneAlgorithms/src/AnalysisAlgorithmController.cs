/*
 * Chooses and runs the analysis steps for an experiment according to the reason given at
 * construction. Execute maps each targeted reason to a narrow rerun: SNP cycle or setting changes
 * rerun only the SNP algorithm, a melt threshold change recounts melt peaks and, for HRM
 * experiments, reruns HRM, and a pre/post melt region change recomputes only HRM difference data.
 * Any other reason falls through to ExecuteNormal, which runs curve analysis when the experiment
 * has quantitative results and melt analysis when it has melt results. Every algorithm works on
 * the same Experiment object that was passed in.
 */
namespace Qualero.LineGene.Algorithms
{
    using Melt;
    using Models;
    using Relative;
    using Snp;
    using Algorithms.HRM;

    /// <summary>
    /// 分析算法控制器.
    /// </summary>
    /// <remarks>
    /// 调用一次 <see cref="AnalysisAlgorithmController.Execute"/> 方法，会
    /// 根据 <see cref="AnalysisAlgorithmController.Reason"/> 属性的值，从
    /// 单分析批量分析接口中创建对应的 <see cref="IAnalysisAlgorithm"/> 实例，
    /// 并将指定的<paramref name="exper"/>实验传给 <see cref="IAnalysisAlgorithm.Execute"/> 方法
    /// </remarks>
    internal class AnalysisAlgorithmController : IAnalysisAlgorithm
    {
        /// <summary>
        /// 分析原因. 目前可能的值有：
        /// 1.非SNP的 CT 阈值改变；
        /// 2.SNP的 循环数改变；
        /// 3.SNP的 设置或阈值改变；
        /// 4.HRM 的 分析区域改变.
        /// 默认值为正常。<see cref="AnalysisReason"/>
        /// </summary>
        public readonly AnalysisReason Reason;

        static int index;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalysisAlgorithmController"/> class.
        /// </summary>
        /// <param name="reason">Reason.</param>
        public AnalysisAlgorithmController(AnalysisReason reason) {
            Reason = reason;
        }

        /// <summary>
        /// Execute the specified exper.
        /// </summary>
        /// <param name="exper">Exper.</param>
        public void Execute(Experiment exper) {
            // Both SNP branches build a fresh SnpAnalysisAlgorithm and differ only in the
            // SnpAnalysisReason assigned before Execute, so the reason has to be set before the
            // call.
            if (Reason == AnalysisReason.SnpCycleChanged) {
                SnpAnalysisAlgorithm algorithm = new SnpAnalysisAlgorithm();
                algorithm.AnalysisReason = SnpAnalysisReason.CycleChanged;
                algorithm.Execute(exper);
            }

            else if (Reason == AnalysisReason.SnpSettingChanged) {
                SnpAnalysisAlgorithm algorithm = new SnpAnalysisAlgorithm();
                algorithm.AnalysisReason = SnpAnalysisReason.SnpSettingChanged;
                algorithm.Execute(exper);
            }

            else if (Reason == AnalysisReason.MeltThresholdChanged) {
                //熔解阈值改变
                MeltPeakCountAlgorithm algorithm1 = new MeltPeakCountAlgorithm();
                // Every experiment type gets its melt peaks recounted; only HRM experiments also
                // rerun the full HRM algorithm.
                algorithm1.Execute(exper);

                if (exper.Properties.ExperimentType == ExperimentType.Hrm)
                {
                    //HRM
                    Algorithms.HRM.HRMAnalysisAlgorithm hrmAlgorithm = new Algorithms.HRM.HRMAnalysisAlgorithm();
                    hrmAlgorithm.Execute(exper);
                }

            }

            else if (Reason == AnalysisReason.PrePostMeltRegionChanged) {
                //HRM 的 预融解区域-后融解区域 改变，只改变前熔解荧光值、熔解荧光值列表 及 差异曲线值
                HRMDifferenceAlgorithm hRM = new HRMDifferenceAlgorithm();
                // Only the difference data is recalculated for this reason; CT, melt peak and SNP
                // results are not rerun.
                hRM.CalculateDifferenceData(exper);
            }

            else
            {
                // Covers the normal reason and any value not matched above.
                ExecuteNormal(exper);
            
            }
        }

        /// <summary>
        /// 正常分析
        /// </summary>
        /// <param name="exper">Exper.</param>
        private void ExecuteNormal(Experiment exper) {

            #region 1.曲线分析

            // The CT algorithm is looked up by the name in the experiment's CT setting on every
            // call, and relative or SNP analysis follows it only for those experiment types.
            if (exper.HasQuanResult()) {
                // 获取CT分析方法

                // 注意1：此时的 Experiment.Analysis.Setting.Algorithm.Name 不是我们要使用的(可能是暂时用来测试的)
                // 因此在这里要从实验分析算法列表中重新查找。
                IAnalysisAlgorithm algorithm = (AlgorithmManager.Analysis as IAnalysisAlgorithmManagerEx).GetCtAlgorithm(exper.Analysis.Setting.CtSetting.AlgorithmName);
                algorithm.Execute(exper);

                // 相对定量
                if (exper.Properties.ExperimentType == ExperimentType.Relative) {
                    RelativeAnalysisAlgorithm algo = new RelativeAnalysisAlgorithm();
                    algo.Execute(exper);
                }

                else if (exper.Properties.ExperimentType == ExperimentType.Snp)
                {
                    SnpAnalysisAlgorithm algo = new SnpAnalysisAlgorithm();
                    algo.Execute(exper);
                }
            }
            #endregion

            #region 溶解分析
            // Melt analysis does not depend on the quantitative block, so an experiment with both
            // kinds of result runs both, CT first. After the generic melt algorithm, SNP
            // experiments get SNP melt analysis and HRM experiments get HRM analysis.
            if (exper.HasMeltResult())
            {
                // 熔解分析算法
                Algorithms.Melt.MeltAnalysisAlgorithm meltAlgorithm = new Algorithms.Melt.MeltAnalysisAlgorithm();
                meltAlgorithm.Execute(exper);

                if (exper.Properties.ExperimentType == ExperimentType.Snp)
                {
                    Algorithms.Snp.SnpMeltAnalysisAlgorithm algo = new Algorithms.Snp.SnpMeltAnalysisAlgorithm();
                    algo.Execute(exper);
                }

                if (exper.Properties.ExperimentType == ExperimentType.Hrm)
                {
                    //HRM
                    Algorithms.HRM.HRMAnalysisAlgorithm hrmAlgorithm = new Algorithms.HRM.HRMAnalysisAlgorithm();
                    hrmAlgorithm.Execute(exper);
                }
            }
            #endregion

        }
        }
}
