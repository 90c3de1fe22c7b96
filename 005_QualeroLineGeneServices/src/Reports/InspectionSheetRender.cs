/*
 * Renders reports from an IInspectionSheetValueProvider by wiring callbacks into the base render
 * context. Before each element is drawn, PrepareRender fills data-field text, table data or curve
 * lines from the provider, depending on the element type. For curves, it then scales the axes to
 * the data. The other callbacks return the provider's fixed offset, choose a SNP or default
 * coordinate renderer, and leave zoom as the identity. AutoAdaptCurve and AutoAdaptMeltCurve round
 * the data maxima up to a multiple of a step from GetStep, so tick counts stay within what the
 * graph size allows.
 */
using System;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Services.Reports
{
    internal class InspectionSheetRender : ReportRender
    {
        private readonly IInspectionSheetValueProvider valueProvider;

        public InspectionSheetRender(IInspectionSheetValueProvider valueProvider)
        {
            this.valueProvider = valueProvider;

            // Runs for each element with the graph size and changes the element in place, so its
            // values come from whichever sheet the provider has currently selected.
            Context.PrepareRender = (elem, graphSize) =>
            {
                var textElem = elem as ReportDataFieldElement;
                if (textElem != null)
                {
                    // Only elements bound to a data field are filled; the others keep the text
                    // they were designed with.
                    if (!string.IsNullOrEmpty(textElem.DataField))
                    {
                        textElem.Text = valueProvider.GetDataFieldValue(textElem.DataField);
                        // 空的要置为空格否则下划线打印不出来
                        if (string.IsNullOrEmpty(textElem.Text))
                            textElem.Text = " ";
                    }
                }
                else
                {
                    // 表格节点（设置数据集的值）
                    var tableElem = elem as ReportTableElement;
                    if (tableElem != null)
                    {
                        // Columns without a data field are left out, and Distinct makes each field
                        // appear only once in the request.
                        string[] columns = tableElem.Columns.Where(x => !string.IsNullOrEmpty(x.DataField)).Select(x => x.DataField).Distinct().ToArray();
                        tableElem.Data = valueProvider.GetAbsoluteTestResult(tableElem.Tag, columns);
                    }
                    else
                    {
                        var curveElem = elem as ReportCurveElement;
                        if (curveElem != null)
                        {
                            // In melt mode, lines always come from the melt curve, whatever the
                            // experiment type.
                            if (AppHelper.IsMeltReport)
                            {
                                curveElem.Lines = valueProvider.GetMeltAmplificationCurve(curveElem.Tag);
                                AutoAdaptMeltCurve(curveElem, graphSize, valueProvider.GetPlotYMin(curveElem.Tag));
                            }
                            else
                            {
                                // For experiment types other than Profile and SnpTyping, Lines
                                // stays as it was, but the axes are still fitted to whatever lines
                                // the element already has.
                                if (valueProvider.ExperType == ExperimentType.Profile)
                                    curveElem.Lines = valueProvider.GetAmplificationCurve(curveElem.Tag);
                                else if (valueProvider.ExperType == ExperimentType.SnpTyping)
                                {
                                    curveElem.Lines = valueProvider.GetSnpTypingCurve(curveElem.Tag);
                                }
                                AutoAdaptCurve(curveElem, graphSize, valueProvider.GetPlotYMin(curveElem.Tag));
                            }
                        }
                    }
                }
            };
            // Ignores the element type and location, so every element gets the same offset.
            Context.OffsetProvider = (elemType, location) =>
            {
                return new Point(valueProvider.OffsetWidth, valueProvider.OffsetHeight);
            };
            Context.CoordinateCurveRender = (renderContext, curveElem, bounds) =>
            {
                if (AppHelper.IsMeltReport)
                    new DefaultCoordinateCurveRender(renderContext, true).Render(curveElem, bounds);
                else
                {
                    if (valueProvider.ExperType == ExperimentType.SnpTyping)
                        new SnpCoordinateCurveRender(renderContext).Render(curveElem, bounds);
                    else
                        new DefaultCoordinateCurveRender(renderContext, false).Render(curveElem, bounds);
                }
            };
            Context.ZoomScale = (x) => { return x; };
        }

        private void AutoAdaptCurve(ReportCurveElement elem, Size graphSize, double minPlotY)
        {
            if (elem.Lines == null || elem.Lines.Count() == 0)
                return;

            // Adding 0.99 and then truncating rounds fractional maxima up: 38.2 becomes 39, while
            // 40.0 stays 40.
            int maxX = (int)(0.99 + elem.Lines.Max(x => x.Points.Max(y => y.X)));
            int maxY = (int)(0.99 + elem.Lines.Max(x => x.Points.Max(y => y.Y)));
            // Keeps the Y axis at least as tall as the provider's minimum, rounded to a whole
            // number.
            if (maxY < minPlotY)
                maxY = (int)Math.Round(minPlotY);

            // Allows one X tick per 30 pixels after reserving 100 pixels, and one Y tick per 20
            // pixels after reserving 50; a 700 by 450 graph gives 20 ticks on each axis.
            int maxStepX = (graphSize.Width - 100) / 30;
            int maxStepY = (graphSize.Height - 50) / 20;

            int stepX = GetStep(maxX, maxStepX);
            int stepY = GetStep(maxY, maxStepY);

            // This is integer ceiling to a multiple of the step: maxX 45 with step 5 gives 45,
            // while maxX 46 gives 50.
            elem.XAxis.Scale.Max = ((maxX + stepX - 1) / stepX) * stepX;
            elem.XAxis.Scale.Step = stepX;
            elem.YAxis.Scale.Max = ((maxY + stepY - 1) / stepY) * stepY;
            elem.YAxis.Scale.Step = stepY;
        }

        private void AutoAdaptMeltCurve(ReportCurveElement elem, Size graphSize, double minPlotY)
        {
            if (elem.Lines == null || elem.Lines.Count() == 0)
                return;
            // The axis starts 5 below the smallest X value, truncated toward zero.
            var minX = (int)elem.Lines.Min(x => x.Points.Min(y => y.X))-5;

            int maxX = (int)(0.99 + elem.Lines.Max(x => x.Points.Max(y => y.X)));
            int maxY = (int)(0.99 + elem.Lines.Max(x => x.Points.Max(y => y.Y)));
            if (maxY < minPlotY)
                maxY = (int)Math.Round(minPlotY);

            int maxStepX = (graphSize.Width - 100) / 30;
            int maxStepY = (graphSize.Height - 50) / 20;

            // Passing minX makes the step cover only the span from minX to maxX, not the span from
            // zero.
            int stepX = GetStep(maxX, maxStepX, minX);
            int stepY = GetStep(maxY, maxStepY);

            // The extra 5 matches the 5 taken off the minimum, leaving equal room on both ends.
            elem.XAxis.Scale.Max = ((maxX + stepX - 1) / stepX) * stepX+5;
            elem.XAxis.Scale.Min = minX;
            elem.XAxis.Scale.Step = stepX;
            elem.YAxis.Scale.Max = ((maxY + stepY - 1) / stepY) * stepY;
            elem.YAxis.Scale.Step = stepY;
        }

        private int GetStep(int max, int maxStep, int min = 0)
        {
            // Takes the ceiling of the span divided by maxStep, then moves it up to the next
            // ladder value. A value equal to a rung moves on to the next rung, so 5 becomes 10.
            // For example, max 40 with maxStep 20 gives 2, which becomes step 5, and max 3000
            // gives 150, which becomes 200. Values of 50000 and above are returned as computed.
            int step = (max + maxStep - 1 - min) / maxStep;
            if (step < 5) step = 5;
            else if (step < 10) step = 10;
            else if (step < 15) step = 15;
            else if (step < 20) step = 20;
            else if (step < 50) step = 50;
            else if (step < 100) step = 100;
            else if (step < 200) step = 200;
            else if (step < 500) step = 500;
            else if (step < 1000) step = 1000;
            else if (step < 2000) step = 2000;
            else if (step < 5000) step = 5000;
            else if (step < 10000) step = 10000;
            else if (step < 20000) step = 20000;
            else if (step < 50000) step = 50000;
            return step;
        }
    }
}
