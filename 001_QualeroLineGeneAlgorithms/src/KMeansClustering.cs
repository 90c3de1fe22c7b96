namespace Qualero.LineGene.Algorithms
{
    /*
     * Reference Web Site
     * http://en.wikipedia.org/wiki/K-means_clustering
     */

    using System;
    using System.Drawing;

    /// <summary>
    /// KMeans neighbor clustering algorithm.
    /// </summary>
    public class KMeansClustering
    {
        /// <summary>
        /// Gets the raw points.
        /// </summary>
        /// <value>The raw points.</value>
        protected PointF[] RawPoints { get; private set; }

        /// <summary>
        /// Gets the cluster count.
        /// </summary>
        /// <value>The cluster count.</value>
        protected int ClusterCount { get; private set; }

        /// <summary>
        /// Gets means for each cluster.
        /// </summary>
        /// <value>The means.</value>
        public PointF[] Means { get; private set; }

        /// <summary>
        /// Stores which cluster a raw point should belong to.
        /// </summary>
        /// <value>The point assigns.</value>
        public int[] PointAssigns { get; private set; }

        /// <summary>
        /// Clustering the specified points with specified cluster count.
        /// </summary>
        /// <param name="points">Points.</param>
        /// <param name="clusterCount">Cluster count.</param>
        public void Clustering(PointF[] points, int clusterCount)
        {
            // The points array is stored as given, not copied; Means and PointAssigns are created
            // again on every call.
            this.RawPoints = points;

            this.ClusterCount = clusterCount;
            this.Means = new PointF[clusterCount];

            this.PointAssigns = new int[points.Length];

            // prevMeans starts at (0,0), so the first round only counts as converged if the means
            // round to zero.
            PointF[] prevMeans = new PointF[clusterCount];

            this.InitializeMeans();

            // Stops only when every mean stays the same to one decimal place between rounds; there
            // is no limit on the number of rounds.
            while (true)
            {
                this.Classify();
                
                int meansEqualsCount = 0;

                for (int i = 0; i < clusterCount; i++)
                {
                    this.Means[i] = this.CalculateMeans(i);

                    // prevMeans is updated only for means that moved, so each one always holds the
                    // last mean that counts as changed.
                    if (this.IsMeanEquals(this.Means[i], prevMeans[i]))
                        meansEqualsCount++;
                    else
                        prevMeans[i] = this.Means[i];
                }

              
                if (meansEqualsCount == clusterCount)
                    return;
              

            }
        }

        /// <summary>
        /// Initializes the means.
        /// </summary>
        protected virtual void InitializeMeans()
        {
            // The starting means are random picks from the points, and the same point can be
            // picked twice, so results can differ between runs.
            Random rd = new Random();

            for (int i = 0; i < ClusterCount; i++)
            {
                Means[i] = RawPoints[rd.Next(RawPoints.Length)];
            }
        }

        /// <summary>
        /// Determines whether the "mean value" is equals.
        /// </summary>
        /// <returns><c>true</c> if this instance is mean equals the specified a b; otherwise, <c>false</c>.</returns>
        /// <param name="prevMean">Previous mean.</param>
        /// <param name="currentMean">Current mean.</param>
        protected virtual bool IsMeanEquals(PointF prevMean, PointF currentMean)
        {
            // Compares values truncated to one decimal place, so 1.29 and 1.21 count as equal
            // while 1.29 and 1.30 do not.
            if ((int)(prevMean.X * 10) == (int)(currentMean.X * 10)
                && (int)(prevMean.Y * 10) == (int)(currentMean.Y * 10))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Classify.
        /// </summary>
        private void Classify()
        {
            for (int i = 0; i < this.RawPoints.Length; i++)
            {
                double distance = double.MaxValue;

                for (int j = 0; j < this.ClusterCount; j++)
                {
                    double currentDistance = this.GetDistance(this.RawPoints[i], this.Means[j]);
                    // Strict less-than means a tie goes to the lowest cluster index.
                    if (currentDistance < distance)
                    {
                        distance = currentDistance;
                        this.PointAssigns[i] = j;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the distance.
        /// </summary>
        /// <returns>The distance.</returns>
        /// <param name="p1">P1.</param>
        /// <param name="p2">P2.</param>
        private double GetDistance(PointF p1, PointF p2)
        {
            // Returns the squared Euclidean distance; no square root is needed because it is only
            // used to compare distances.
            return Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2);
        }

        /// <summary>
        /// Calculates the means.
        /// </summary>
        /// <returns>The means.</returns>
        /// <param name="clusterIndex">Cluster index.</param>
        private PointF CalculateMeans(int clusterIndex)
        {
            PointF means = new PointF();
            int count = 0;

            for (int i = 0; i < this.RawPoints.Length; i++)
            {
                if (this.PointAssigns[i] == clusterIndex)
                {
                    means.X += this.RawPoints[i].X;
                    means.Y += this.RawPoints[i].Y;
                    count++;
                }
            }

            // If a cluster has no points, it keeps its previous mean.
            if (count == 0)
                return this.Means[clusterIndex];

            means.X /= count;
            means.Y /= count;

            return means;
        }
    }
}
