/*
 * Holds five values for one curve peak: the peak's X coordinate, its frequency, the Y value of the
 * peak or valley, the peak width, and a flag marking an unknown sample. No calculation happens
 * here, and each setter writes its backing field only when the new value differs.
 */
namespace Qualero.LineGene.Algorithms
{
    public class MeltPeak
    {
        private double _Tm;

        /// <summary>
        /// 曲线峰值横坐标
        /// </summary>
        public double Tm
        {
            set
            {
                // For these double fields, assigning NaN always writes, because NaN never equals
                // itself. For other values the check only skips rewriting an identical value, so
                // the result matches a plain assignment.
                if (_Tm != value)
                {
                    _Tm = value;
                }
            }
            get { return _Tm; }
        }

        private double _Rm;
        /// <summary>
        /// 曲线峰频率
        /// </summary>
        public double Rm
        {
            set
            {
                if (_Rm !=value)
                {
                    _Rm = value;
                }
            }
            get
            {
                return _Rm;
            }
        }

        private double _YValue;
        /// <summary>
        /// 曲线峰，峰谷的纵坐标
        /// </summary>
        public double YValue
        {
            set
            {
                if (_YValue != value)
                {
                    _YValue = value;
                }
            }
            get
            {
                return _YValue;
            }
        }

        private double _PeakWidth;
        /// <summary>
        /// 曲线峰宽
        /// </summary>
        public double PeakWidth
        {
            set
            {
                if (_PeakWidth!=value)
                {
                    _PeakWidth = value;
                }
            }

            get {return _PeakWidth;}
        }

        private bool _IsUnknown;

        /// <summary>
        /// 未知样品
        /// </summary>
        public bool IsUnknown
        {
            set
            {
                // The flag defaults to false, so a peak counts as a known sample until a caller
                // sets it.
                if (_IsUnknown!=value)
                {
                    _IsUnknown = value;
                }
            }

            get { return _IsUnknown; }
        }
    }
}
