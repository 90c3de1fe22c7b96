/*
 * Adds a minimum-intensity submenu to a plot's context menu and stores the chosen value in the
 * experiment's ViewState. The enum value chosen at construction picks which of three stored
 * minimums is read and written: run, quantitative analysis or melt analysis. The constructor
 * builds the menu at once. Each time the menu opens, the check marks are synced to the stored
 * value. A click stores the item's Tag, raises SetAdjustPoint and refits the plot.
 */
using System.Windows.Controls;
using System.Linq;
using Qualero.LineGene.Models;
using System.Windows.Media.Imaging;
using System.Reflection;
using Qualero.LineGene.Services;
using System;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// MenuMinPlotIntensityHelper 的类型
    /// </summary>
    public enum MenuPlotMinIntensityKind
    {
        Run,
        AnalysisQuanPlot,
        AnalysisMeltPlot,
        /// <summary>
        /// An alias with the same value as AnalysisMeltPlot, so it shares the melt-analysis
        /// minimum.
        /// </summary>
        FlrOnly = AnalysisMeltPlot,
    }

    /// <summary>
    /// plotter菜单里的最小荧光值调整helper
    /// </summary>
    public class MenuPlotMinIntensityHelper
    {
        private PcrGraphBase plotter;
        private MenuPlotMinIntensityKind _kind;
        private Experiment experiment;
        private MenuItem minFlrMenuItem;

        /// <summary>
        /// 调整荧光图的最小值
        /// </summary>
        public int MinIntensity
        {
            get
            {
                // Any kind outside the three handled values makes the getter throw, while the
                // setter below ignores it.
                if (_kind == MenuPlotMinIntensityKind.Run)
                    return AmplificationPlotMinIntensityHelper.GetIntensityForRun(this.experiment.ViewState);
                else if (_kind == MenuPlotMinIntensityKind.AnalysisQuanPlot)
                    return AmplificationPlotMinIntensityHelper.GetIntensityForQuanAnalysis(this.experiment.ViewState);
                else if (_kind == MenuPlotMinIntensityKind.AnalysisMeltPlot)
                    return AmplificationPlotMinIntensityHelper.GetIntensityForMeltAnalysis(this.experiment.ViewState);
                else
                    throw new System.NotImplementedException(_kind.ToString());
            }
            set
            {
                if (_kind == MenuPlotMinIntensityKind.Run)
                    AmplificationPlotMinIntensityHelper.SetIntensityForRun(this.experiment.ViewState, value);
                else if (_kind == MenuPlotMinIntensityKind.AnalysisQuanPlot)
                    //  设置定量分析图的最低值.
                    AmplificationPlotMinIntensityHelper.SetIntensityForQuanAnalysis(this.experiment.ViewState, value);
                else if (_kind == MenuPlotMinIntensityKind.AnalysisMeltPlot)
                    AmplificationPlotMinIntensityHelper.SetIntensityForMeltAnalysis(this.experiment.ViewState, value);
            }
        }

        /// <summary>
        /// 设置调整比例
        /// </summary>
        public event EventHandler<EventArgs> SetAdjustPoint;

        public MenuPlotMinIntensityHelper(Experiment exp, PcrGraphBase p, MenuPlotMinIntensityKind kind)
        {
            this.plotter = p;
            this.experiment = exp;
            this._kind = kind;

            this.initPlotterMenu();
        }

        /// <summary>
        /// 从资源中加载图片
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static BitmapImage LoadIcon(string name)
        {
            // The image stream is read from Application.ResourceAssembly under a name built from
            // ThemeManager's namespace plus .Image.GraphContextMenu.<name>.png.
            Assembly thisAssembly = typeof(CustomContextMenu).Assembly;
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = System.Windows.Application.ResourceAssembly.GetManifestResourceStream(
                string.Format("{0}.Image.GraphContextMenu.{1}.png",
                                typeof(ThemeManager).Namespace,
                                name));
            bi.EndInit();
            // Freezing makes the bitmap read-only, so it can be shared across threads and menus.
            bi.Freeze();

            return bi;
        }


        /// <summary>
        /// 初始化plotter的菜单
        /// </summary>
        private void initPlotterMenu()
        {
            // The plot's first context-menu entry is replaced by the new submenu, which is
            // inserted at index 0 below.
            var defaultMenu = plotter.CoustomContextMenu.RemoveMenuItem(0);


            //添加一个子menu
            minFlrMenuItem = new MenuItem()
            {
                Header = I18nHelper.GetMessage("GraphContextMenu.MinIntensity"),
                Icon = new Image()
                {
                    Source = LoadIcon("MinIntensity"),
                },
            };


            // Its Tag of 0 is a real value, not a marker: clicking it stores a minimum of 0, and
            // it shows as checked whenever the stored minimum is 0.
            var fitToView = new MenuItem()
            {
                IsCheckable = true,
                IsChecked = false,
                Header = I18nHelper.GetMessage("GraphContextMenu.FitToView"),
                Tag = 0,
            };
            fitToView.Click += mi_Click;
            minFlrMenuItem.Items.Add(fitToView);

            minFlrMenuItem.Items.Add(new Separator());

            // Each preset is both the header and the Tag. The int casts in the handlers require
            // every preset to be an int.
            foreach (var id in AmplificationPlotMinIntensityHelper.GetAllIntenisties())
            {
                MenuItem mi = new MenuItem()
                {
                    IsCheckable = true,
                };
                mi.IsChecked = false;
                mi.Header = id;
                mi.Tag = id;
                mi.Click += mi_Click;

                minFlrMenuItem.Items.Add(mi);
            }

            plotter.CoustomContextMenu.InsertMenuItem(0, minFlrMenuItem);

            // Clicking toggles only the clicked item's check mark; this handler restores exactly
            // one correct mark from the stored value each time the menu opens.
            this.plotter.CoustomContextMenu.Opened += new System.Windows.RoutedEventHandler(CoustomContextMenu_Opened);

        }
        void CoustomContextMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
        {
            // OfType skips the Separator, which is not a MenuItem.
            foreach (var item in this.minFlrMenuItem.Items.OfType<MenuItem>().Where(x => x.Tag != null))
            {
                if ((int)item.Tag == this.MinIntensity)
                {
                    item.IsChecked = true;
                }
                else
                {
                    item.IsChecked = false;
                }
            }
        }


        /// <summary>
        /// 最小荧光菜单选项被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mi_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The store, the SetAdjustPoint event and then FitToView run in that order, so
            // subscribers see the new minimum before the plot is refit.
            MenuItem mi = (MenuItem)sender;
            if (mi.Tag != null)
            {
                int val = (int)mi.Tag;
                this.MinIntensity = val;

                // 调用调整比例按钮的点击事件
                if (SetAdjustPoint != null)
                {
                    SetAdjustPoint(this, EventArgs.Empty);

                }

            }

            // 自适应视图
            this.plotter.FitToView();
        }

        /// <summary>
        /// Follows the same sequence as a menu click, but with the fixed value 10000.
        /// </summary>
        public void setMaxScale()
        {
            this.MinIntensity = 10000;

            // 调用调整比例按钮的点击事件
            if (SetAdjustPoint != null)
            {
                SetAdjustPoint(this, EventArgs.Empty);

            }
            // 自适应视图
            this.plotter.FitToView();
        }
    }
}
