/*
 * Supplies x-axis ticks for the bar chart from the visible RqBarChartContext items in DisplayIndex
 * order, ignoring the requested range and tick count. Consecutive contexts that share a GroupName
 * get one tick, placed at the first of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.UI.Common;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;

namespace Qualero.LineGene.View.UI.Controls.D3Graph
{
    public class RelativeXAxisTicksProvider : ITicksProvider<int>
    {
        private readonly IEnumerable<RqBarChartContext> contexts;
        public RelativeXAxisTicksProvider(IEnumerable<RqBarChartContext> contexts)
        {
            this.contexts = contexts;
        }

        #region ITicksProvider<int> Members

        public ITicksInfo<int> GetTicks(Range<int> range, int ticksCount)
        {
            var detectorContexts = contexts.Where(x => x.IsVisible).OrderBy(x => x.DisplayIndex).ToArray();

            var ticks = new List<int>();
            // Starts as null, so the first context gets a tick unless its GroupName is also null.
            string lastGroupName = null;

            // Positions run 1, 3, 5 and so on, one odd slot per visible context. Example: group
            // names A, A, B place A at 1, skip 3, and place B at 5, giving ticks 1 and 5.
            int tickIndex = 1;
            foreach (var ctx in detectorContexts)
            {
                if (ctx.GroupName != lastGroupName)
                {
                    ticks.Add(tickIndex);
                    lastGroupName = ctx.GroupName;
                }
                tickIndex += 2;
            }

            return new TicksInfo<int>() { Info = 0, Ticks = ticks.ToArray() };
        }

        /// <summary>
        /// Both tick-count changes return the fixed value 2, whatever count is passed in.
        /// </summary>
        public int IncreaseTickCount(int ticksCount) { return 2; }

        public int DecreaseTickCount(int ticksCount) { return 2; }

        public ITicksProvider<int> MinorProvider
        {
            get { return null; }
        }

        public ITicksProvider<int> MayorProvider
        {
            get { return null; }
        }

        #endregion

        #region INotifyingProvider Members

        protected void RaiseChangedEvent()
        {
            Changed.Raise(this);
        }

        public event EventHandler Changed;

        #endregion
    }
}
