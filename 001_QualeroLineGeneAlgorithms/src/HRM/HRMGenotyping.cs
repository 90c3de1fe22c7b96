/*
 * Assigns a genotype to each normalized melt curve in three steps: reduce the curve to a feature
 * point, cluster the points, and name each cluster relative to a reference cluster. Cluster tries
 * k = 3, then 2, and keeps the first HRMKMeansClustering result that IsSeparated accepts;
 * otherwise all points form one cluster. HRMKMeansClustering changes only how KMeansClustering
 * seeds its means and when a mean counts as unchanged. The returned array runs parallel to the
 * input curves, which lets HRMAnalysisAlgorithm copy genotypes back by index.
 */
namespace Qualero.LineGene.Algorithms.HRM
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// HRM 分型: 按归一化曲线的两个特征聚类, 再给各类命名基因型.
    /// </summary>
    /// <remarks>
    /// 特征 (都是温度, °C): X = 曲线降到 50 % 的温度 (T50, 整体平移), Y = 从 80 % 降到 20 % 所跨的温度 (宽度, 形状).
    /// 先用 k-means 分 3 类, 各类均值两两分不开时分 2 类, 仍分不开时为 1 类.
    /// 命名: 参考类 (参考孔所在的类, 没有参考孔时为孔数最多的类) 为 Homozygote1; 其余只有一类时, 宽度与参考类
    /// 相差超过 25 % 为 Heterozygote (形状改变), 否则为 Homozygote2 (整体平移); 其余有两类时宽度变化大的为
    /// Heterozygote, 另一类为 Homozygote2.
    /// </remarks>
    internal static class HRMGenotyping
    {
        public const int MaxClusterCount = 3;

        /// <summary>
        /// 两类均值至少相距 0.2 °C 才算分得开.
        /// </summary>
        public const double MinClusterDistance = 0.2;

        /// <summary>
        /// 两类均值的距离还要至少为两类离散程度 (到均值的均方根距离) 之和的 1.5 倍.
        /// </summary>
        public const double ClusterSpreadFactor = 1.5;

        /// <summary>
        /// 宽度相对参考类的变化超过该比例时为形状改变 (杂合).
        /// </summary>
        public const double ShapeChangeRatio = 0.25;

        /// <summary>
        /// 给有熔解信号的曲线分型.
        /// </summary>
        /// <param name="temps">温度, 升序.</param>
        /// <param name="curves">归一化荧光.</param>
        /// <param name="referenceIndex">参考曲线在 <paramref name="curves"/> 中的下标; 没有时为 -1.</param>
        public static SnpGenotype[] Classify(double[] temps, IList<double[]> curves, int referenceIndex)
        {
            SnpGenotype[] genotypes = new SnpGenotype[curves.Count];
            // No curves means an empty result, which avoids averaging and clustering nothing.
            if (curves.Count == 0)
                return genotypes;

            PointF[] points = curves.Select(c => GetFeature(temps, c)).ToArray();
            PointF[] means;
            int[] assigns = Cluster(points, out means);

            // Without a reference, the most populated cluster is used; stable ordering gives ties
            // to the lowest cluster index.
            int referenceCluster = referenceIndex >= 0
                ? assigns[referenceIndex]
                : Enumerable.Range(0, means.Length).OrderByDescending(c => assigns.Count(a => a == c)).First();

            SnpGenotype[] names = new SnpGenotype[means.Length];
            names[referenceCluster] = SnpGenotype.Homozygote1;
            // The 0.01 °C floor keeps the threshold positive when the reference width is zero or
            // negative.
            double referenceWidth = Math.Max(means[referenceCluster].Y, 0.01);
            // The other clusters are ordered by how far their width is from the reference width,
            // largest first.
            int[] others = Enumerable.Range(0, means.Length)
                .Where(c => c != referenceCluster)
                .OrderByDescending(c => Math.Abs(means[c].Y - means[referenceCluster].Y))
                .ToArray();
            if (others.Length == 1)
            {
                // For example, a reference width of 2.0 °C sets the limit at 0.5, so a width of
                // 2.6 gives Heterozygote and 2.3 gives Homozygote2.
                bool shapeChanged = Math.Abs(means[others[0]].Y - means[referenceCluster].Y) > ShapeChangeRatio * referenceWidth;
                names[others[0]] = shapeChanged ? SnpGenotype.Heterozygote : SnpGenotype.Homozygote2;
            }
            else if (others.Length == 2)
            {
                // With three clusters the larger width change is named Heterozygote without any
                // ratio test.
                names[others[0]] = SnpGenotype.Heterozygote;
                names[others[1]] = SnpGenotype.Homozygote2;
            }

            // With a single cluster only Homozygote1 is set, and every curve gets it.
            for (int i = 0; i < genotypes.Length; i++)
                genotypes[i] = names[assigns[i]];
            return genotypes;
        }

        /// <summary>
        /// 特征: (T50, T20 - T80).
        /// </summary>
        private static PointF GetFeature(double[] temps, double[] curve)
        {
            double t50 = GetLevelTemp(temps, curve, 50);
            // On a falling curve T20 lies above T80, so the width is positive.
            double width = GetLevelTemp(temps, curve, 20) - GetLevelTemp(temps, curve, 80);
            return new PointF((float)t50, (float)width);
        }

        /// <summary>
        /// 曲线最后一次 (从高温侧找) 降到 <paramref name="level"/> 的温度, 相邻两点间线性插值.
        /// </summary>
        internal static double GetLevelTemp(double[] temps, double[] curve, double level)
        {
            int last = curve.Length - 1;
            int i = last;
            // The scan walks down from the hottest point past values below level, so i stops at
            // the last point at or above level.
            while (i >= 0 && curve[i] < level)
                i--;
            // If the whole curve is below level, the result is the lowest temperature.
            if (i < 0)
                return temps[0];
            // If even the hottest point is at or above level, the result is the highest
            // temperature.
            if (i == last)
                return temps[last];
            // Here curve[i] >= level > curve[i + 1], so fraction is in [0, 1). For example, 60 at
            // 80 °C and 40 at 81 °C with level 50 give 80.5 °C.
            double fraction = (curve[i] - level) / (curve[i] - curve[i + 1]);
            return temps[i] + fraction * (temps[i + 1] - temps[i]);
        }

        /// <summary>
        /// 从多到少试类数, 取各类两两分得开的第一个; 都分不开时全部为一类.
        /// </summary>
        private static int[] Cluster(PointF[] points, out PointF[] means)
        {
            // Capping k at the count of distinct points lets farthest-point seeding pick k
            // distinct seeds.
            int distinctCount = points.Distinct().Count();
            // A single point, or all points equal, skips the loop and falls through to one
            // cluster.
            for (int k = Math.Min(MaxClusterCount, distinctCount); k >= 2; k--)
            {
                HRMKMeansClustering kmeans = new HRMKMeansClustering();
                kmeans.Clustering(points, k);
                if (IsSeparated(points, kmeans.PointAssigns, kmeans.Means))
                {
                    means = kmeans.Means;
                    return kmeans.PointAssigns;
                }
            }
            // The fallback puts the only mean at the centroid and assigns every point to cluster
            // 0.
            means = new[] { new PointF(points.Average(p => p.X), points.Average(p => p.Y)) };
            return new int[points.Length];
        }

        /// <summary>
        /// 每类都有点, 且任意两类均值的距离不小于 <see cref="MinClusterDistance"/>
        /// 与 <see cref="ClusterSpreadFactor"/> 倍的两类离散程度之和.
        /// </summary>
        private static bool IsSeparated(PointF[] points, int[] assigns, PointF[] means)
        {
            double[] spreads = new double[means.Length];
            for (int c = 0; c < means.Length; c++)
            {
                PointF[] members = points.Where((p, i) => assigns[i] == c).ToArray();
                if (members.Length == 0)
                    return false;
                // Spread is the RMS distance from the cluster's members to its mean.
                spreads[c] = Math.Sqrt(members.Average(p => Distance2(p, means[c])));
            }
            for (int a = 0; a < means.Length; a++)
            {
                for (int b = a + 1; b < means.Length; b++)
                {
                    double distance = Math.Sqrt(Distance2(means[a], means[b]));
                    // For example, spreads of 0.1 and 0.15 require means at least max(0.2, 0.375)
                    // = 0.375 apart.
                    if (distance < MinClusterDistance || distance < ClusterSpreadFactor * (spreads[a] + spreads[b]))
                        return false;
                }
            }
            return true;
        }

        internal static double Distance2(PointF p1, PointF p2)
        {
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;
            return dx * dx + dy * dy;
        }
    }

    /// <summary>
    /// 结果确定的 k-means: 初始均值取最远点 (先取离全体均值最远的点, 再依次取离已选各点最远的点),
    /// 各类均值不再变化 (或满 100 轮) 时结束; 空类的均值 (NaN) 视为不变.
    /// </summary>
    internal class HRMKMeansClustering : KMeansClustering
    {
        /// <summary>
        /// This counts per mean comparison, so the limit below is multiplied by ClusterCount.
        /// </summary>
        private const int MaxRounds = 100;

        private int comparedCount;

        protected override void InitializeMeans()
        {
            // The count restarts for each clustering run.
            comparedCount = 0;
            PointF center = new PointF(RawPoints.Average(p => p.X), RawPoints.Average(p => p.Y));
            List<PointF> seeds = new List<PointF>();
            // The first seed is the point farthest from the centroid; stable ordering takes the
            // first such point on ties, so results repeat for the same input.
            seeds.Add(RawPoints.OrderByDescending(p => HRMGenotyping.Distance2(p, center)).First());
            while (seeds.Count < ClusterCount)
            {
                // Each further seed is the point whose distance to its nearest chosen seed is
                // largest.
                seeds.Add(RawPoints.OrderByDescending(p => seeds.Min(s => HRMGenotyping.Distance2(p, s))).First());
            }
            for (int i = 0; i < ClusterCount; i++)
            {
                Means[i] = seeds[i];
            }
        }

        protected override bool IsMeanEquals(PointF prevMean, PointF currentMean)
        {
            comparedCount++;
            // Beyond MaxRounds × ClusterCount comparisons, every mean reports equal.
            if (comparedCount > MaxRounds * ClusterCount)
                return true;
            // A mean that stays NaN (an empty cluster) counts as unchanged, because NaN never
            // equals itself under ==.
            if (float.IsNaN(prevMean.X) && float.IsNaN(currentMean.X))
                return true;
            return prevMean == currentMean;
        }
    }
}
