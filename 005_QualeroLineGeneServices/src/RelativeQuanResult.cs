/*
 * Plain data holder pairing a Sample and a Detector with three double values, Max, Min and Avg,
 * all freely settable and never computed here.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class RelativeQuanResult
    {
        public Sample Sample
        {
            get;
            set;
        }

        public Detector Detector
        {
            get;
            set;
        }

        public double Max
        {
            get;
            set;
        }

        public double Min
        {
            get;
            set;
        }

        public double Avg
        {
            get;
            set;
        }
    }
}
