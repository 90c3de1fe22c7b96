/*
 * Supplies the data for SNP typing inspection sheets. SetCurrentInspectionSheet selects a printed
 * report and its sample, then recomputes one reference point per genotype by averaging Data[0] and
 * Data[1]. GetSnpTypingCurve returns those reference points tagged with their genotype. It leaves
 * out the current sample's own genotype and adds the current sample last, tagged with its result;
 * these Tags drive SnpCoordinateCurveRender. Outside SnpData mode, zero coordinates are replaced
 * with the limits from GetGenotypeMaxData. GetDataFieldValue turns the genotype column into
 * localized text, and GetPlotYMin gives the Y floor used by InspectionSheetRender.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.Reports
{
    /// <summary>
    /// 报告常量测试接口实现
    /// </summary>
    internal class SnpInspectionSheetValueProvider : BaseInspectionSheetValueProvider
    {
        private IList<ExperReportItem> _reports = null;
        /// <summary>
        /// Keyed by genotype and rebuilt per sheet, so SetCurrentInspectionSheet must run before
        /// GetSnpTypingCurve.
        /// </summary>
        private Dictionary<SnpGenotype, SnpWdResult> _snpRefResults = null;

        public SnpInspectionSheetValueProvider(Experiment exper)
            : base(exper)
        {
            _reports = exper.Report.Items.Where(x => x.IsPrinted.GetValueOrDefault()).ToList();
            InspectionSheetCount = _reports.Count;
        }

        /// <summary>
        /// 设置当前图像报告，以便正确接口方法返回数据
        /// </summary>
        /// <param name="index"></param>
        public override void SetCurrentInspectionSheet(int index)
        {
            CurrentReport = _reports[index];
            CurrentSample = Exper.Samples.First(x => x.SampleId == CurrentReport.SampleId);
            // The reference points depend only on experiment-wide results, yet they are recomputed
            // for every sheet.
            CalculateSnpRefResults();
        }

        /// <summary>
        /// 以下计算参考Exper.Analysis.Result.SnpResult的Item1和Item2属性
        /// 配合 <seealso cref="SnpCoordinateCurveRender"/> 获取SNP参考点
        /// </summary>
        private void CalculateSnpRefResults()
        {
            _snpRefResults = new Dictionary<SnpGenotype, SnpWdResult>();
            var wdResults = Exper.Analysis.Result.SnpResult.WdResults;
            // Results with genotype None are excluded, so they never form a reference point.
            foreach (var g in wdResults.Where(x => x.Genotype != SnpGenotype.None).GroupBy(x => x.Genotype))
            {
                // For example, two heterozygote wells at (1000, 3000) and (2000, 5000) give a
                // reference point at (1500, 4000).
                var avgUSignal1 = g.Average(x => x.Data[0]);
                var avgUSignal2 = g.Average(x => x.Data[1]);

                // The averages are written into what DeepClone returns for the group's first
                // result, keeping that result's genotype.
                var newItem = g.First().DeepClone();
                newItem.Data[0] = avgUSignal1;
                newItem.Data[1] = avgUSignal2;
                _snpRefResults[newItem.Genotype] = newItem;
            }
        }

        public override IEnumerable<LineCurveData> GetSnpTypingCurve(string tag)
        {
            var lines = new List<LineCurveData>();
            // 当前样本
            var currentSample = this.Exper.Analysis.Result.SnpResult.WdResults.FirstOrDefault(x => x.DetectorName == CurrentReport.DetectorName && x.WellIndex == CurrentReport.WellIndex);
            double pointX, pointY;
            foreach (var kv in _snpRefResults)
            {
                // The current sample's own genotype is skipped, so that genotype appears only
                // through the current sample's point.
                if (currentSample == null || kv.Key != currentSample.Genotype)
                {
                    // The data kind is read from the first detector setting only.
                    if (Exper.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.SnpData)
                    {
                        lines.Add(new LineCurveData(new PointF((float)kv.Value.Data[0], (float)kv.Value.Data[1])) { Tag = kv.Key });
                    }
                    else
                    {
                        pointX = kv.Value.Data[0];
                        pointY = kv.Value.Data[1];
                        // Each zero coordinate is replaced separately, for example (0, 25) becomes
                        // (limit X, 25); every call below recomputes the whole limit list.
                        if (pointX == 0 && pointY == 0)
                        {
                            pointX = GetGenotypeMaxData()[0];
                            pointY = GetGenotypeMaxData()[1];
                        }
                        else if (pointX == 0 && pointY != 0)
                        {
                            pointX = GetGenotypeMaxData()[0];
                        }
                        else if (pointX != 0 && pointY == 0)
                        {
                            pointY = GetGenotypeMaxData()[1];
                        }
                        lines.Add(new LineCurveData(new PointF((float)pointX, (float)pointY)) { Tag = kv.Key });
                    }

                }
            }
            // 当前临检样本点放到最后渲染，以免被背景点遮挡
            if (currentSample != null)
                lines.Add(new LineCurveData(new PointF((float)currentSample.Data[0], (float)currentSample.Data[1])) { Tag = currentSample });
            return lines;
        }

        private List<double> GetGenotypeMaxData()
        {
            List<double> pts = new List<double>();
            
            // Gathers Data[1] from every well result, whatever its genotype.
            List<double> datas=new List<double>();
            foreach (var datapt in Exper.Analysis.Result.SnpResult.WdResults)
            {
                datas.Add(datapt.Data[1]);
            }
            var max = datas.Max();

            int stageCount = 0;
            // Finds the largest cycle count among amplification stages, or 0 if there are none.
            foreach(var stage in Exper.RunInfo.Program.Stages)
            {
                if (stage.CycleCount > stageCount && stage.StageType == RunStageType.Amplification)
                    stageCount = stage.CycleCount;
            }
            // Returns [X, Y] limits. For 40 cycles and max 38 it gives [41, 41], and max 45 gives
            // [41, 46]. For 30 cycles and max 20 it gives [33, 33], because 32 cycles acts as a
            // floor.
            if (stageCount <= 32)
            {
                pts.Add(33);
                if (max <= 32)
                    pts.Add(33);
                else
                    pts.Add(max + 1);
            }
            else
            {
                pts.Add(stageCount + 1);
                if (max <= stageCount)
                    pts.Add(stageCount + 1);
                else
                    pts.Add(max + 1);
            }
            return pts;
        }

        #region 常量数据获取
        public override string GetDataFieldValue(string name)
        {
            if (IsColumn(name, KnownColumns.Genotype)) // SNP数据
            {
                // Uses the same well and detector lookup as GetSnpTypingCurve; the empty result is
                // later printed as a single space by InspectionSheetRender.
                var result = Exper.Analysis.Result.SnpResult.WdResults.FirstOrDefault(x => x.WellIndex == CurrentReport.WellIndex && x.DetectorName == CurrentReport.DetectorName);
                if (result != null)
                    return I18nHelper.GetEnumText(result.Genotype);
                return string.Empty;
            }

            return base.GetDataFieldValue(name);
        }

        public override ColumnDef GetReportColumns(string name)
        {
            return Exper.ColumnSetting.GetSnpReportColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
        }

        public override ColumnDef GetReportSettingColumns(string name)
        {
            return Exper.ColumnSetting.GetSnpReportSettingColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
        }

        #endregion

        #region Curve

        /// <summary>
        /// The tag is ignored; the floor is 2000 in SnpData mode and 1 otherwise, and
        /// InspectionSheetRender raises the Y maximum to it.
        /// </summary>
        public override double GetPlotYMin(string tag)
        {
            var kind = Exper.Analysis.Setting.SnpSetting.DetectorSettings.First().DataKind;
            if (kind == SnpAnalysisDataKind.SnpData)
                return 2000;
            return 1;
        }

        #endregion

        /// <summary>
        /// SNP sheets use the general report setting, not Custom1Setting.
        /// </summary>
        protected override ReportPrintSetting GetReportPrintSetting()
        {
            return Exper.Report.Setting;
        }

    }
}
