/*
 * Turns an experiment's absolute-quantification or melt results into inspection sheets and answers
 * the report engine's questions about the selected sheet. The constructor groups printable assay
 * results into sheets in one of two ways: one assay per sheet, or every printable assay of a
 * sample (sorted by sample id, then well) packed into sheets with a size cap.
 * SetCurrentInspectionSheet must be called before any value, table or curve method, because they
 * all read the current item, assay array and sample that it sets. Cell text comes from
 * GetAbsoluteTestItemValue or GetMeltTestItemValue, depending on AppHelper.IsMeltReport. Curves
 * are built from the experiment's analysis data, with styles or colours cycled from fixed
 * palettes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using System.Drawing;
using Qualero.LineGene.Reports;
using System.Data;
using System.Drawing.Drawing2D;

namespace Qualero.LineGene.Services.Reports
{
    /// <summary>
    /// Splits an experiment's report items into inspection sheets and answers value, table and
    /// curve queries for whichever sheet is currently selected.
    /// </summary>
    class AbsoluteInspectionSheetValueProvider : BaseInspectionSheetValueProvider
    {
        /// <summary>
        /// All sheets built by the constructor, in print order; its count becomes
        /// InspectionSheetCount, and SetCurrentInspectionSheet indexes into it.
        /// </summary>
        private IList<OneReportData> _reports;

        /// <summary>
        /// The sheet selected last; its DetectorCount decides whether assay labels and curve
        /// legends get the detector name as a prefix.
        /// </summary>
        protected OneReportData _currentOneReport;

        /// <summary>
        /// Chooses between the melt print setting and the regular print setting in
        /// GetReportPrintSetting; only the public constructor assigns it.
        /// </summary>
        private readonly ReportType reportType;

        /// <summary>
        /// One inspection sheet: the report item whose SampleId identifies the sheet's sample, plus
        /// the assay results printed on it.
        /// </summary>
        public class OneReportData
        {
            /// <summary>
            /// For grouped sheets this is the first item of the sample that opened the sheet, so
            /// its DetectorName may not match every assay on the sheet.
            /// </summary>
            public ExperReportItem Item { get; set; }
            public List<AqReportAssayItemEx> AqAssays { get; set; }
            /// <summary>
            /// Number of distinct Detector objects among AqAssays, computed at the end of the
            /// constructor; above one, labels carry the detector name.
            /// </summary>
            public int DetectorCount { get; set; }
        }

        /// <summary>
        /// Pairs a printed result row with the experiment's Assay definition, which is found by
        /// detector name and channel index.
        /// </summary>
        public class AqReportAssayItemEx
        {
            public AqReportAssayItem AqAssay { get; set; }
            public Assay Assay { get; set; }
        }

        /// <summary>
        /// Array copy of the current sheet's assay list, replaced on every sheet change.
        /// </summary>
        private AqReportAssayItemEx[] CurrentAqAssays { get; set; }

        /// <summary>
        /// Fixes the per-sheet cap at 20 assays for grouped sheets, then records the report type
        /// after the protected constructor has built all sheets.
        /// </summary>
        public AbsoluteInspectionSheetValueProvider(Experiment exper, ReportType reportType, bool isPrintOneAssayPerReport)
            : this(exper, 20, isPrintOneAssayPerReport)
        {
            this.reportType = reportType;
        }

        /// <summary>
        /// Dash styles cycled per curve when PcrCurveDiscrimination is "Style". There are 9 entries
        /// and the index wraps with modulo, so the order runs Solid, Dash, Dot, DashDot,
        /// DashDotDot, Solid, Dash, Dot, DashDot, and then Solid again for the tenth curve.
        /// </summary>
        private DashStyle[] _availableLineStyles = new DashStyle[]
        { 
            DashStyle.Solid,
            DashStyle.Dash,
            DashStyle.Dot,
            DashStyle.DashDot,
            DashStyle.DashDotDot,
            DashStyle.Solid,
            DashStyle.Dash,
            DashStyle.Dot,
            DashStyle.DashDot
        };

        /// <summary>
        /// Colours cycled per curve in colour mode and for every melt curve; with 8 entries, the
        /// ninth curve is Black again.
        /// </summary>
        private Color[] _availableLineColors = new Color[]
        {
            Color.Black,
            Color.Red,
            Color.Blue,
            Color.Green,
            Color.LimeGreen,
            Color.Magenta,
            Color.Orange,
            Color.RoyalBlue
        };

        /// <summary>
        /// Standard-well curves keyed by channel index, built lazily by GetStandardLines; null
        /// means they are not built for the current sheet.
        /// </summary>
        private Dictionary<int, IList<LineCurveData>> _standardLines = null;

        /// <summary>
        /// Builds every sheet up front. Melt and non-melt reports use the same grouping, but read
        /// MeltItems or Items respectively.
        /// </summary>
        protected AbsoluteInspectionSheetValueProvider(Experiment exper,int maxAssayCountPerReport,bool printOneAssayPerReport)
            : base(exper)
        {
            // Starts empty so that an experiment with no printable results yields zero sheets and
            // InspectionSheetCount 0.
            _reports = new List<OneReportData>();
            if (AppHelper.IsMeltReport)
            {
                // One sheet per printable assay result; its report item is kept as the sheet item.
                if (printOneAssayPerReport)
                {
                    foreach (var item in Exper.Report.MeltItems)
                    {
                        foreach (var aqAssay in item.AqAssays)
                        {
                            if (IsPrinted(aqAssay))
                            {
                                // Both lookups use First, so a detector name or channel index that
                                // is absent from Exper.Detectors throws InvalidOperationException
                                // while the provider is being built.
                                var assay = new AqReportAssayItemEx() { AqAssay = aqAssay, Assay = Exper.Detectors.First(x => x.Name == item.DetectorName).Assays.First(x => x.ChannelIndex == aqAssay.ChannelIndex) };
                                _reports.Add(new OneReportData() { Item = item, AqAssays = new List<AqReportAssayItemEx>() { assay } });
                            }
                        }
                    }
                }
                else
                {
                    // The sheet that is still open for appending; null forces the next printable
                    // assay to open a new sheet.
                    OneReportData currentReport = null;

                    // Sorting by SampleId and then WellIndex keeps all items of one sample
                    // adjacent, so a change of sample can be detected by comparing against the
                    // open sheet's item.
                    var reports = Exper.Report.MeltItems.OrderBy(x => x.SampleId).ThenBy(x => x.WellIndex).ToArray();
                    for (int index = 0; index < reports.Length; index++)
                    {
                        var item = reports[index];
                        foreach (var aqAssay in item.AqAssays)
                        {
                            if (IsPrinted(aqAssay))
                            {
                                // A new sheet opens when none is open or the sample changes. Null
                                // ids are compared as "", so items without a sample id group
                                // together. An item with no printed assays opens nothing.
                                if (currentReport == null || (currentReport.Item.SampleId ?? "") != (item.SampleId ?? ""))
                                {
                                    currentReport = new OneReportData() { Item = item, AqAssays = new List<AqReportAssayItemEx>() };
                                    _reports.Add(currentReport);
                                }

                                currentReport.AqAssays.Add(new AqReportAssayItemEx() { AqAssay = aqAssay, Assay = Exper.Detectors.First(x => x.Name == item.DetectorName).Assays.First(x => x.ChannelIndex == aqAssay.ChannelIndex) });
                            }
                        }
                        // The cap is checked only after a whole item is processed, so a sheet can
                        // exceed it. With the cap at 20, a sheet holding 18 assays that receives
                        // an item with 4 printed assays ends at 22, and the next item opens a new
                        // sheet even for the same sample.
                        if (currentReport != null && currentReport.AqAssays.Count >= maxAssayCountPerReport)
                            currentReport = null;
                    }
                }
            }
            else
            {
                // Same one-per-assay split as the melt branch, over Items instead of MeltItems.
                if (printOneAssayPerReport)
                {
                    foreach (var item in Exper.Report.Items)
                    {
                        foreach (var aqAssay in item.AqAssays)
                        {
                            if (IsPrinted(aqAssay))
                            {
                                var assay = new AqReportAssayItemEx() { AqAssay = aqAssay, Assay = Exper.Detectors.First(x => x.Name == item.DetectorName).Assays.First(x => x.ChannelIndex == aqAssay.ChannelIndex) };
                                _reports.Add(new OneReportData() { Item = item, AqAssays = new List<AqReportAssayItemEx>() { assay } });
                            }
                        }
                    }
                }
                else
                {
                    // Same sample grouping and cap handling as the melt branch, over Items.
                    OneReportData currentReport = null;

                    var reports  = Exper.Report.Items.OrderBy(x => x.SampleId).ThenBy(x => x.WellIndex).ToArray();
                    for (int index = 0; index < reports.Length; index++)
                    {
                        var item = reports[index];
                        foreach (var aqAssay in item.AqAssays)
                        {
                            if (IsPrinted(aqAssay))
                            {
                                if (currentReport == null || (currentReport.Item.SampleId ?? "") != (item.SampleId ?? ""))
                                {
                                    currentReport = new OneReportData() { Item = item, AqAssays = new List<AqReportAssayItemEx>() };
                                    _reports.Add(currentReport);
                                }

                                currentReport.AqAssays.Add(new AqReportAssayItemEx() { AqAssay = aqAssay, Assay = Exper.Detectors.First(x => x.Name == item.DetectorName).Assays.First(x => x.ChannelIndex == aqAssay.ChannelIndex) });
                            }
                        }
                        if (currentReport != null && currentReport.AqAssays.Count >= maxAssayCountPerReport)
                            currentReport = null;
                    }
                }
            }

            // Counts distinct detectors per sheet after grouping is finished. Two assays of one
            // detector count once, so they get unprefixed labels.
            foreach (var asb in _reports)
                asb.DetectorCount = asb.AqAssays.Select(x => x.Assay.Detector).Distinct().Count();

            // Tells the report engine how many sheet indexes are valid for
            // SetCurrentInspectionSheet.
            InspectionSheetCount = _reports.Count;
        }

        /// <summary>
        /// Selects sheet index, which must be in 0..InspectionSheetCount-1, and updates all state
        /// that the other methods read: the sheet, its item, the assay array and the sample.
        /// </summary>
        public override void SetCurrentInspectionSheet(int index)
        {
            // Cached standard curves belong to the previous sheet's detector, so they are dropped
            // on a switch; on the first selection the cache is still null anyway.
            if (CurrentReport != null)
                _standardLines = null;
            _currentOneReport = _reports[index];
            CurrentReport = _reports[index].Item;
            CurrentAqAssays = _reports[index].AqAssays.ToArray();
            // First throws if Exper.Samples has no sample with the item's SampleId, including the
            // case where the item has a null id and no sample matches it.
            CurrentSample = Exper.Samples.First(x => x.SampleId == CurrentReport.SampleId);
        }

        /// <summary>
        /// Filter applied to every assay result during grouping; it is virtual so a subclass can
        /// choose which results reach the sheets.
        /// </summary>
        protected virtual bool IsPrinted(AqReportAssayItem item)
        {
            return item.IsPrinted;
        }

        /// <summary>
        /// Builds the label used under the "calvetix" theme: "detector - dye" when the assay has a
        /// detector, the dye name alone when it has none, and empty text without an assay.
        /// </summary>
        private string GetGVPAssayName(AqReportAssayItemEx item)
        {
            if (item.Assay != null)
            {
                if (item.Assay.Detector != null)
                {
                    return item.Assay.Detector.Name + " - " + item.Assay.DyeName;
                }
                else
                {
                    return item.Assay.DyeName;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats one column of one assay result for non-melt reports. Columns it does not handle
        /// return null, which leaves the cell empty.
        /// </summary>
        protected virtual string GetAbsoluteTestItemValue(AqReportAssayItemEx item, string columnName)
        {
            var aqItem = item.AqAssay;
            // Under other themes the label is the assay name, prefixed with the detector name when
            // the sheet spans several detectors. Assay "A" of detector "D1" prints "D1 A" on such
            // a sheet, but "A" otherwise.
            if (columnName == KnownColumns.Assay)
            {
                //通道名
                if (AppHelper.CurrentTheme.GetThemeName().Equals("calvetix"))
                {
                    return GetGVPAssayName(item);
                }
                else
                {
                    if (!string.IsNullOrEmpty(item.Assay.Name))
                    {
                        if (_currentOneReport.DetectorCount > 1)
                        {
                            return item.Assay.Detector.Name + " " + item.Assay.Name;
                        }
                        else
                        {
                            return item.Assay.Name;
                        }
                    }
                    else if (item.Assay.Detector.Assays.Count == 1)//通道名为空并且检测标签只有一个
                    {
                        return item.Assay.Detector.Name;
                    }
                    else
                    {
                        if (_currentOneReport.DetectorCount > 1)
                        {
                            return item.Assay.Detector.Name + " " + item.Assay.DyeName;
                        }
                        else
                        {
                            return item.Assay.DyeName;
                        }
                    }
                }
            }
            else if (columnName == KnownColumns.AqTestResult || columnName == KnownColumns.CalculatedConcentration || columnName == KnownColumns.AqCtResult)
            {
                // Ct-judged results print either the Ct number or a conclusion word, depending on
                // the column and the theme.
                if (aqItem.IsJudgeByCt)
                {
                    if (columnName == KnownColumns.AqCtResult)  //旧：Ct
                    {
                        // The Ct column always shows the raw DetectResult with two decimals, so
                        // 23.456 prints "23.46".
                        return aqItem.DetectResult.ToString("0.00");
                    }
                    else if (AppHelper.CurrentTheme.GetThemeName().Equals("calvetix"))
                    { 
                        return aqItem.DetectResult.ToString("0.00");
                    }
                    else
                    {
                        // For a detector named "IC" the text is fixed English, and every
                        // conclusion other than Positive prints "Negative". Other detectors use
                        // the localized key "Report.Ct." followed by the conclusion's enum name.
                        if (item.Assay.Detector.Name == "IC")  //新冠项目IC固定报Positive、Negative
                        {
                            if (aqItem.Conclusion == AqResultConclusion.Positive) return "Positive";
                            else return "Negative";
                        }
                        else
                            return I18nHelper.GetMessage("Report.Ct." + aqItem.Conclusion.ToString());
                    }
                }
                else  //定量
                {
                    // Quantitative results below a positive reference print as "<" followed by the
                    // formatted reference, so a result of 50 with a reference of 100 prints "<"
                    // plus the formatted 100. A reference of 0 or less disables this, and the
                    // result itself is printed.
                    if (aqItem.DetectResult < aqItem.ReferenceValue && aqItem.ReferenceValue > 0)
                        return "<" + ConcentrationHelper.Format(aqItem.ReferenceValue);
                    else
                        return ConcentrationHelper.Format(aqItem.DetectResult);
                }
            }
            else if (columnName == KnownColumns.AqReferenceValue || columnName == KnownColumns.ReferenceConcentration || columnName == KnownColumns.AqReferenceCtValue)
            {
                // Reference columns: Ct-judged results show nothing under "calvetix", the numeric
                // reference for the Ct column, and otherwise a printable reference text.
                if (aqItem.IsJudgeByCt)
                {
                    if (AppHelper.CurrentTheme.GetThemeName().Equals("calvetix"))
                    {
                        return string.Empty;
                    }
                    else if (columnName == KnownColumns.AqReferenceCtValue)  //旧：Ct
                    {
                        return ConcentrationHelper.Format(aqItem.ReferenceValue);
                    }
                    else
                    {
                        // In both branches the assay's PrintReferenceValue wins over the result's
                        // own value. The localized "Report.Ct.Reference" text is used only when
                        // both are empty.
                        if (!string.IsNullOrEmpty(aqItem.PrintReferenceValue))
                        {
                            if (!string.IsNullOrEmpty(item.Assay.PrintReferenceValue))
                                return item.Assay.PrintReferenceValue;
                            else
                                return aqItem.PrintReferenceValue;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(item.Assay.PrintReferenceValue))
                            {
                                return item.Assay.PrintReferenceValue;
                            }
                            else
                            {
                                return I18nHelper.GetMessage("Report.Ct.Reference");
                            }
                        }

                    }
                }
                else  //定量
                {
                    return ConcentrationHelper.Format(aqItem.ReferenceValue);
                }
            }
            else if (columnName == KnownColumns.AqConclusion || columnName == KnownColumns.ConcentrationConclusion)
            {
                // Conclusion text uses the same fixed English rule for detector "IC" as the result
                // column; other detectors get the localized enum text.
                if (item.Assay.Detector.Name == "IC")  //新冠项目IC固定报Positive、Negative
                {
                    if (aqItem.Conclusion == AqResultConclusion.Positive) return "Positive";
                    else return "Negative";
                }
                else
                    return I18nHelper.GetEnumText(aqItem.Conclusion);
            }
            else if (columnName == KnownColumns.ConcentrationUnit)
            {   //Ct不显示单位
                // Ct-judged results carry no unit. Otherwise the sheet-level value is read through
                // GetDataFieldValue.
                if (aqItem.IsJudgeByCt)
                    return null;
                else
                    return GetDataFieldValue(columnName);
            }
            else
                return null;
        }

        /// <summary>
        /// Formats one column for melt reports. positiveTemp is a "min,max" range taken from one
        /// PositiveTemp segment of the assay. Peaks are read from the melt results of the current
        /// sample's wells that run this assay.
        /// </summary>
        protected virtual string GetMeltTestItemValue(AqReportAssayItemEx item, string columnName, string meltAlias, string positiveTemp)
        {
            var aqItem = item.AqAssay;
            if (columnName == KnownColumns.Assay)
            {
                return item.Assay.Detector.Name;
            }
            else if (columnName == KnownColumns.MeltResult || columnName == KnownColumns.MeltResultTxt)
            {
                // With no positive range there is nothing to test peaks against, so the localized
                // "no result" text is returned.
                if (string.IsNullOrEmpty(positiveTemp))
                {
                    return I18nHelper.GetMessage("Report.Melt.Null");
                }
                else
                {
                    var minTemp = Convert.ToDouble(positiveTemp.Split(',').First());
                    var maxTemp = Convert.ToDouble(positiveTemp.Split(',').Last());

                    //板内所有通道的熔解结果
                    var othersResult = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
                       x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();

                    // The first well that has a result for this channel decides the answer,
                    // because both the hit and the miss paths return. When no well has one,
                    // control falls through to the final null.
                    foreach (var well in othersResult)
                    {
                        var result = getMeltAssayResult(item.Assay.Detector.Name, item.Assay.ChannelIndex);

                        if (result != null && well != null)
                        {
                            var wcResult = result.WcResults.FirstOrDefault(w => w.ChannelIndex == item.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
                            if (wcResult != null)
                            {
                                bool isHave = false;
                                // Only the first ValidPeakCount peaks count, and the first peak
                                // inside the inclusive range wins. Peaks 78.2 and 82.46 against
                                // 80..85 give "82.5" for MeltResult, or the positive text for
                                // MeltResultTxt.
                                foreach (var pt in wcResult.Peaks.Take((int)wcResult.ValidPeakCount))
                                {
                                    if (pt.Temp <= maxTemp && pt.Temp >= minTemp)
                                    {
                                        isHave = true;

                                        if (columnName == KnownColumns.MeltResult)
                                        {
                                            return pt.Temp.ToString("0.#");
                                        }
                                        else
                                        {
                                            return I18nHelper.GetMessage("Report.Melt.Positive");
                                        }
                                    }
                                }

                                // No valid peak was in range: the numeric column shows the "no
                                // result" text and the text column shows negative.
                                if (!isHave)
                                {
                                    if (columnName == KnownColumns.MeltResult)
                                    {
                                        return I18nHelper.GetMessage("Report.Melt.Null");
                                    }
                                    else
                                    {
                                        return I18nHelper.GetMessage("Report.Melt.Negative");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (columnName == KnownColumns.QualityReference || columnName == KnownColumns.QualityReferenceTxt)
            {
                // QualityTemp is the assay's quality-control range in the same "min,max" form;
                // "----" marks an assay that has none.
                if (string.IsNullOrEmpty(item.Assay.QualityTemp))
                {
                    return "----";
                }
                else
                {
                    if (columnName == KnownColumns.QualityReference)
                    {
                        // Shown as "first-last", so "70,75" prints "70-75".
                        return item.Assay.QualityTemp.Split(',').First() + "-" + item.Assay.QualityTemp.Split(',').Last();
                    }
                    else
                    {
                        return I18nHelper.GetMessage("Report.Melt.Positive");
                    }
                }
            }
            else if (columnName == KnownColumns.QualityResult || columnName == KnownColumns.QualityResultTxt)
            {
                if (string.IsNullOrEmpty(item.Assay.QualityTemp))
                {
                    return "----";
                }
                else
                {
                    // Same first-well, first-peak search as the melt result, but tested against
                    // the quality-control range instead of the positive range.
                    var startTemp = Convert.ToDouble(item.Assay.QualityTemp.Split(',').First());
                    var endTemp = Convert.ToDouble(item.Assay.QualityTemp.Split(',').Last());

                    //板内所有通道的熔解结果
                    var othersResult = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
                       x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();

                    foreach (var well in othersResult)
                    {
                        var result = getMeltAssayResult(item.Assay.Detector.Name, item.Assay.ChannelIndex);

                        if (result != null && well != null)
                        {
                            var wcResult = result.WcResults.FirstOrDefault(w => w.ChannelIndex == item.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
                            if (wcResult != null)
                            {
                                bool isHave = false;
                                foreach (var pt in wcResult.Peaks.Take((int)wcResult.ValidPeakCount))
                                {
                                    if (pt.Temp <= endTemp && pt.Temp >= startTemp)
                                    {
                                        isHave = true;

                                        if (columnName == KnownColumns.QualityResult)
                                        {
                                            return pt.Temp.ToString("0.#");
                                        }
                                        else
                                        {
                                            return I18nHelper.GetMessage("Report.Melt.Positive");
                                        }
                                    }
                                }

                                if (!isHave)
                                {
                                    if (columnName == KnownColumns.QualityResult)
                                    {
                                        return I18nHelper.GetMessage("Report.Melt.Null");
                                    }
                                    else
                                    {
                                        return I18nHelper.GetMessage("Report.Melt.Negative");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            //熔解结果联用
            else if (columnName == KnownColumns.MeltReference)
            {
                // Shows the positive range as "min-max", for example "80-85" from "80,85".
                return positiveTemp.Split(',').First() + "-" + positiveTemp.Split(',').Last();
            }
            else if (columnName == KnownColumns.MeltReferenceTxt)
            {
                if (string.IsNullOrEmpty(positiveTemp))
                {
                    return positiveTemp.Split(',').First() + "-" + positiveTemp.Split(',').Last();
                }
                else
                {
                    return I18nHelper.GetMessage("Report.Melt.Positive");
                }
            }
            //熔解结果联用--检测结论
            else if (columnName == KnownColumns.MeltConclusion)
            {
                // Without a quality range, a valid peak inside the positive range means positive;
                // anything else, including an empty positive range, means negative.
                if (string.IsNullOrEmpty(item.Assay.QualityTemp))
                {
                    if (string.IsNullOrEmpty(positiveTemp))
                    {
                        return I18nHelper.GetMessage("Report.Melt.Negative");
                    }
                    else
                    {
                        var minTemp = Convert.ToDouble(positiveTemp.Split(',').First());
                        var maxTemp = Convert.ToDouble(positiveTemp.Split(',').Last());

                        //板内所有通道的熔解结果
                        var othersResult = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
                           x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();

                        foreach (var well in othersResult)
                        {
                            var result = getMeltAssayResult(item.Assay.Detector.Name, item.Assay.ChannelIndex);

                            if (result != null && well != null)
                            {
                                var wcResult = result.WcResults.FirstOrDefault(w => w.ChannelIndex == item.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
                                if (wcResult != null)
                                {
                                    bool isHave = false;
                                    foreach (var pt in wcResult.Peaks.Take((int)wcResult.ValidPeakCount))
                                    {
                                        if (pt.Temp <= maxTemp && pt.Temp >= minTemp)
                                        {
                                            isHave = true;
                                            return I18nHelper.GetMessage("Report.Melt.Positive");  //没有质控温度
                                        }
                                    }

                                    if (!isHave)
                                    {
                                        return I18nHelper.GetMessage("Report.Melt.Negative");
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With a quality range, negative is reported only when ExistRightQualityTemp
                    // finds a quality peak in some well. If it finds none, the sample is reported
                    // as unable to judge.
                    if (string.IsNullOrEmpty(positiveTemp))
                    {
                        if (!ExistRightQualityTemp(item))
                        {
                            return I18nHelper.GetMessage("Report.Melt.UnableJudge");
                        }
                        else
                        {
                            return I18nHelper.GetMessage("Report.Melt.Negative");
                        }
                    }
                    else
                    {
                        var minTemp = Convert.ToDouble(positiveTemp.Split(',').First());
                        var maxTemp = Convert.ToDouble(positiveTemp.Split(',').Last());

                        //板内所有通道的熔解结果
                        var othersResult = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
                           x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();

                        foreach (var well in othersResult)
                        {
                            var result = getMeltAssayResult(item.Assay.Detector.Name, item.Assay.ChannelIndex);

                            if (result != null && well != null)
                            {
                                var wcResult = result.WcResults.FirstOrDefault(w => w.ChannelIndex == item.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
                                if (wcResult != null)
                                {
                                    bool isHave = false;
                                    // A peak in the positive range makes the result positive
                                    // whether or not the quality-control peak is present.
                                    foreach (var pt in wcResult.Peaks.Take((int)wcResult.ValidPeakCount))
                                    {
                                        if (pt.Temp <= maxTemp && pt.Temp >= minTemp)
                                        {
                                            isHave = true;

                                            return I18nHelper.GetMessage("Report.Melt.Positive");
                                        }
                                    }

                                    if (!isHave)
                                    {
                                        //有质控温度才可以判断
                                        if (!ExistRightQualityTemp(item))
                                        {
                                            return I18nHelper.GetMessage("Report.Melt.UnableJudge");
                                        }
                                        else
                                        {
                                            return I18nHelper.GetMessage("Report.Melt.Negative");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reached for columns this method does not handle, and when none of the sample's wells
            // has a result for the channel.
            return null;
        }

        /// <summary>
        /// Returns true when any valid peak in any of the current sample's wells for this assay
        /// falls inside QualityTemp. Unlike the column code, it keeps searching the later wells
        /// after a miss. It needs a non-empty QualityTemp, which its callers check first.
        /// </summary>
        private bool ExistRightQualityTemp(AqReportAssayItemEx item)
        {
            var startTemp = Convert.ToDouble(item.Assay.QualityTemp.Split(',').First());
            var endTemp = Convert.ToDouble(item.Assay.QualityTemp.Split(',').Last());

            //板内所有通道的熔解结果
            var othersResult = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
               x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();

            foreach (var well in othersResult)
            {
                var result = getMeltAssayResult(item.Assay.Detector.Name, item.Assay.ChannelIndex);

                if (result != null && well != null)
                {
                    var wcResult = result.WcResults.FirstOrDefault(w => w.ChannelIndex == item.Assay.ChannelIndex && w.WellIndex == well.WellIndex);
                    if (wcResult != null)
                    {
                        foreach (var pt in wcResult.Peaks.Take((int)wcResult.ValidPeakCount))
                        {
                            if (pt.Temp <= endTemp && pt.Temp >= startTemp)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the melt result for a detector name and channel. A null result makes callers skip
        /// that well.
        /// </summary>
        private MeltAssayResult getMeltAssayResult(string targetName, int channelIdx)
        {
            return Exper.Analysis.Result.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == channelIdx && r.DetectorName == targetName);
        }

        /// <summary>
        /// The three concentration columns are answered from the sheet's first assay through
        /// GetAbsoluteTestItemValue. Every sheet holds at least one assay, because the constructor
        /// opens a sheet only when adding one.
        /// </summary>
        public override string GetDataFieldValue(string name)
        {
            string columnName = null;
            if (IsColumn(name, KnownColumns.CalculatedConcentration))
                columnName = KnownColumns.CalculatedConcentration;
            else if (IsColumn(name, KnownColumns.ReferenceConcentration))
                columnName = KnownColumns.ReferenceConcentration;
            else if (IsColumn(name, KnownColumns.ConcentrationConclusion))
                columnName = KnownColumns.ConcentrationConclusion;
            else
            {
                //旧：Assay  Dye
                if (IsColumn(name, KnownColumns.Assay))
                    return CurrentAqAssays.First().Assay.Name;
                else if (IsColumn(name, KnownColumns.Dye))
                    return CurrentAqAssays.First().Assay.DyeName;
                // The "Assay" and "Dye" names return the first assay's raw name or dye; every
                // other field goes to the base provider.
                return base.GetDataFieldValue(name);
            }
            return GetAbsoluteTestItemValue(CurrentAqAssays.First(), columnName);
        }

        /// <summary>
        /// Matches a column by its internal name or its localized name; returns null when neither
        /// matches.
        /// </summary>
        public override ColumnDef GetReportColumns(string name)
        {
            return Exper.ColumnSetting.GetAbsoluteReportColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
        }

        public override ColumnDef GetReportSettingColumns(string name)
        {
            return Exper.ColumnSetting.GetAbsoluteReportSettingColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
        }

        /// <summary>
        /// Builds a table with one column per requested name. Repeating a name makes
        /// DataTable.Columns.Add throw.
        /// </summary>
        public override DataTable GetAbsoluteTestResult(string tag, string[] columnNames)
        {
            var columns = new Dictionary<string, ColumnDef>();
            var tbl = new DataTable();
            bool isCovid = false;

            foreach (var columnName in columnNames)
            {
                tbl.Columns.Add(columnName);
                columns.Add(columnName, Exper.ColumnSetting.Columns.FirstOrDefault(x => x.Name == columnName || x.GetLocalizedName() == columnName));
            }
            // A second column named "Cov19AqConclusion" switches to summary mode, in which the
            // table gets one interpreted row instead of one row per assay.
            if (tbl.Columns.Count > 1 && tbl.Columns[1].ColumnName == "Cov19AqConclusion")
            {
                isCovid = true;
            }

            // Adds the rows for one assay result to tbl, filling every requested column.
            Action<AqReportAssayItemEx> addRow = (item) =>
            {
                if (AppHelper.IsMeltReport)
                {
                    // Melt assays get one row per ';' segment of PositiveTemp. A segment "X-80,85"
                    // is split on '-' into "X" and "80,85". A segment without '-' passes the same
                    // text for both.
                    if (!string.IsNullOrEmpty(item.Assay.PositiveTemp))
                    {
                        var temp = item.Assay.PositiveTemp.Split(';').ToList();
                         
                        foreach (var pt in temp)
                        {
                            var row = tbl.NewRow();
                            foreach (var key in columns.Keys)
                            {
                                row[key] = GetMeltTestItemValue(item, key, pt.Split('-').First(), pt.Split('-').Last());
                            }
                            tbl.Rows.Add(row);
                        }
                    }
                    else
                    {
                        // An assay without positive ranges still gets one row, so its quality and
                        // conclusion columns are printed.
                        var row = tbl.NewRow();
                        foreach (var key in columns.Keys)
                        {
                            row[key] = GetMeltTestItemValue(item, key, string.Empty, string.Empty);
                        }

                        tbl.Rows.Add(row);
                    }
                }
                else
                {
                    var row = tbl.NewRow();
                    foreach (var key in columns.Keys)
                    {
                        row[key] = GetAbsoluteTestItemValue(item, key);
                    }
                    string name = item.Assay.Detector.Name;
                    // Rows for detector "IC" move to the top once the table has rows. Assays in
                    // the order A, IC, B end up as IC, A, B.
                    if (name == "IC" && tbl.Rows.Count > 0)
                    {
                        tbl.Rows.InsertAt(row, 0); 
                    }
                    else
                    {
                        tbl.Rows.Add(row); 
                    } 
                }
            };

            if (isCovid)
            {
                // Collects the detector names of every assay on the sheet so the summary can
                // require both "IC" and "COVID19".
                string[] minItem_name = CurrentAqAssays.Select(x => x.Assay.Detector.Name).ToArray();  //获取所有通道类型，添加SARS-COV-2解读结果
                var newrow = tbl.NewRow();
                newrow["Assay"] = "SARS-COV-2";
                if (Array.IndexOf(minItem_name, "IC") != -1 && Array.IndexOf(minItem_name, "COVID19") != -1)
                {
                    string icN = "N";
                    string covid19 = "N";
                    foreach (var covitem in CurrentAqAssays)
                    {
                        var aqitemEx = covitem.AqAssay;
                        if (covitem.Assay.Detector.Name == "IC")
                        {
                            if (aqitemEx.Conclusion == AqResultConclusion.Positive) icN = "P";
                        }
                        else if (covitem.Assay.Detector.Name == "COVID19")
                        {
                            if (aqitemEx.Conclusion == AqResultConclusion.Positive) covid19 = "P";
                        }
                    }
                    // A positive "COVID19" result is reported as detected whatever "IC" shows.
                    // Otherwise a positive "IC" means not detected, and neither positive means
                    // "Invalid".
                    if (covid19 == "P")
                        newrow["Cov19AqConclusion"] = "SARS-COV-2 Detected";
                    else
                    {
                        if (icN == "P")
                            newrow["Cov19AqConclusion"] = "SARS-COV-2 Not Detected";
                        else
                            newrow["Cov19AqConclusion"] = "Invalid";
                    }
                }
                else
                {
                    // A sheet missing either detector cannot be interpreted, so the summary is
                    // "Invalid".
                    newrow["Cov19AqConclusion"] = "Invalid";
                }
                tbl.Rows.Add(newrow);
            }
            else
            {
                foreach (var item in CurrentAqAssays) addRow(item);
            }
             
            return tbl;
        }

        /// <summary>
        /// Collects the intensity curves of standard wells on a channel for the current sheet's
        /// detector, and caches them until the sheet changes.
        /// </summary>
        private IList<LineCurveData> GetStandardLines(int channelIndex)
        {
            if (_standardLines == null)
            {
                _standardLines = new Dictionary<int, IList<LineCurveData>>();

                var targetName = CurrentReport.DetectorName;  //AssayName 包括多重反应，Detector包括多层两色基因检测
                foreach (var well in Exper.Plate.Wells)
                {
                    // Only wells with a Standard task on this channel and detector contribute;
                    // other wells are skipped.
                    var task = well.FindAssayTasks(x => x.TaskType == AssayTaskType.Standard && x.Assay.ChannelIndex == channelIndex && x.Assay.Detector.Name == targetName).FirstOrDefault();
                    if (task == null)
                    {
                        continue;
                    }

                    var wcResults = Exper.Analysis.Result.WcResults.Where(x => x.WellIndex == well.WellIndex).ToArray();
                    var wcResult = wcResults.FirstOrDefault(x => x.ChannelIndex == channelIndex);
                    // Wells with no channel result, or with a concentration below double.Epsilon
                    // (zero or negative), draw no curve.
                    if (wcResult == null || wcResult.Concentration < double.Epsilon)
                    {
                        continue;
                    }

                    var newLine = new LineCurveData()
                    {
                        LineColor = Color.Blue,
                        LineStyle = DashStyle.Solid,
                        LineWidth = 1,
                    };

                    int cycle = 0;
                    // X is the cycle number and Y the intensity; the pre-increment makes the first
                    // point cycle 1.
                    newLine.Points = Exper.Analysis.CtData.GetIntensities(channelIndex, well.WellIndex).Select(x => new PointF(++cycle, (float)x)).ToArray();

                    // A channel key is created only when it gets a curve, so a channel without
                    // standards returns null rather than an empty list.
                    if (!_standardLines.ContainsKey(channelIndex)) _standardLines.Add(channelIndex, new List<LineCurveData>());

                    _standardLines[channelIndex].Add(newLine);
                }
            }

            if (_standardLines.ContainsKey(channelIndex))
                return _standardLines[channelIndex];
            else
                return null;
        }

        /// <summary>
        /// Returns one amplification curve per well of the current sample for each assay on the
        /// sheet. A non-empty tag limits the assays to those whose detector name occurs in tag as a
        /// substring.
        /// </summary>
        public override IEnumerable<LineCurveData> GetAmplificationCurve(string tag)
        {
            //option: 0: 无多层  1：多层基因
            int option = 0;
            if (string.IsNullOrEmpty(tag))
            {
                option = 0;  // 0: 没有多层基因检测
            }
            else
            {
                option = 1;
            }
            var lines = new List<LineCurveData>();
            // In "Style" mode curves differ by dash style; any other setting varies the colour
            // instead.
            bool isDiscriminationCurveResult = Exper.Report.Setting.PcrCurveDiscrimination == "Style";
            // Counts curves across all assays and wells of the sheet, so palette entries follow
            // plotting order and not assay identity.
            int discriminationIndex = 0;
            foreach (var item in CurrentAqAssays)
            {
                var wells = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
                                                        x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();//板噢子内待打印的孔  一个sample在同一个Assay下可能有多重反应涉及到多个待打印结果

                if (option != 0)
                {
                    string stag = item.Assay.Detector.Name;
                    if (!tag.Contains(stag))
                    {
                        continue;
                    }
                }
                foreach (var well in wells)
                { 
                    var scResult = Exper.Analysis.Result.ScResults.Find(CurrentSample.SampleId, item.Assay, AssayTaskType.Unknown);
                    var wellIndex = well.WellIndex;
                    if (scResult != null && scResult.CtMean > 1)
                    {
                        var wcResult = Exper.Analysis.Result.WcResults.First(x => well.WellIndex == x.WellIndex && x.ChannelIndex == item.Assay.ChannelIndex);
                    }
                    // Points are cycle numbers from 1 paired with the well's intensity for the
                    // assay's channel.
                    var intensitys = Exper.Analysis.CtData.GetIntensities((int)item.Assay.ChannelIndex, (int)wellIndex);
                    int cycle = 0;
                    var line = new LineCurveData()
                    {
                        Points = intensitys.Select(x => new PointF(++cycle, (float)x)).ToArray(),
                    };
                    if (CurrentAqAssays.Count() > 0)
                    {
                        // Legends use the same naming rule as the Assay column outside the
                        // "calvetix" theme: the assay name or dye name, with the detector prefix
                        // on multi-detector sheets.
                        if (!string.IsNullOrEmpty(item.Assay.Name))
                        {
                            if (_currentOneReport.DetectorCount > 1) line.Legend = item.Assay.Detector.Name + " " + item.Assay.Name;
                            else line.Legend = item.Assay.Name;
                        }
                        else
                        {
                            if (_currentOneReport.DetectorCount > 1) line.Legend = item.Assay.Detector.Name + " " + item.Assay.DyeName;
                            else line.Legend = item.Assay.DyeName;
                        }
                    }
                    // With 9 styles, the tenth curve reuses Solid; in colour mode, the ninth curve
                    // reuses Black.
                    if (isDiscriminationCurveResult) line.LineStyle = _availableLineStyles[discriminationIndex++ % _availableLineStyles.Length];
                    else line.LineColor = _availableLineColors[discriminationIndex++ % _availableLineColors.Length];

                    lines.Add(line);
                }             
            }

            return lines;
        }

        /// <summary>
        /// Plots melt curves for the current sheet's wells, or returns null when the experiment has
        /// no melt result.
        /// </summary>
        public override IEnumerable<LineCurveData> GetMeltAmplificationCurve(string tag)
        {
            int lineIndex;
            List<LineCurveData> lines;

            var melt = Exper.Analysis.Result.MeltResult;

            if (melt == null) return null;

            lineIndex = 0;
            lines = new List<LineCurveData>();

            // Builds the lines from whichever per-well series yProvider selects, so the same loop
            // serves any melt series.
            Action<Func<MeltWcResult, double[]>> fillLines = (yProvider) =>
            {
                foreach (var item in CurrentAqAssays)
                {
                    var wells = Exper.Plate.Wells.Where(x => x.SampleId == CurrentSample.SampleId &&
                                                            x.Tasks.Any(task => task.Assays.Contains(item.Assay))).ToArray();//板噢子内待打印的孔  一个sample在同一个Assay下可能有多重反应涉及到多个待打印结果
                    foreach (var well in wells)
                    {
                        // Searches the results of every detector for the well and channel, and
                        // takes the first match.
                        var wcResult = melt.AssayResults.SelectMany(x => x.WcResults)
                            .Where(x => x.WellIndex == well.WellIndex && x.ChannelIndex == item.Assay.ChannelIndex)
                            .FirstOrDefault();

                        if (wcResult != null)
                        {
                            var intensitys = yProvider.Invoke(wcResult);
                            var length = intensitys.Length;

                            // Points are spread evenly from StartTemp to EndTemp. A start of 60,
                            // an end of 95 and 36 values give a step of 1.0. Starting tempIndex at
                            // -1 puts the first point exactly at StartTemp.
                            double grapTemp = (wcResult.EndTemp - wcResult.StartTemp) / (length - 1);
                            double tempIndex = -1;

                            var line = new LineCurveData()
                            {
                                Points = intensitys.Select(x => new PointF((float)(wcResult.StartTemp + grapTemp * (++tempIndex)), (float)x)).ToArray(),
                            };

                            if (CurrentAqAssays.Count() > 0)
                            {
                                if (!string.IsNullOrEmpty(item.Assay.Name))
                                {
                                    if (_currentOneReport.DetectorCount > 1) line.Legend = item.Assay.Detector.Name + " " + item.Assay.Name;
                                    else line.Legend = item.Assay.Name;
                                }
                                else
                                {
                                    if (_currentOneReport.DetectorCount > 1) line.Legend = item.Assay.Detector.Name + " " + item.Assay.DyeName;
                                    else line.Legend = item.Assay.DyeName;
                                }
                            }

                            // Melt curves always differ by colour, with lineIndex running across
                            // every assay and well of the sheet.
                            line.LineColor = _availableLineColors[lineIndex++ % _availableLineColors.Length];
                            lines.Add(line);
                        }
                    }
                }
            };

            // Only the derivative series is plotted.
            fillLines(x => x.Derivatives);

            return lines;
        }

        /// <summary>
        /// Melt reports take Exper.Report.MeltSetting; every other report type takes
        /// Exper.Report.Setting.
        /// </summary>
        protected override ReportPrintSetting GetReportPrintSetting()
        {
            if (reportType == ReportType.Melt)
            {
                return Exper.Report.MeltSetting;
            }
            else
            {
                return Exper.Report.Setting;
            }
        }
    }
}
