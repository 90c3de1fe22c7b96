/*
 * Shows a grid of color swatches and writes the chosen color into another element's Background.
 * Each palette color becomes a radio button sized from the area width and the per-row count.
 * Hovering a swatch shows it in a preview border. Checking a swatch stores SelectColor, applies it
 * to the target through reflection on a Brush-typed Background property, and closes the window.
 */
using Qualero.LineGene.Services;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Qualero.LineGene.View.Commons.Util;
using System.Windows.Threading;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// ColorSelectWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ColorSelectWindow : Window
    {
        #region Public属性
        public System.Windows.Media.Color SelectColor
        {
            get
            {
                return _selectColor;
            }
            private set
            {
                _selectColor = value;
            }
        }

        public List<System.Windows.Media.Color> ColorSource
        {
            get { return colorSource; }
            // Assigning a palette rebuilds every swatch immediately. Assigning null throws when
            // SetupColor reads Count.
            set { colorSource = value; SetupColor(); }
        }

        /// <summary>
        /// This count and the area width are read only when SetupColor computes the swatch width;
        /// changing them alone does not rebuild the swatches.
        /// </summary>
        public int ColorCountPerRow
        {
            get { return _colorCountPerRow; }
            set { _colorCountPerRow = value; }
        }


        public double ColorAeraWidth
        {
            get
            {
                return _colorAeraWidth;
            }
            set
            {
                _colorAeraWidth = value;
            }
        }
        #endregion

        #region 依赖属性
        public System.Windows.FrameworkElement TargetCtrl
        {
            get { return (System.Windows.FrameworkElement)GetValue(TargetCtrlProperty); }
            set { this.SetValue(TargetCtrlProperty, value); }
        }

        /// <summary>
        /// The change callback registered here does nothing, so assigning TargetCtrl has no side
        /// effect beyond storing the value.
        /// </summary>
        public static readonly DependencyProperty TargetCtrlProperty =DependencyProperty.Register("TargetCtrl", typeof(System.Windows.FrameworkElement),typeof(ColorSelectWindow), new UIPropertyMetadata(null, TargetCtrlChangedCallback));

        private static void TargetCtrlChangedCallback(DependencyObject property, DependencyPropertyChangedEventArgs args)
        
           {
           }
        #endregion
        #region Var
        /// <summary>
        /// Holds the target's Background as it was at construction; it is captured only when that
        /// property's type is exactly Brush.
        /// </summary>
        private System.Windows.Media.Brush TargetColorBackUp;
        double colorOff = 2;
        System.Windows.Media.Color _selectColor;
        private List<System.Windows.Media.Color> colorSource;
        private bool colorSelected = false;
        private int _colorCountPerRow = 12;
        private double _colorAeraWidth = 420;
        #endregion

        #region Constructor
        public ColorSelectWindow()
        {
            InitializeComponent();
            colorSource = new List<System.Windows.Media.Color>();
            // The default palette is every entry of ColorTables.WellColors, converted to WPF
            // colors.
            foreach (System.Drawing.Color c in ColorTables.WellColors)
            {
                colorSource.Add(ColorHelper.DrawingColor2MediaColor(c));
            }
            SetupColor();
        }

        public ColorSelectWindow(  FrameworkElement targetCtrl,int colorCountPerRow=12,int colorAeraWidth=420)
            : this()
        {
            this.TargetCtrl = targetCtrl;

            // Reflection lets any element type with a public Background property of type Brush act
            // as the target.
            PropertyInfo pro = TargetCtrl.GetType().GetProperty("Background");
            if (pro != null && pro.PropertyType == typeof(System.Windows.Media.Brush))
            {
                TargetColorBackUp = (System.Windows.Media.Brush)pro.GetValue(TargetCtrl, null);
            }

            this.ColorAeraWidth = colorAeraWidth;
            this.ColorCountPerRow = colorCountPerRow;
            // The window is 40 wider than the swatch area, for example 460 for the default width
            // of 420.
            this.Width = this.ColorAeraWidth+40;
          
        }
        #endregion

        void SetupColor()
        {
            WrapPanel wp = new WrapPanel();
            // Two extra slots are left in each row's width budget. With the defaults this gives
            // 420 / (12 + 2) = 30 per swatch.
            var rbWidth = ColorAeraWidth / (ColorCountPerRow + colorOff);
            for (int i = 0; i < ColorSource.Count; i++)
            {

                RadioButton rb = new RadioButton();
                rb.Width = rbWidth;
                rb.Background = new System.Windows.Media.SolidColorBrush(ColorSource[i]);
                // The shared group name lets only one swatch be checked at a time.
                rb.GroupName = "color";
                rb.Checked += new RoutedEventHandler(rb_Checked);
                rb.MouseEnter += new MouseEventHandler(rb_MouseEnter);
                rb.MouseLeave += new MouseEventHandler(rb_MouseLeave);
                wp.Children.Add(rb);
            }
            wp.HorizontalAlignment = HorizontalAlignment.Center;
            ColorContent.Content = wp;
        }

        void rb_MouseEnter(object sender, MouseEventArgs e)
        { 
            this.previewBoder.Background = ((RadioButton)e.OriginalSource).Background;
        }

        void rb_MouseLeave(object sender, MouseEventArgs e)
        {
         
            this.previewBoder.Background = System.Windows.Media.Brushes.Transparent;
        }

        void rb_Checked(object sender, RoutedEventArgs e)
        {
            // The parameterless constructor leaves TargetCtrl null. In that case checking a swatch
            // records nothing and the window stays open.
            if (TargetCtrl == null) return;
            colorSelected = true;

            var res = ((sender) as RadioButton).Background;
            // This cast holds because SetupColor gives every swatch a SolidColorBrush.
            System.Windows.Media.SolidColorBrush backClr = (System.Windows.Media.SolidColorBrush)res;

            this.SelectColor = (System.Windows.Media.Color)backClr.GetValue(System.Windows.Media.SolidColorBrush.ColorProperty);

            SetBackground(new System.Windows.Media.SolidColorBrush(this.SelectColor));
            ((RadioButton)sender).IsChecked = false;
        
            // The swatch is unchecked first, so no swatch in the group is left checked when the
            // window closes.
            this.Close();
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored.
            if (e.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        private void SetBackground(System.Windows.Media.Brush brush)
        {
            PropertyInfo pro = TargetCtrl.GetType().GetProperty("Background");
            // Only a property declared exactly as Brush is written. Targets without one are left
            // unchanged, with no error.
            if (pro != null && pro.PropertyType == typeof(System.Windows.Media.Brush))
            {
                pro.SetValue(TargetCtrl, brush, null);
            }
        }
    }

}
