/*
 * Creates the x-axis labels for a bar chart built from RqBarChartContext items, one rotated
 * TextBlock per tick showing a context's group name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Qualero.LineGene.View.UI.Common;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;
using Microsoft.Research.DynamicDataDisplay.Charts;

namespace Qualero.LineGene.View.UI.Controls.D3Graph
{
    public class RelativeXAxisLabelProvider : LabelProviderBase<int>
    {
        private readonly IEnumerable<RqBarChartContext> contexts;
        private Transform _rotateTransform;
        public RelativeXAxisLabelProvider(IEnumerable<RqBarChartContext> contexts)
        {
            this.contexts = contexts;
        }

        public override UIElement[] CreateLabels(ITicksInfo<int> ticksInfo)
        {
            var ticks = ticksInfo.Ticks;

            var elements = new UIElement[ticks.Length];

            for (int i = 0; i < elements.Length; i++)
            {
                // Tick values are halved with integer division and matched to the DisplayIndex of
                // a visible context; for example, tick 5 gives index 2 and tick 1 gives index 0.
                int displayIndex = ticks[i] / 2;
                // If no visible context has that index, the label is empty.
                var context = contexts.FirstOrDefault(x => x.DisplayIndex == displayIndex && x.IsVisible);

                var text = new TextBlock()
                {
                    Text = context == null ? "" : context.GroupName,
                    LayoutTransform = GetLayoutTransform()
                };

                elements[i] = text;
            }
            return elements;
        }

        /// <summary>
        /// One 315-degree RotateTransform is created lazily and shared by every label from this
        /// provider.
        /// </summary>
        private Transform GetLayoutTransform()
        {
            if (_rotateTransform == null)
            {
                _rotateTransform = new RotateTransform(315);
            }
            return _rotateTransform;
        }
    }
}
