/*
 * Lists gradient temperatures, each entry numbered and coloured by its temperature. With exactly
 * two temperatures, GradTempHelper.Calculate expands them into the full list; given more, the
 * values are used as they are, in order. SetPlateType sets the circle size that each entry takes,
 * and until it is called that size is 0.
 */
using System;
using System.Collections.Generic;
using Qualero.LineGene.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.ViewModels;


namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// RunningGradTempControl.xaml 的交互逻辑
    /// </summary>
    public partial class RunningGradTempControl : UserControl
    {
        private GradientColorCalculator _gradColor;
        private double _circleSize;
        private PlateType _plateType = PlateType.Pt96;

        public RunningGradTempControl()
        {
            InitializeComponent();
            _gradColor = new GradientColorCalculator(10, System.Drawing.Color.FromArgb(43, 85, 255), 105,
                System.Drawing.Color.FromArgb(255, 20, 7));
        }

        /// <summary>
        /// 设置板类型
        /// </summary>
        /// <param name="plateType"></param>
        public void SetPlateType(PlateType plateType)
        {
            _plateType = plateType;
            if (_plateType.Equals(PlateType.Pt48))
            {
                _circleSize = 50;
            }
            else
            {
                _circleSize = 50;
            }
        }

        /// <summary>
        /// 设置温度
        /// </summary>
        /// <param name="firstTemp"></param>
        /// <param name="secondTemp"></param>
        /// <param name="moreTemps"></param>
        public void SetTemps(double firstTemp, double secondTemp, params double[] moreTemps)
        {
            var tempList = new List<double>();
            // An empty params array counts the same as passing no extra temperatures.
            if (moreTemps == null || moreTemps.Length == 0)
            {
                tempList = GradTempHelper.Calculate(firstTemp, secondTemp).ToList();
            }
            else
            {
                tempList.Add(firstTemp);
                tempList.Add(secondTemp);
                tempList.AddRange(moreTemps);
            }
            var index = 0;
            // Index counts from 1 in list order. The shown temperature is rounded to one decimal
            // while the colour uses the unrounded value, so 55.46 displays as 55.5.
            lvMain.ItemsSource = from x in tempList
                                 select new RunningGradTempViewModel
                                 {
                                     Index = ++index,
                                     Temp = Math.Round(x, 1),
                                     Color = _gradColor.GetMediaColor(x),
                                     CircleSize = _circleSize
                                 };
        }
    }
}
