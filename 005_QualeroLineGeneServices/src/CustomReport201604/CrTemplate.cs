/*
 * A template file-name pattern, where '*' is a wildcard, and the kit names it covers.
 */
using System.Collections.Generic;

namespace Qualero.LineGene.Services.CustomReport201604
{
    public class CrTemplate
    {
        public string FileName { get; set; }
        public List<string> KitNames { get; set; }
    }
}
