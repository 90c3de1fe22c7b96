/*
 * A menu item styled as a button. Clicking it raises a bubbling MenuHeaderClick routed event and
 * then runs the item's Command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Qualero.LineGene.View.UI.Common;
using System.Windows.Media.Animation; //动画

using System.Windows.Controls.Primitives;
namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// Interaction logic for ToolbarMenu.xaml
    /// </summary>
    public partial class ToolbarMenu : MenuItem
    {
        /// <summary>
        /// 菜单项被点击时的路由事件
        /// </summary>
        public static readonly RoutedEvent MenuHeaderClickEvent =
            EventManager.RegisterRoutedEvent("MenuHeaderClick", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(ToolbarMenu));

        /// <summary>
        /// 菜单项被点击时的事件
        /// </summary>
        public event RoutedEventHandler MenuHeaderClick
        {
            add { this.AddHandler(MenuHeaderClickEvent, value); }
            remove { this.RemoveHandler(MenuHeaderClickEvent, value); }
        }

        public ToolbarMenu()
        {
            InitializeComponent();
            // FindResource throws if no resource named buttonLikeMenuItemStyle can be found.
            this.Style = this.FindResource("buttonLikeMenuItemStyle") as Style;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            // The clicked element is the event source, so handlers can tell which element was
            // clicked.
            this.RaiseEvent(new RoutedEventArgs(MenuHeaderClickEvent, sender));
            if (this.Command != null)
            {
                // The Command runs after the routed event has bubbled, with CommandParameter as
                // its argument.
                Command.Execute(this.CommandParameter);
            }
        }

    }
}
