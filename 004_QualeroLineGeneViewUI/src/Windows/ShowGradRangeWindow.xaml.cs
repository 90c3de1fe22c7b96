/*
 * Draws a temperature gradient across the plate's columns: a top row of per-column temperature
 * labels and one coloured circle per well below it. Two sliders set the start and end of the
 * gradient. GradTempHelper.Calculate turns that start and end into one temperature per column. The
 * constructor only sets up the grid rows and columns; labels and circles are drawn once, after the
 * window's content first renders. From then on, the slider handlers keep start below end, keep the
 * two within valueOff of each other, and rewrite the existing labels in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.MsgBoxHelper;
using System.Collections.Generic;
using Qualero.LineGene.Models;
using System.Windows.Shapes;
using System.Windows.Media;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    public partial class ShowGradRangeWindow : Window
    {
        private double targetTemp;
        public double TargetTemp
        {
            get
            {
                return targetTemp;
            }
            set
            {
                targetTemp = value;
                // Setting a slider raises its ValueChanged handler. That handler applies the
                // start/end limits, so TargetTemp 50 with GradTemp 1 gives start 50 and end 51.
                setSldValue();
            }
        }

        private double gradTemp = 1;
        public double GradTemp
        {
            get
            {
                return gradTemp;
            }
            set
            {
                gradTemp = value;
                setSldValue();
            }
        }

        private void setSldValue()
        {
            // Start is assigned before end, so the start handler checks it against the end
            // slider's current value.
            this.sldStart.Value = TargetTemp;
            this.sldEnd.Value = GradTemp + TargetTemp;
        }

        public Experiment Experiment { get; private set; }

        private int RowCount
        {
            get { return Experiment.Plate.PlateType.RowCount; }
        }

        private int ColCount
        {
            get { return Experiment.Plate.PlateType.ColumnCount; }
        }

        /// <summary>
        /// One colour per column, in column order; DrawCyc indexes this list by column, so the
        /// plate needs no more columns than there are entries.
        /// </summary>
        private List<string> colorStringList = new List<string>
            {
               "#610061" ,
                    "#7800E6" ,
                    "#0032FF" ,
                    "#00D5FF" ,
                    "#16FF00" ,
                    "#98FF00" ,
                    "#FFFF00" ,
                    "#FF8F00" ,
                    "#FF0000" ,
                    "#FF0000" ,
                    "#E60000" ,
                    "#A70000"
            };

        /// <summary>
        /// Used as the pixel height of every well row and the width of every column.
        /// </summary>
        private double ellipseWidth = 50;
        private List<Color> colorList = new List<Color>();

        private void initColorList()
        {
            colorList.Clear();
            foreach (var c in colorStringList)
            {
                colorList.Add((Color)ColorConverter.ConvertFromString(c));
            }
        }

        /// <summary>
        /// Holds the header labels in column order, filled by setValue, so reSetValues can update
        /// them by column index.
        /// </summary>
        private List<TextBlock> valueList = new List<TextBlock>();
        /// <summary>
        /// Largest allowed gap, in slider units, between the start and end sliders.
        /// </summary>
        private int valueOff = 36;

        public ShowGradRangeWindow(Experiment exp)
        {
            InitializeComponent();
            Experiment = exp;
            initColorList();
            initGridRowsAndCols();

        }

        private void initGridRowsAndCols()
        {
            this.gridShowTemp.RowDefinitions.Clear();
            this.gridShowTemp.ColumnDefinitions.Clear();
            // One extra row: row 0 holds the temperature labels, and well row r is placed in grid
            // row r + 1. Row 0 keeps the default height.
            for (int i = 0; i < RowCount + 1; i++)
            {
                RowDefinition rowDef = new RowDefinition();
                if (i != 0)
                {
                    rowDef.Height = new GridLength(ellipseWidth);
                }
                this.gridShowTemp.RowDefinitions.Add(rowDef);
            }

            for (int i = 0; i < ColCount; i++)
            {
                ColumnDefinition colDef = new ColumnDefinition();
                colDef.Width = new GridLength(ellipseWidth);
                this.gridShowTemp.ColumnDefinitions.Add(colDef);
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Runs after rendering, so values set through TargetTemp and GradTemp after
            // construction are already in the sliders.
            DrawCyc();
        }


        private void DrawCyc()
        {
            // One temperature per column; the loop reads it by column index.
            double[] gradArr = getGradTemp(sldStart.Value, sldEnd.Value);
            for (int i = 0; i < ColCount; i++)
            {
                double temp = gradArr[i];
                setValue(temp, i);
                for (int j = 0; j < RowCount; j++)
                {
                    DrawCyc(j, i, this.colorList[i % this.ColCount]);
                }
            }

        }

        private void DrawCyc(int row, int col, Color c)
        {
            Grid grid = new Grid();

            Ellipse ellipse = new Ellipse();
            ellipse.Margin = new Thickness(3);
            ellipse.Stretch = Stretch.Fill;
            ellipse.Fill = new SolidColorBrush(c);
            ellipse.Stroke = new SolidColorBrush(Colors.Black);

            Grid.SetColumn(grid, col);
            Grid.SetRow(grid, row + 1);

            TextBlock wellName = new TextBlock();
            wellName.Text = getWellName(row, col);
            wellName.VerticalAlignment = VerticalAlignment.Center;
            wellName.HorizontalAlignment = HorizontalAlignment.Center;

            grid.Children.Add(ellipse);
            grid.Children.Add(wellName);

            this.gridShowTemp.Children.Add(grid);
        }

        private string getWellName(int row, int col)
        {
            // Row-major index, matching the numbering used for the plate's wells.
            int index = row * Experiment.Plate.PlateType.ColumnCount + col;
            return Experiment.Plate.GetWellName(index);
        }

        /// <summary>
        /// Builds the column's header: the temperature with one decimal above a 30-pixel red tick,
        /// pinned to the bottom of row 0.
        /// </summary>
        private void setValue(double v, int col)
        {
            StackPanel panel = new StackPanel();
            TextBlock txt = new TextBlock();
            txt.HorizontalAlignment = HorizontalAlignment.Center;
            txt.Text = v.ToString("0.0");

            Canvas canvas = new Canvas();
            canvas.Margin = new Thickness(0, 0, 0, 30);
            canvas.HorizontalAlignment = HorizontalAlignment.Center;
            Line line = new Line();
            line.Stroke = new SolidColorBrush(Colors.Red);
            line.X1 = 0; line.X2 = 0; line.Y1 = 0; line.Y2 = 30;
            canvas.Children.Add(line);

            panel.Children.Add(txt);
            panel.Children.Add(canvas);

            Grid.SetColumn(panel, col);
            Grid.SetRow(panel, 0);

            valueList.Add(txt);
            panel.VerticalAlignment = VerticalAlignment.Bottom;

            this.gridShowTemp.Children.Add(panel);
        }

        private void reSetValues()
        {
            // Before DrawCyc has created one label per column, there is nothing to update. This
            // also covers the sliders changing during setup.
            if (this.valueList.Count != this.ColCount)
            {
                return;
            }
            double[] gradArr = getGradTemp(this.sldStart.Value, this.sldEnd.Value);
            for (int i = 0; i < this.ColCount; i++)
            {
                double temp = gradArr[i];
                string str = temp.ToString("0.0");
                this.valueList[i].Text = str;
            }
        }

        private double[] getGradTemp(double min, double max)
        {
            return GradTempHelper.Calculate(min, max);
        }

        private void sldStart_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider events can fire during InitializeComponent, before the sliders or Experiment
            // are set; those calls are ignored.
            if (this.sldEnd == null || this.sldStart == null || this.Experiment == null)
            {
                return;
            }

            // Truncated to a whole number. With end at 80, a start of 90 becomes 79. A start of 30
            // pulls end down to 66. A start of 70 would push end to 106, so end is capped at 100
            // and start moved to 64.
            int val = (int)e.NewValue;

            if (val >= this.sldEnd.Value)
            {
                val = (int)this.sldEnd.Value - 1;
            }
            if (this.sldEnd.Value - val > this.valueOff)
            {
                // Changing sldEnd here raises sldEnd_ValueChanged, which applies its own rules and
                // refreshes the labels too.
                this.sldEnd.Value = val + this.valueOff;
                if (this.sldEnd.Value > 100.0)
                {
                    this.sldEnd.Value = 100.0;
                    this.sldStart.Value = 100 - this.valueOff;
                }
            }
            this.sldStart.Value = val;
            this.reSetValues();
        }

        private void sldEnd_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.sldEnd == null || this.sldStart == null || this.Experiment == null)
            {
                return;
            }

            // Mirror of the start handler: with start at 20, an end of 10 becomes 21. An end of 70
            // pulls start up to 34. If start would drop below 0, it is set to 0 and end to 36.
            int val = (int)e.NewValue;

            if (val <= this.sldStart.Value)
            {
                val = (int)this.sldStart.Value + 1;
            }
            if (this.sldStart.Value + this.valueOff < val)
            {
                this.sldStart.Value = val - this.valueOff;
                if (this.sldStart.Value < 0.0)
                {
                    this.sldStart.Value = 0.0;
                    this.sldEnd.Value = this.valueOff;
                }
            }
            this.sldEnd.Value = val;
            this.reSetValues();
        }
    }
}
