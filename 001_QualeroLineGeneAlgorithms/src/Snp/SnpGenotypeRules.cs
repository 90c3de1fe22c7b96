namespace Qualero.LineGene.Algorithms.Snp
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// SNP 分型规则.
    /// </summary>
    /// <remarks>
    /// Ct: 等位基因的 Ct 大于 0 且不超过其阈值 (阈值不大于 0 时不限) 即为扩增; 只有 1 扩增为纯合 1,
    /// 只有 2 扩增为纯合 2, 都扩增为杂合, 都不扩增为无法判定 (阴性或水孔为 NTC).
    /// 荧光: 两个等位基因的荧光都低于各自通道的 Ct 阈值 (到取数循环还没扩增) 的孔为无信号 (无法判定 / NTC);
    /// 其余按聚类: 两轴各除以该轴最大荧光 (至少为另一轴最大值的 <see cref="MinAxisScale"/> 倍, 以免只有噪声的轴被放大),
    /// 以原点、纯合 1、纯合 2、杂合四个位置为初始中心做 K-Means 聚类, 再按各类中心命名:
    /// 中心两轴之和小于 <see cref="LowSignal"/> 为无信号 (无法判定 / NTC), 否则按中心角度
    /// (小于 <see cref="Homozygote1MaxAngle"/> 度纯合 1, 大于 <see cref="Homozygote2MinAngle"/> 度纯合 2, 其间杂合).
    /// </remarks>
    internal static class SnpGenotypeRules
    {
        /// <summary>
        /// 无信号: 归一化后两轴之和的上限.
        /// </summary>
        public const double LowSignal = 0.3;

        /// <summary>
        /// 纯合的中心贴近坐标轴; 杂合的角度随板上有无两种纯合而变 (两种都有约 45 度, 缺纯合 2 时约 60 度,
        /// 缺纯合 1 时约 30 度, 因为缺的那一轴以杂合的荧光为最大值), 所以杂合的角度范围取得宽.
        /// </summary>
        public const double Homozygote1MaxAngle = 15;

        public const double Homozygote2MinAngle = 75;

        /// <summary>
        /// 一轴的归一化尺度至少是另一轴最大荧光的这个倍数.
        /// </summary>
        public const double MinAxisScale = 0.25;

        /// <summary>
        /// 聚类坐标的放大倍数: K-Means 以 0.1 为单位判断收敛, 放大后收敛判断足够细.
        /// </summary>
        private const float ClusterScale = 1000f;

        /// <summary>
        /// 初始聚类中心 (归一化坐标): 原点、纯合 1、纯合 2、杂合.
        /// </summary>
        private static readonly PointF[] Seeds =
        {
            new PointF(0, 0),
            new PointF(1, 0),
            new PointF(0, 1),
            new PointF(0.6f, 0.6f),
        };

        /// <summary>
        /// 按 X/Y Ct 阈值分型.
        /// </summary>
        public static SnpGenotype ClassifyByCt(double ct1, double ct2, double xCtThreshold, double yCtThreshold, bool isNtc)
        {
            bool allele1 = IsAmplified(ct1, xCtThreshold);
            bool allele2 = IsAmplified(ct2, yCtThreshold);
            if (allele1 && allele2)
                return SnpGenotype.Heterozygote;
            if (allele1)
                return SnpGenotype.Homozygote1;
            if (allele2)
                return SnpGenotype.Homozygote2;
            return SnpHelper.NoSignalGenotype(isNtc);
        }

        /// <summary>
        /// 聚类分型. <paramref name="data"/> 每项为 (等位基因 1, 等位基因 2) 的荧光;
        /// <paramref name="signalLevels"/> 每项为两个等位基因的扩增阈值 (荧光两者都低于它为无信号; 不大于 0 表示未知).
        /// </summary>
        public static SnpGenotype[] ClassifyByFluorescence(IList<double[]> data, IList<double[]> signalLevels, IList<bool> isNtc)
        {
            SnpGenotype[] genotypes = new SnpGenotype[data.Count];
            if (data.Count == 0)
                return genotypes;

            double maxX = data.Max(x => x[0]);
            double maxY = data.Max(x => x[1]);
            double scaleX = Math.Max(maxX, MinAxisScale * maxY);
            double scaleY = Math.Max(maxY, MinAxisScale * maxX);
            if (scaleX <= 0 || scaleY <= 0)
            {
                for (int i = 0; i < genotypes.Length; i++)
                    genotypes[i] = SnpHelper.NoSignalGenotype(isNtc[i]);
                return genotypes;
            }

            PointF[] points = data
                .Select(x => new PointF((float)(x[0] / scaleX) * ClusterScale, (float)(x[1] / scaleY) * ClusterScale))
                .ToArray();
            SeededKMeansClustering clustering = new SeededKMeansClustering(
                Seeds.Select(p => new PointF(p.X * ClusterScale, p.Y * ClusterScale)).ToArray());
            clustering.Clustering(points, Seeds.Length);

            SnpGenotype[] clusterNames = clustering.Means
                .Select(m => NameCentre(m.X / ClusterScale, m.Y / ClusterScale))
                .ToArray();
            for (int i = 0; i < genotypes.Length; i++)
            {
                SnpGenotype genotype = IsBelowSignalLevels(data[i], signalLevels[i])
                    ? SnpGenotype.Undetermined
                    : clusterNames[clustering.PointAssigns[i]];
                genotypes[i] = genotype == SnpGenotype.Undetermined ? SnpHelper.NoSignalGenotype(isNtc[i]) : genotype;
            }
            return genotypes;
        }

        /// <summary>
        /// 按归一化的聚类中心命名: 信号低为无法判定, 否则按角度.
        /// </summary>
        private static SnpGenotype NameCentre(double x, double y)
        {
            if (double.IsNaN(x) || double.IsNaN(y) || x + y < LowSignal)
                return SnpGenotype.Undetermined;

            double angle = Math.Atan2(y, x) * 180 / Math.PI;
            if (angle < Homozygote1MaxAngle)
                return SnpGenotype.Homozygote1;
            if (angle > Homozygote2MinAngle)
                return SnpGenotype.Homozygote2;
            return SnpGenotype.Heterozygote;
        }

        private static bool IsBelowSignalLevels(double[] data, double[] levels)
        {
            return levels[0] > 0 && levels[1] > 0 && data[0] < levels[0] && data[1] < levels[1];
        }

        private static bool IsAmplified(double ct, double threshold)
        {
            return ct > 0 && (threshold <= 0 || ct <= threshold);
        }

        /// <summary>
        /// 从给定位置开始的 K-Means, 结果可重复.
        /// </summary>
        private class SeededKMeansClustering : KMeansClustering
        {
            private readonly PointF[] _seeds;

            public SeededKMeansClustering(PointF[] seeds)
            {
                _seeds = seeds;
            }

            protected override void InitializeMeans()
            {
                for (int i = 0; i < ClusterCount; i++)
                    Means[i] = _seeds[i];
            }
        }
    }
}
