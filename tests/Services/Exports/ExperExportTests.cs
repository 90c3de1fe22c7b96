/*
 * Tests the text export of experiments and the ExperExportItems flags it shares with the Excel
 * export. The items offered depend on which data an experiment holds and on its type.
 * ExperExportToTextService writes the chosen items either as sections of one file or as one file
 * per item in a folder. ExportTestData supplies analysed experiments with known intensities, Ct
 * values and sample names, which the assertions read back. The last tests check that the alias
 * names of one item are equal values and that every listed item is a single flag.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// Text export (job 5): which items an experiment offers, one combined file or one file per
    /// item, and the item names that the services and the Excel export share.
    /// </summary>
    public class ExperExportTests
    {
        public ExperExportTests()
        {
            ExportTestData.EnsureConfig();
        }

        private static string Text(string key)
        {
            // Column headers are messages under the ExportToText prefix.
            return I18nHelper.GetMessage("ExportToText." + key);
        }

        private static string Title(ExperExportItems item)
        {
            // A section title is the service's SR text for the item, so the tests compare against
            // what the service itself writes.
            return ExperExportToTextService.SR(item);
        }

        [Fact]
        public void GetAvailableExportTextItems_FollowsDataAndExperimentType()
        {
            var empty = new Experiment(ExperimentType.Absolute, 2, PlateType.Pt16);
            // An experiment with no data offers nothing.
            Assert.Equal(ExperExportItems.None, ExperExportHelper.GetAvailableExportTextItems(empty));

            // Every analysed experiment offers the three quantitative items, and its type adds its
            // own result item.
            const ExperExportItems Quan = ExperExportItems.QuanRawData | ExperExportItems.QuanAmpData | ExperExportItems.QuanResult;
            Assert.Equal(Quan, ExperExportHelper.GetAvailableExportTextItems(ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute)));
            Assert.Equal(Quan | ExperExportItems.RelativeResult, ExperExportHelper.GetAvailableExportTextItems(ExportTestData.CreateAnalysedExperiment(ExperimentType.GeneExpression)));
            Assert.Equal(Quan | ExperExportItems.SnpResult, ExperExportHelper.GetAvailableExportTextItems(ExportTestData.CreateAnalysedExperiment(ExperimentType.SnpAssay)));

            var melt = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            ExportTestData.AddMeltData(melt);
            // Melt data add the melt raw data and melt result items.
            Assert.Equal(Quan | ExperExportItems.MeltRawData | ExperExportItems.MeltResult, ExperExportHelper.GetAvailableExportTextItems(melt));

            var hrm = ExportTestData.CreateAnalysedExperiment(ExperimentType.HRM);
            ExportTestData.AddMeltData(hrm);
            // For HRM the melt data add the three HRM items instead of the melt result.
            Assert.Equal(Quan | ExperExportItems.MeltRawData | ExperExportItems.HRMRaw | ExperExportItems.HRMAligned | ExperExportItems.HRMDifference,
                ExperExportHelper.GetAvailableExportTextItems(hrm));
        }

        [Fact]
        public void Export_ToOneFile_WritesTheSectionsInOrder()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-text-"), "run1.txt");
            // Stale contents are written first so the test can show the export replaces the file.
            File.WriteAllText(path, "old contents");
            // The items are given results first; the output below has raw data first, which shows
            // the service imposes its own order.
            var items = new[]
            {
                new ExperExportSelectItem(ExperExportItems.QuanResult, "Ct"),
                new ExperExportSelectItem(ExperExportItems.QuanRawData, "Raw"),
            };

            new ExperExportToTextService(false).Export(exper, items, path);

            string[] lines = File.ReadAllLines(path);
            // Sections follow the service's own order (raw data before results), two blank lines
            // apart, and the old file is replaced.
            Assert.Equal(Title(ExperExportItems.QuanRawData), lines[0]);
            int resultTitle = Array.IndexOf(lines, Title(ExperExportItems.QuanResult));
            Assert.True(resultTitle > 0);
            Assert.Equal(string.Empty, lines[resultTitle - 1]);
            Assert.Equal(string.Empty, lines[resultTitle - 2]);
            Assert.DoesNotContain("old contents", lines);

            // Raw data: one table per dye, smoothed intensities of the scanned cycles.
            string[] header = lines[2].Split('\t');
            // Seven fixed columns come first, then one column per cycle numbered from 1.
            Assert.Equal(new[] { Text("Well"), Text("Task"), Text("SampleID"), Text("SampleName"), Text("StdConcentration"), Text("Target"), Text("Dye"), "1" }, header.Take(8).ToArray());
            Assert.Equal(7 + ExportTestData.Cycles, header.Length);
            string[] a1 = lines[3].Split('\t');
            // The first two cycle values for A1 are 100 and 110.
            Assert.Equal(new[] { "A1", I18nHelper.GetMessage("ExportToText.AssayTaskType.Standard"), "S1", "Serum", ConcentrationHelper.Format(1000), "GeneA", "FAM", "100", "110" }, a1.Take(9).ToArray());
            Assert.Equal("A2", lines[4].Split('\t')[0]);
            Assert.Equal("A3", lines[5].Split('\t')[0]);

            // Results: Ct rounded to two decimals with the replicate mean and SD.
            string a2 = lines.Skip(resultTitle).First(x => x.StartsWith("A2\t"));
            // After the fixed columns come the well's Ct (25.46), the replicate mean (25.6) and
            // the SD (0.2).
            Assert.Equal(new[] { "A2", I18nHelper.GetMessage("ExportToText.AssayTaskType.Unknown"), "S2", "Plasma", "GeneA", "FAM", "25.46", "25.6", "0.2" }, a2.Split('\t').Take(9).ToArray());
        }

        [Fact]
        public void Export_ToFolder_WritesOneFilePerItem()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            string dir = ExportTestData.NewTempDir("linegene-text-");
            var items = new[]
            {
                new ExperExportSelectItem(ExperExportItems.QuanRawData, "Raw") { FileName = "Run1 raw:data" },
                new ExperExportSelectItem(ExperExportItems.QuanAmpData, "Amp") { FileName = "Run1-amp.TXT" },
            };

            new ExperExportToTextService(true).Export(exper, items, dir);

            // Ordinal ordering makes the comparison independent of the order the file system
            // returns files in.
            Assert.Equal(new[] { "Run1 rawdata.txt", "Run1-amp.TXT" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray());
            string[] raw = File.ReadAllLines(Path.Combine(dir, "Run1 rawdata.txt"));
            Assert.Equal(Title(ExperExportItems.QuanRawData), raw[0]);
            // The service was asked for unsmoothed data: the raw intensities are written.
            Assert.Equal(new[] { "100.5", "110.5" }, raw[3].Split('\t').Skip(7).Take(2).ToArray());
            string[] amp = File.ReadAllLines(Path.Combine(dir, "Run1-amp.TXT"));
            Assert.Equal(Title(ExperExportItems.QuanAmpData), amp[0]);
            // Amplification data are the analysed curves of the wells that have one.
            Assert.Equal(new[] { "A1", "A2", "A3", "A1", "A2", "A3" }, amp.Skip(2).Where(x => x.Length > 0 && !x.StartsWith(Text("Well"))).Select(x => x.Split('\t')[0]).ToArray());
            // A1's curve starts at 0 and then 10.
            Assert.Equal(new[] { "0", "10" }, amp[3].Split('\t').Skip(7).Take(2).ToArray());
        }

        [Fact]
        public void ExperExportItems_NamesOfOneItemShareOneValue()
        {
            // The services set the first name of each pair, the Excel export reads the second.
            Assert.Equal(ExperExportItems.QuanAmpData, ExperExportItems.QuanAmpResults);
            Assert.Equal(ExperExportItems.QuanAmpData, ExperExportItems.QuanAmp);
            Assert.Equal(ExperExportItems.MeltDetailResult, ExperExportItems.MeltDetailsResult);
            Assert.Equal(ExperExportItems.EndPointResults, ExperExportItems.EndPoint);
            Assert.Equal(ExperExportItems.QuanCtResults, ExperExportItems.QuanCt);
            Assert.Equal(ExperExportItems.QuantPlateResults, ExperExportItems.QuanPlate);
            Assert.Equal(ExperExportItems.AllelicDisResults, ExperExportItems.AllelicDiscrimination);
            Assert.Equal(ExperExportItems.GeneExpressionResults, ExperExportItems.GeneExpression);
            Assert.Equal(ExperExportItems.MeltAmpResults, ExperExportItems.MeltAmp);
            Assert.Equal(ExperExportItems.MeltDerResults, ExperExportItems.MeltDer);
            Assert.Equal(ExperExportItems.MeltPeakResults, ExperExportItems.MeltingPeaks);
            Assert.Equal(ExperExportItems.MeltPlateResults, ExperExportItems.MeltPlate);

            // Texts and file titles come from the first name, whichever alias was used.
            Assert.Equal("QuanAmpData", I18nHelper.GetEnumName(ExperExportItems.QuanAmp));
            Assert.Equal(I18nHelper.GetMessage("ExperExportItems.QuanAmpData"), I18nHelper.GetEnumText(ExperExportItems.QuanAmpResults));
            Assert.Equal(I18nHelper.GetMessage("ExportToText.ExperExportItems.QuanAmpData"), Title(ExperExportItems.QuanAmpResults));
        }

        [Fact]
        public void GetAllExportItems_ListsEveryOfferedItemOnce()
        {
            ExperExportItems[] all = ExperExportHelper.GetAllExportItems();
            // Comparing with the distinct count shows that no item is listed twice.
            Assert.Equal(all.Length, all.Distinct().Count());
            foreach (ExperExportItems item in all)
                Assert.True(item != ExperExportItems.None && ((int)item & ((int)item - 1)) == 0, item + " is one flag");

            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            ExportTestData.AddMeltData(exper);
            // The union of everything that the two Excel exports and the text export offer for one
            // experiment with melt data.
            ExperExportItems offered = ExperExportHelper.GetAvailableExportExcelItems(exper)
                | ExperExportHelper.GetNPOIAvailableExportExcelItems(exper)
                | ExperExportHelper.GetAvailableExportTextItems(exper);
            ExperExportItems listed = all.Aggregate(ExperExportItems.None, (x, y) => x | y);
            // If offered & listed equals offered, then every offered flag appears in the list.
            Assert.Equal(offered, offered & listed);
            // The single-workbook export offers the amplification data under the name that the
            // Excel export reads.
            Assert.True(ExperExportHelper.GetAvailableExportExcelItems(exper).HasFlag(ExperExportItems.QuanAmpResults));
        }
    }
}
