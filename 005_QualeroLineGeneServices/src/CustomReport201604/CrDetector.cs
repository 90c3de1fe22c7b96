/*
 * Describes one kit detector: its name, a type fixed at construction, and the dye names it needs.
 */
using System.Collections.Generic;

namespace Qualero.LineGene.Services.CustomReport201604
{
    public class CrDetector
    {
        public string Name { get; set; }
        public CrDetectorType DetectorType { get; private set; }
        public List<string> Dyes { get; set; }

        public CrDetector(CrDetectorType detectorType)
        {
            DetectorType = detectorType;
        }
    }
}
