namespace Qualero.LineGene.Tests.Services
{
    using System.Data;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.Reports;
    using Xunit;

    /// <summary>
    /// 检测单取值的规则: 按样本分张 (每张至多约 20 个检测), 熔解结果的判定.
    /// </summary>
    [Collection(ReportCollection.Name)]
    public class ReportValueProviderTests
    {
        public ReportValueProviderTests()
        {
            ReportTestEnvironment.Init();
        }

        [Fact]
        public void SheetsGroupASamplesAssaysAndStartANewSheetAfterTwenty()
        {
            Experiment exper = ReportExperiments.CreateAbsolute(2);
            // S1 gets eleven more report items (wells 10..20), 24 assays in all; S2 keeps its 2.
            for (int i = 10; i < 21; i++)
            {
                ExperReportItem item = new ExperReportItem { SampleId = "S1", DetectorName = ReportExperiments.DetectorName, WellIndex = i, IsPrinted = true };
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = 0, IsPrinted = true });
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = 1, IsPrinted = true });
                exper.Report.Items.Add(item);
            }
            // An assay not marked for printing is left out.
            exper.Report.Items[1].AqAssays[0].IsPrinted = false;

            AbsoluteInspectionSheetValueProvider provider = new AbsoluteInspectionSheetValueProvider(exper, ReportType.Absolute, false);

            // S1: 10 items (20 assays) fill a sheet, the last 2 items the next; S2 one sheet.
            Assert.Equal(3, provider.InspectionSheetCount);
            int[] rows = Enumerable.Range(0, 3).Select(i =>
            {
                provider.SetCurrentInspectionSheet(i);
                return provider.GetAbsoluteTestResult(null, new[] { KnownColumns.Assay }).Rows.Count;
            }).ToArray();
            Assert.Equal(new[] { 20, 4, 1 }, rows);
            provider.SetCurrentInspectionSheet(2);
            Assert.Equal("S2", provider.GetDataFieldValue(KnownColumns.SampleId));

            // One assay per sheet when the print setting asks for it.
            Assert.Equal(25, new AbsoluteInspectionSheetValueProvider(exper, ReportType.Absolute, true).InspectionSheetCount);
        }

        [Fact]
        public void MeltConclusionFollowsThePositiveAndQualityPeaks()
        {
            // A peak in the positive range; a quality peak only; no peak at all.
            Experiment exper = ReportExperiments.CreateMelt(new[] { 82.0 }, new[] { 73.0 }, new double[0]);
            AppHelper.IsMeltReport = true;
            AbsoluteInspectionSheetValueProvider provider = new AbsoluteInspectionSheetValueProvider(exper, ReportType.Melt, false);

            string[] results = new string[3];
            string[] conclusions = new string[3];
            for (int i = 0; i < 3; i++)
            {
                provider.SetCurrentInspectionSheet(i);
                DataRow row = provider.GetAbsoluteTestResult(null, new[] { KnownColumns.MeltResult, KnownColumns.MeltConclusion }).Rows.Cast<DataRow>().Single();
                results[i] = (string)row[KnownColumns.MeltResult];
                conclusions[i] = (string)row[KnownColumns.MeltConclusion];
            }

            Assert.Equal(new[] { "82", I18nHelper.GetMessage("Report.Melt.Null"), I18nHelper.GetMessage("Report.Melt.Null") }, results);
            Assert.Equal(new[]
            {
                I18nHelper.GetMessage("Report.Melt.Positive"),
                I18nHelper.GetMessage("Report.Melt.Negative"),
                I18nHelper.GetMessage("Report.Melt.UnableJudge"),
            }, conclusions);
        }
    }
}
