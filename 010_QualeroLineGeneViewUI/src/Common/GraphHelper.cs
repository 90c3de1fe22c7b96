/*
 * Reads the Y value of a polyline, given as points sorted by ascending X, at an arbitrary X.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Qualero.LineGene.View.UI.Common
{
    public class GraphHelper
    {

        /// <summary>
        /// 曲线排序之后，根据X值获取对应的Y值
        /// </summary>
        public static double GetYCrossValue(List<Point> sourceList,double currentX)
        {
            //1如果存在，直接返回对应的Y
            var pointList = sourceList.Where(p => p.X == currentX);
            // An exact X match returns the first matching point's Y. An X before the first point
            // or after the last returns that end point's Y. An empty list throws at First().
            if(pointList.Count() > 0)
            {
                return pointList.ElementAt(0).Y;
            }

            //所选的点不在曲线起始点X范围之间
            if (sourceList.First().X > currentX)
                    return sourceList.First().Y;
            //所选的点不在曲线终结点X范围之间
            if (sourceList.Last().X < currentX)
                    return sourceList.Last().Y;

            // The segment starts at the last point left of currentX and ends at the next point.
            // Example: with (1,10) and (3,20) at X = 2, the result is (2-1)*(20-10)/(3-1)+10 = 15.
            var pointFrom = sourceList.LastOrDefault(p => p.X<currentX);
            var pointTo = sourceList[sourceList.IndexOf(pointFrom)+1];

            //如果Y值相等，直接返回某个值
            if (pointFrom.Y == pointTo.Y)
                return pointFrom.Y;

            //否则通过计算来获取中间的Y值（文件中的X可能不是整数）
            return getPointYValue(pointFrom, pointTo, currentX);
        }
        /// <summary>
        /// 获取两个点连接之间的Y值
        /// </summary>
        static double getPointYValue(Point pointFrom,Point pointTo,double currentX)
        {
            //两个点连线的一元一次方程，通过它计算得到对应的Y值返回
            return (currentX - pointFrom.X) * (pointTo.Y - pointFrom.Y) / (pointTo.X - pointFrom.X) + pointFrom.Y;
        }
    }
}
