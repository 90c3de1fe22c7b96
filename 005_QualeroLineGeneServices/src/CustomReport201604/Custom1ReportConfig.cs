/*
 * Holds the parsed custom report config and answers two lookups over it. FindTemplateByFileName
 * turns each template file name into a whole-string regex, with '*' standing for any run of
 * characters, and returns the first match in list order, or null. FindKitsByAqAssays decodes each
 * assay title into a detector name and a dye name. It returns every kit in which each detector's
 * dyes all appear among the assays that carry that detector's name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.CustomReport201604
{
    public class Custom1ReportConfig
    {
        public List<CrKit> Kits { get; set; }
        public List<CrTemplate> Templates { get; set; }
        public List<CrField> Fields { get; set; }

        public CrTemplate FindTemplateByFileName(string fileName)
        {
            foreach (var item in Templates)
            {
                // Other characters keep their regex meaning, so "*.pcr" becomes "^.*.pcr$" and its
                // '.' matches any character.
                var pattern = "^" + item.FileName.Replace("*", ".*") + "$";
                if (Regex.IsMatch(fileName, pattern))
                {
                    return item;
                }
            }

            return null;
        }

        public List<CrKit> FindKitsByAqAssays(IEnumerable<AqReportAssayItem> aqAssays)
        {
            var aqAssayTitles = aqAssays.Select(x =>
            {
                string detectorName, dyeName;
                Custom1ReportHelper.DecodeAqAssayTitle(x.Title, out detectorName, out dyeName);
                return new KeyValuePair<string, string>(detectorName, dyeName);
            });
            var result = new List<CrKit>();
            foreach (var kit in Kits)
            {
                // A kit with an empty detector list passes this loop and matches every sample.
                bool match = true;
                foreach (var detector in kit.Detectors)
                {
                    // aqAssayTitles is a lazy query, so the titles are decoded again for each
                    // detector.
                    string[] dyeNames = aqAssayTitles.Where(x => x.Key == detector.Name).Select(x => x.Value).Distinct().ToArray();
                    if (dyeNames.Length < detector.Dyes.Count)
                    {
                        match = false;
                        break;
                    }
                    if (detector.Dyes.Any(x => !dyeNames.Contains(x)))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    result.Add(kit);
                }
            }
            return result;
        }
    }
}
