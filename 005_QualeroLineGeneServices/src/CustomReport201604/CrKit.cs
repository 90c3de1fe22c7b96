/*
 * A kit from the report config: the detectors that identify it in a sample, and its candidate
 * results.
 */
using System.Collections.Generic;

namespace Qualero.LineGene.Services.CustomReport201604
{
    public class CrKit
    {
        public string Name { get; set; }
        public List<CrDetector> Detectors { get; set; }
        public List<CrResult> Results { get; set; }
    }
}
