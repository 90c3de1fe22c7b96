/*
 * Builds in-memory experiments and report templates for the report tests. CreateAbsolute,
 * CreateSnp and CreateMelt each create a 96-well experiment with the shared FAM (and, for the
 * first two, HEX) dyes, one detector and a fresh column set from CreateColumns. Sample i goes in
 * well i, starting from well 0. Each experiment also gets ready-made analysis data and report
 * items, so reports can be built without running an analysis, and an A4 print setting.
 * CreateTemplate lays out a sample-id field, an optional table and a curve at the fixed positions
 * TextLocation, TableBounds and CurveBounds, so callers know where each element sits on the page.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Drawing;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Reports;

    /// <summary>
    /// 报告测试用的实验 (绝对定量, SNP, 熔解, 自定义报告) 与模板.
    /// </summary>
    internal static class ReportExperiments
    {
        /// <summary>
        /// Detector name for the absolute experiment; other tests use it to add report items that
        /// belong to the same detector.
        /// </summary>
        public const string DetectorName = "HBV";

        /// <summary>
        /// One static instance of each dye is shared by every experiment these factories build.
        /// </summary>
        public static readonly Dye Fam = new Dye("FAM", 1, true);
        public static readonly Dye Hex = new Dye("HEX", 2, true);

        /// <summary>
        /// Returns a new ColumnSetting on every call, so experiments never share one column list.
        /// HospitalName is a report-setting column for both absolute and SNP reports, combined with
        /// | on the Categoies flags.
        /// </summary>
        public static ColumnSetting CreateColumns()
        {
            ColumnSetting columns = new ColumnSetting();
            Add(columns, KnownColumns.SampleId, ColumnHelper.Categoies.Sample);
            Add(columns, KnownColumns.Name, ColumnHelper.Categoies.Sample);
            Add(columns, KnownColumns.Color, ColumnHelper.Categoies.Sample);
            Add(columns, KnownColumns.Assay, ColumnHelper.Categoies.AbsoluteReport);
            Add(columns, KnownColumns.Dye, ColumnHelper.Categoies.AbsoluteReport);
            Add(columns, KnownColumns.CalculatedConcentration, ColumnHelper.Categoies.AbsoluteReport);
            Add(columns, KnownColumns.AqConclusion, ColumnHelper.Categoies.AbsoluteReport);
            Add(columns, KnownColumns.MeltResult, ColumnHelper.Categoies.AbsoluteReport);
            Add(columns, KnownColumns.MeltConclusion, ColumnHelper.Categoies.AbsoluteReport);
            Add(columns, KnownColumns.Genotype, ColumnHelper.Categoies.SnpReport);
            Add(columns, KnownColumns.HospitalName, ColumnHelper.Categoies.AbsoluteReportSetting | ColumnHelper.Categoies.SnpReportSetting);
            return columns;
        }

        private static void Add(ColumnSetting columns, string name, ColumnHelper.Categoies categories)
        {
            columns.Columns.Add(new ColumnDef { Name = name, Categories = categories });
        }

        /// <summary>
        /// S型扩增曲线: 第 20 循环过半, 平台高 plateau.
        /// </summary>
        public static double[] Sigmoid(int cycles, double plateau)
        {
            // Baseline 50 plus a logistic rise of height plateau centred on cycle 20, with index 0
            // holding cycle 1. For plateau 1000, cycle 20 gives 50 + 1000/2 = 550. Cycle 1 stays
            // close to 50, since exp(19/1.5) is about 3e5, and cycle 40 is close to 1050.
            return Enumerable.Range(1, cycles).Select(c => 50 + plateau / (1 + Math.Exp(-(c - 20) / 1.5))).ToArray();
        }

        /// <summary>
        /// 绝对定量实验: 每个样本一孔, 检测器 HBV 有两个检测 (IC 在 HEX, 靶标在 FAM); 报告条目按样本,
        /// IC 在前 (第一条曲线黑色), 靶标在后 (红色), 靶标浓度与平台为 1000 × 样本序号.
        /// </summary>
        public static Experiment CreateAbsolute(int sampleCount)
        {
            // sampleCount must not exceed the plate's well count, because well i is looked up by
            // index for sample i.
            Experiment exper = new Experiment(ExperimentType.Absolute, 4, PlateType.Pt96);
            exper.Dyes.Add(Fam);
            exper.Dyes.Add(Hex);
            Detector detector = new Detector { Name = DetectorName };
            // The target assay is added to the detector before IC, but each report item below
            // lists IC first. The report order comes from the item, not from the detector.
            Assay target = detector.AddAssay("HBV-DNA", Fam);
            Assay ic = detector.AddAssay("IC", Hex);
            exper.Detectors.Add(detector);
            exper.ColumnSetting = CreateColumns();
            exper.Properties.ConcentrationUnit = "IU/mL";
            for (int i = 0; i < sampleCount; i++)
            {
                // Samples are S1..Sn, named Patient 1..Patient n.
                Sample sample = new Sample("S" + (i + 1));
                sample.Set(KnownColumns.Name, "Patient " + (i + 1));
                exper.Samples.Add(sample);
                Well well = exper.Plate.Wells[i];
                well.SampleId = sample.SampleId;
                well.AddAssayTask(target, AssayTaskType.Unknown, 0);
                well.AddAssayTask(ic, AssayTaskType.Unknown, 0);
                // Intensities are keyed by the assay's channel and well i. The target plateau
                // grows with the sample (S1 1000, S2 2000), while IC is a flat 300 in every well.
                exper.Analysis.CtData.SetIntensities(target.ChannelIndex, i, Sigmoid(40, 1000 * (i + 1)));
                exper.Analysis.CtData.SetIntensities(ic.ChannelIndex, i, Sigmoid(40, 300));

                ExperReportItem item = new ExperReportItem { SampleId = sample.SampleId, DetectorName = DetectorName, WellIndex = i, IsPrinted = true };
                // DetectResult, ReferenceValue and Conclusion are set directly rather than
                // computed. IC is flagged to be judged by Ct (28 against 35), and the target
                // result equals its plateau (1000 for S1) against a reference of 500.
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = ic.ChannelIndex, Title = "IC", IsPrinted = true, IsJudgeByCt = true, DetectResult = 28, ReferenceValue = 35, Conclusion = AqResultConclusion.Positive });
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = target.ChannelIndex, Title = "HBV-DNA", IsPrinted = true, DetectResult = 1000 * (i + 1), ReferenceValue = 500, Conclusion = AqResultConclusion.Positive });
                exper.Report.Items.Add(item);
            }
            exper.Report.Setting = new ReportPrintSetting { PaperName = "A4" };
            return exper;
        }

        /// <summary>
        /// SNP 实验 (终点荧光): 6 孔, 两孔一个基因型: 纯合 1 (X 高), 纯合 2 (Y 高), 杂合 (都中等).
        /// </summary>
        public static Experiment CreateSnp()
        {
            // Uses a fixed six-well layout; unlike the absolute factory, it takes no sample count.
            Experiment exper = new Experiment(ExperimentType.Snp, 4, PlateType.Pt96);
            exper.Dyes.Add(Fam);
            exper.Dyes.Add(Hex);
            Detector detector = new Detector { Name = "rs1" };
            Assay allele1 = detector.AddAssay("A", Fam);
            Assay allele2 = detector.AddAssay("G", Hex);
            exper.Detectors.Add(detector);
            exper.ColumnSetting = CreateColumns();
            // The SNP analysis setting is matched by detector name, so "rs1" here must equal the
            // detector's name.
            exper.Analysis.Setting.SnpSetting.DetectorSettings.Add(new SnpDetectorAnalysisSetting { DetectorName = "rs1", DataKind = SnpAnalysisDataKind.Fluorescence });

            // This array and data are parallel, one entry per well. Each data pair is allele1 then
            // allele2 endpoint fluorescence: well 0 is 8000/1000 (Homozygote1), well 2 is
            // 1000/8000 (Homozygote2) and wells 4–5 are roughly equal (Heterozygote).
            SnpGenotype[] genotypes = { SnpGenotype.Homozygote1, SnpGenotype.Homozygote1, SnpGenotype.Homozygote2, SnpGenotype.Homozygote2, SnpGenotype.Heterozygote, SnpGenotype.Heterozygote };
            double[][] data = { new[] { 8000.0, 1000 }, new[] { 9000.0, 1200 }, new[] { 1000.0, 8000 }, new[] { 1200.0, 9000 }, new[] { 5000.0, 5000 }, new[] { 5400.0, 4600 } };
            for (int i = 0; i < genotypes.Length; i++)
            {
                Sample sample = new Sample("P" + (i + 1));
                exper.Samples.Add(sample);
                Well well = exper.Plate.Wells[i];
                well.SampleId = sample.SampleId;
                well.AddAssayTask(allele1, AssayTaskType.Unknown, 0);
                well.AddAssayTask(allele2, AssayTaskType.Unknown, 0);
                // Genotypes are stored as results, not computed from the data.
                exper.Analysis.Result.SnpResult.WdResults.Add(new SnpWdResult(i, "rs1") { Data = data[i], Genotype = genotypes[i] });
                // Only wells 0 and 2 (P1 and P3) are printed, one of each homozygote, so a report
                // shows two sheets while the other four items exist unprinted.
                exper.Report.Items.Add(new ExperReportItem { SampleId = sample.SampleId, DetectorName = "rs1", WellIndex = i, IsPrinted = i == 0 || i == 2 });
            }
            exper.Report.Setting = new ReportPrintSetting { PaperName = "A4" };
            return exper;
        }

        /// <summary>
        /// 熔解报告的实验: 每个样本一孔一个检测 (阳性温度 80~84, 质控温度 70~76), 峰温由 peaks 给出.
        /// </summary>
        public static Experiment CreateMelt(params double[][] peaks)
        {
            // A melt report is built on an absolute experiment with one FAM assay. peaks holds one
            // array per sample, and an empty array means that sample has no peak.
            Experiment exper = new Experiment(ExperimentType.Absolute, 4, PlateType.Pt96);
            exper.Dyes.Add(Fam);
            Detector detector = new Detector { Name = "TB" };
            Assay assay = detector.AddAssay("TB", Fam);
            // These range strings are parsed by the code under test. In the value-provider tests,
            // a peak at 82 is judged positive, a peak at 73 alone negative, and no peak unable to
            // judge.
            assay.PositiveTemp = "A-80,84";
            assay.QualityTemp = "70,76";
            exper.Detectors.Add(detector);
            exper.ColumnSetting = CreateColumns();
            // A single assay result shared by every well; each sample adds its own per-well result
            // to it.
            MeltAssayResult meltResult = new MeltAssayResult { DetectorName = "TB", ChannelIndex = assay.ChannelIndex };
            exper.Analysis.Result.MeltResult.AssayResults.Add(meltResult);
            for (int i = 0; i < peaks.Length; i++)
            {
                Sample sample = new Sample("M" + (i + 1));
                exper.Samples.Add(sample);
                Well well = exper.Plate.Wells[i];
                well.SampleId = sample.SampleId;
                well.AddAssayTask(assay, AssayTaskType.Unknown, 0);
                // The derivative curve has 71 points because (95 − 60) / 0.5 + 1 = 71, which
                // matches StartTemp and EndTemp below. Each value is a baseline of 20 plus, per
                // peak, 1500·exp(−(t−p)²/2), a Gaussian one degree wide; a single peak at 82 reads
                // about 1520 at t = 82.
                double[] temps = peaks[i];
                // 60~95 °C, 每 0.5 °C 一点; 每个峰一个高 1500 的高斯峰.
                double[] derivatives = Enumerable.Range(0, 71)
                    .Select(k => 60 + k * 0.5)
                    .Select(t => 20 + temps.Sum(p => 1500 * Math.Exp(-(t - p) * (t - p) / 2)))
                    .ToArray();
                // The per-well result is keyed by channel and well index. Its listed peaks carry
                // derivative 1500 rather than the curve's 1520 maximum, and ValidPeakCount is 0
                // for an empty peak array.
                meltResult.WcResults.Add(new MeltWcResult(assay.ChannelIndex, well.WellIndex)
                {
                    Derivatives = derivatives,
                    StartTemp = 60,
                    EndTemp = 95,
                    Peaks = temps.Select(t => new MeltPeakInfo { Temp = t, Derivative = 1500 }).ToArray(),
                    ValidPeakCount = temps.Length,
                });
                // Melt items go to MeltItems, so Report.Items stays empty for this experiment.
                ExperReportItem item = new ExperReportItem { SampleId = sample.SampleId, DetectorName = "TB", WellIndex = i, IsPrinted = true };
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = assay.ChannelIndex, Title = "TB", IsPrinted = true });
                exper.Report.MeltItems.Add(item);
            }
            exper.Report.Setting = new ReportPrintSetting { PaperName = "A4" };
            // Both the main setting and the melt setting are given, so the melt report finds a
            // paper either way.
            exper.Report.MeltSetting = new ReportPrintSetting { PaperName = "A4" };
            return exper;
        }

        /// <summary>
        /// 模板: 样本号字段, 检测结果表 (有列时; 表头 + 每个检测一行) 和曲线.
        /// </summary>
        public static ReportDocument CreateTemplate(PaperNames paper, params string[] tableColumns)
        {
            // The sample-id field is 300×30 at TextLocation, in a 14-point sans-serif font.
            ReportDocument doc = ReportHelper.Default.CreateDocument(paper);
            doc.AddElement(new ReportDataFieldElement { DataField = KnownColumns.SampleId, Location = TextLocation, Size = new Size(300, 30), Font = new Font(FontFamily.GenericSansSerif, 14f) });
            // The table is added only when columns are given, with one column per name and only
            // DataField set. Without columns the template has just the field and the curve.
            if (tableColumns.Length > 0)
            {
                ReportTableElement table = new ReportTableElement { Location = TableBounds.Location, Size = TableBounds.Size };
                foreach (string column in tableColumns)
                {
                    table.Columns.Add(new ReportTableColumn { DataField = column });
                }
                doc.AddElement(table);
            }
            doc.AddElement(new ReportCurveElement { Location = CurveBounds(paper).Location, Size = CurveBounds(paper).Size });
            return doc;
        }

        public static readonly Point TextLocation = new Point(30, 20);

        /// <summary>
        /// The table spans y 60–190, which leaves a gap above the curve that starts at y 220.
        /// </summary>
        public static readonly Rectangle TableBounds = new Rectangle(30, 60, 740, 130);

        /// <summary>
        /// NineUp gets a 500-high curve area (y 220–720); every other paper gets 300 (y 220–520).
        /// </summary>
        public static Rectangle CurveBounds(PaperNames paper)
        {
            return paper == PaperNames.NineUp ? new Rectangle(30, 220, 740, 500) : new Rectangle(30, 220, 740, 300);
        }
    }
}
