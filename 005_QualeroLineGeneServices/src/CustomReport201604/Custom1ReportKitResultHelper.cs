/*
 * For each sample in the experiment's custom report items, finds the kits whose detectors are all
 * present. It then builds a condition string with one character per detector dye and picks the
 * first kit result whose Cond fits that string. The chosen results are cached per sample id in the
 * experiment's TempCaches. CalculateSampleKitResults must run before GetCachedSampleKitResults is
 * called for a sample, because that lookup uses the dictionary indexer and throws
 * KeyNotFoundException for an unknown id. A new run replaces each sample's earlier entry.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.CustomReport201604
{
    public static class Custom1ReportKitResultHelper
    {
        /// <summary>
        /// The TempCaches key under which the per-sample result dictionary is stored.
        /// </summary>
        private static readonly string CK_Custom1ReportCrResult = "Custom1ReportCrResult";

        public static void CalculateSampleKitResults(Experiment exper)
        {
            var config = Custom1ReportHelper.GetCustom1ReportConfig(exper);
            ExperReportItemCollection customReportItems = exper.Report.Custom1Items;
            foreach (var sample in customReportItems)
            {
                var kitResults = new List<CrSampleKitResult>();

                var kit2 = config.FindKitsByAqAssays(sample.AqAssays);

                foreach (CrKit kit in kit2)
                {
                    var cond = new List<char>();
                    // Positions follow detector order, then dye order within each detector. For
                    // example, an SNP detector with dyes D1 and D2 followed by an IC detector with
                    // dye D3 gives the positions D1, D2, D3.
                    var aqAssayNames = kit.Detectors.SelectMany(x => x.Dyes.Select(dye => Custom1ReportHelper.EncodeAqAssayTitle(x.Name, dye))).ToArray();
                    foreach (var aqAssayTitle in aqAssayNames)
                    {
                        var aqAssay = sample.AqAssays.FirstOrDefault(y => y.Title == aqAssayTitle);
                        if (aqAssay != null)
                        {
                            // Each position gets '1' for positive, '0' for negative, 'x' for any
                            // other conclusion, and '?' when the sample has no assay with that
                            // title. For example, "10x" means positive, negative, then
                            // undetermined.
                            if (aqAssay.Conclusion == AqResultConclusion.Positive)
                            {
                                cond.Add('1');
                            }
                            else if (aqAssay.Conclusion == AqResultConclusion.Negative)
                            {
                                cond.Add('0');
                            }
                            else
                            {
                                cond.Add('x');
                            }
                        }
                        else
                        {
                            cond.Add('?');
                        }

                    }

                    // Cond must have the same length as the built string. A '?' in Cond matches
                    // any character, and any other character must match exactly. So Cond "1?" fits
                    // "10", "11" and "1x", while "10" does not fit "1x". The first fitting result
                    // in config order wins.
                    var result = kit.Results.FirstOrDefault(x =>
                    {
                        var a = x.Cond.ToArray();
                        if (a.Length != cond.Count)
                            return false;
                        for (int i = 0; i < a.Length; i++)
                        {
                            if (a[i] != '?' && a[i] != cond[i])
                            {
                                return false;
                            }                           
                        }
                        return true;
                    });

                    // When no result fits, a CrResult holding only the built condition string is
                    // stored, with no gene type, medication or velocity.
                    if (result != null)
                    {
                        kitResults.Add(new CrSampleKitResult()
                        {
                            SampleId = sample.SampleId,
                            KitName = kit.Name,
                            Result = result
                        });
                    }
                    else
                    {
                        //cond 不可定性的情况
                        kitResults.Add(new CrSampleKitResult()
                        {
                            SampleId = sample.SampleId,
                            KitName = kit.Name,
                            Result = new CrResult() { Cond = new string(cond.ToArray()) }
                        });
                    }
                }

                SaveSampleKitResults(exper, sample, kitResults);
            }
        }

        private static void SaveSampleKitResults(Experiment exper, ExperReportItem sample,IEnumerable<CrSampleKitResult> kitResults)
        {
            // Assigning through the indexer replaces any list stored earlier for the same sample
            // id.
            GetOrCreatedKitResultCache(exper)[sample.SampleId] = kitResults;
        }

        public static IEnumerable<CrSampleKitResult> GetCachedSampleKitResults(Experiment exper, string sampleId)
        {
            return GetOrCreatedKitResultCache(exper)[sampleId];
        }

        private static Dictionary<string, IEnumerable<CrSampleKitResult>> GetOrCreatedKitResultCache(Experiment exper)
        {
            // The dictionary is created and stored the first time it is needed; the cast expects
            // this key to hold exactly this dictionary type.
            if (!exper.TempCaches.ContainsKey(CK_Custom1ReportCrResult))
            {
                exper.TempCaches[CK_Custom1ReportCrResult] = new Dictionary<string, IEnumerable<CrSampleKitResult>>();
            }
            return (Dictionary<string, IEnumerable<CrSampleKitResult>>) exper.TempCaches[CK_Custom1ReportCrResult];
        }
    }
}
