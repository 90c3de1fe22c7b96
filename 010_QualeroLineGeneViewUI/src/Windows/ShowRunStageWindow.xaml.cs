/*
 * Shows a run's stages in a window, one panel entry per stage. The constructor takes the caller's
 * stage collection and walks it in order. For each stage it picks a data template by stage type,
 * creates an element from it, binds it to that stage, and appends it to spMain. Templates are
 * looked up from the window's resources on first use and cached in the backing fields. The cycle
 * template also depends on the plate type and on whether gradients are visible.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Models.Extensions;
using Qualero.LineGene.View.Models.ViewModels;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// ShowRunStageWindow.xaml 的交互逻辑
    /// </summary>

    public partial class ShowRunStageWindow : Window
    {


        /// <summary>
        /// Replaced by the caller's collection in the constructor; the panel is filled from it only
        /// once, when showGrid runs.
        /// </summary>
        private ObservableCollection<RunStageViewModel> runStages = new ObservableCollection<RunStageViewModel>();

        /// <summary>
        /// Looked up once and then reused; FindResource throws if the key is not in the window's
        /// resources.
        /// </summary>
        private DataTemplate holdingDt
        {
            get
            {
                if (this._holdingDt == null)
                {
                    this._holdingDt = ((DataTemplate)(this.FindResource("holdingDt")));
                }
                return this._holdingDt;
            }

        }

        private DataTemplate cycleDt
        {
            get
            {
                if (this._cycleDt == null)
                {
                    // A Pt48 plate gets cycleDt48 and every other plate type gets cycleDt96. The
                    // choice is cached on first use, so a later plate type change does not switch
                    // templates in this window.
                    if (AppCommon.PlateType == PlateType.Pt48)
                        this._cycleDt = ((DataTemplate)(this.FindResource("cycleDt48")));
                    else
                        this._cycleDt = ((DataTemplate)(this.FindResource("cycleDt96")));
                }
                return this._cycleDt;
            }

        }
        private DataTemplate cycleNoGradDt
        {
            get
            {
                if (this._cycleNoGradDt == null)
                {
                    this._cycleNoGradDt = ((DataTemplate)(this.FindResource("cycleNoGradDt")));
                }
                return this._cycleNoGradDt;
            }

        }
        private DataTemplate meltingDt
        {
            get
            {
                if (this._meltingDt == null)
                {
                    this._meltingDt = ((DataTemplate)(this.FindResource("meltingDt")));
                }
                return this._meltingDt;
            }

        }

        private DataTemplate infiniteDt
        {
            get
            {
                if (this._infiniteDt == null)
                    this._infiniteDt = ((DataTemplate)(this.FindResource("infiniteDt")));
                return this._infiniteDt;
            }
        }

        /// <summary>
        /// Each stays null until its property is first read.
        /// </summary>
        private DataTemplate _holdingDt = null;
        private DataTemplate _cycleDt = null;
        private DataTemplate _cycleNoGradDt = null;
        private DataTemplate _meltingDt = null;
        private DataTemplate _infiniteDt = null;
        public bool IsEditable = false;

        public ShowRunStageWindow(ObservableCollection<RunStageViewModel> rs)
        {
            // Must run before showGrid, because spMain and the template resources come from the
            // XAML.
            this.InitializeComponent();
            this.runStages = rs;
            this.showGrid();
        }

        private void showGrid()
        {
            foreach (RunStageViewModel rvm in runStages)
            {
                switch (rvm.StageType)
                {
                    // A None stage adds nothing to the panel, and neither does any stage type not
                    // listed here.
                    case RunStageType.None:
                        break;
                    case RunStageType.Cycle:
                        createCycData(rvm);
                        break;
                    case RunStageType.HoldOn:
                        createHoldingData(rvm);
                        break;
                    case RunStageType.Melting:
                        createMeltingData(rvm);
                        break;
                    case RunStageType.Infinite:
                        createInfiniteData(rvm);
                        break;
                }
            }

        }

        private void createCycData(RunStageViewModel rsvm)
        {
            FrameworkElement dt;
            // When gradients are visible the plate-specific cycle template is used; otherwise the
            // template without a gradient is used.
            if (GradientHelper.IsVisible())
            {
                // LoadContent builds a new element tree on each call, so every stage gets its own
                // element even though the template is shared.
                dt = this.cycleDt.LoadContent() as FrameworkElement;
            }
            else
            {
                dt = this.cycleNoGradDt.LoadContent() as FrameworkElement;
            }
            // The template's bindings then read this stage's values.
            dt.DataContext = rsvm;
            // Stages are appended in collection order, so the panel lists them in the order of
            // runStages.
            this.spMain.Children.Add(dt);
        }

        private void createHoldingData(RunStageViewModel rsvm)
        {
            FrameworkElement dt = this.holdingDt.LoadContent() as FrameworkElement;
            dt.DataContext = rsvm;
            this.spMain.Children.Add(dt);
        }

        private void createMeltingData(RunStageViewModel rsvm)
        {
            FrameworkElement dt = this.meltingDt.LoadContent() as FrameworkElement;
            dt.DataContext = rsvm;
            this.spMain.Children.Add(dt);
        }

        private void createInfiniteData(RunStageViewModel rsvm)
        {
            FrameworkElement dt = this.infiniteDt.LoadContent() as FrameworkElement;
            dt.DataContext = rsvm;
            this.spMain.Children.Add(dt);
        }
    }
}
