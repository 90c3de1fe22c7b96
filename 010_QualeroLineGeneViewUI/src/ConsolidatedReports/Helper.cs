/*
 * Static helpers for consolidated-report charts. The first removes interactive pieces (mouse,
 * keyboard and axis navigation, and context menus) from a DynamicDataDisplay ChartPlotter. The
 * second removes line and marker-point graphs, and the third maps a well index to its
 * WellViewModel. Both removal methods walk plotter.Children by index. After each removal they step
 * the index back, so the element that shifts into the freed slot is still checked.
 */
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System;
using System.Collections.Generic;

using Qualero.LineGene.Models;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    public class Helper
    {
        /* 2014/3/28 新增加定量报告中绘图排除不需要的控件 */
        private static List<Type> typeList2Remove = new List<Type>
        {
            typeof(Microsoft.Research.DynamicDataDisplay.Navigation.MouseNavigation),
            typeof(Microsoft.Research.DynamicDataDisplay.Navigation.KeyboardNavigation),
            typeof(Microsoft.Research.DynamicDataDisplay.Navigation.DefaultContextMenu),
            typeof(CustomContextMenu),
            typeof(Microsoft.Research.DynamicDataDisplay.Charts.Navigation.AxisNavigation)
        };
        public static void RemoveSysControlsFromGraph(ChartPlotter plotter)
        {
            foreach (Type type in typeList2Remove)
            {
                for (int i = 0; i < plotter.Children.Count; i++)
                {
                    IPlotterElement element = plotter.Children[i];
                    // The test matches when the element's runtime type equals the listed type or
                    // is one of its base types. An element of a class derived from a listed type
                    // does not match.
                    if (element.GetType().IsAssignableFrom(type))
                    {
                        plotter.Children.Remove(element);
                        i--;
                    }
                }
            }
        }

        /* 2014/4/2 增加定量报告只显示熔解曲线，不显示连线与点 */
        public static void RemoveLineAndPointsFromGrahp(ChartPlotter plotter)
        {
            for (int i = 0; i < plotter.Children.Count; i++)
            {
                IPlotterElement element = plotter.Children[i];
                // Because "is" is used, graphs of classes derived from LineGraph or
                // MarkerPointsGraph are removed as well.
                if (element is LineGraph || element is MarkerPointsGraph)
                {
                    plotter.Children.Remove(element);
                    i--;
                }
            }
        }

        /* 根据实验孔号，获取对应的WellViewModel */
        public static WellViewModel GetWellsFromWellViewModel(ExperimentViewModel ExperimentVM, int idx)
        {
            PlateViewModel plateViewModel = ExperimentVM.PlateSettingViewModel.Wells;
            // The plate type turns the index into a location. Y then selects the row in the plate
            // view model, and X selects the well within that row.
            System.Drawing.Point loc = ExperimentVM.Experiment.Plate.PlateType.GetWellLocation(idx);
            return plateViewModel[loc.Y].RowWells[loc.X];
        }
       
    }


}
