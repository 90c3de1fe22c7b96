namespace Qualero.LineGene.Algorithms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 部分荧光曲线.
    /// </summary>
    internal class PartFlrCurve : IFlrCurve
    {
        /// <summary>
        /// The _curve.
        /// </summary>
        private readonly IFlrCurve _curve;

        /// <summary>
        /// The _point count.
        /// </summary>
        private readonly int _pointCount;

        /// <summary>
        /// 基于 <see cref="PartFlrCurve._curve"/> 之上的、绝对的相对偏移。
        /// 注意：不是荧光曲线的起始坐标
        /// </summary>
        public int BeginPointIndex { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PartFlrCurve"/> class.
        /// </summary>
        /// <param name="curve">Curve.</param>
        /// <param name="beginPointIndex">Begin point index.</param>
        /// <param name="pointCount">Point count.</param>
        public PartFlrCurve(IFlrCurve curve, int beginPointIndex, int pointCount)
        {
            // Only the start index is checked against the underlying curve; pointCount may go past
            // the end.
            if (beginPointIndex < 0 || beginPointIndex >= curve.Count())
                throw new ArgumentOutOfRangeException("beginPointIndex");

            if (pointCount < 0)
                throw new ArgumentOutOfRangeException("pointCount");

            this._curve = curve;
            this.BeginPointIndex = beginPointIndex;
            this._pointCount = pointCount;
        }

        /// <summary>
        /// Gets the begin x.
        /// </summary>
        /// <value>
        /// The begin x.
        /// </value>
        public int BeginX
        {
            // The starting X is offset from the underlying curve's start, not from zero.
            get { return this._curve.BeginX + this.BeginPointIndex; }
        }

        /// <summary>
        /// Count this instance.
        /// </summary>
        public int Count()
        {
            // Limits the count to the points left after BeginPointIndex; for example, with 40
            // points, start 35 and count 10, the result is 5.
            return Math.Min(this._pointCount, this._curve.Count() - this.BeginPointIndex);
        }

        /// <summary>
        /// Points this instance.
        /// </summary>
        public IList<IFlrCurveData> Points()
        {
            // Points are read again from the underlying curve on each call and copied into a new
            // array.
            return this._curve.Points().Skip(this.BeginPointIndex).Take(this.Count()).ToArray();
        }
    }
}
