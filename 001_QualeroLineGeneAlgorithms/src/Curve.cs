/*
 * Holds a list of Dot points and reports the smallest or largest X or Y value among them. Each of
 * the four named getters passes a fixed pair of flags to one shared lookup method.
 */
using Qualero.LineGene.Models;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Algorithms
{
    public class Curve
    {
        private List<Dot> _CurvePoint = new List<Dot>();

        public List<Dot> CurvePoint
        {
            set
            {
                if (_CurvePoint != value)
                {
                    _CurvePoint = value;
                }
            }

            get { return _CurvePoint; }
        }

        public double GetCurveMaxX()
        {
            return this.GetCurveMinMaxXY(true, false);
        }

        public double GetCurveMaxY()
        {
            return this.GetCurveMinMaxXY(false, false);
        }

        /// <summary>
        /// The x flag picks the X or Y coordinate, and the min flag picks Min or Max. For points
        /// (1,5) and (3,2), passing true,false gives 3 and false,true gives 2. An empty list
        /// returns NaN before reaching LINQ's Min or Max, which would throw on an empty sequence.
        /// </summary>
        public double GetCurveMinMaxXY(bool x, bool min)
        {
            double result = double.NaN;
            if (this.CurvePoint.Count == 0)
            {
                return result;
            }
            if (x)
            {
                if (min)
                {
                    return (from s in this.CurvePoint select s.X).Min();
                }
                return (from s in this.CurvePoint select s.X).Max();
            }
            else
            {
                if (min)
                {
                    return (from s in this.CurvePoint select s.Y).Min();
                }
                return (from s in this.CurvePoint select s.Y).Max();
            }
        }
        public double GetCurveMinX()
        {
            return this.GetCurveMinMaxXY(true, true);
        }

        public double GetCurveMinY()
        {
            return this.GetCurveMinMaxXY(false, true);
        }
    }
}
