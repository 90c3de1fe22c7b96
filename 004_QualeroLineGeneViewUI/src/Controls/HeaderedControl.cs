/*
 * Gives every HeaderedControl the same template, built in code: a DockPanel whose first child
 * shows Header docked to the top and whose last child shows Content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A content with an optional header line above it; the content fills the rest.
    /// </summary>
    public class HeaderedControl : HeaderedContentControl
    {
        /// <summary>
        /// Built once for the type and shared by every instance, so all of them get one layout.
        /// </summary>
        private static readonly ControlTemplate DockTemplate = CreateTemplate();

        public HeaderedControl()
        {
            this.Template = DockTemplate;
        }

        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            // Docked to the top, the header takes only its own height; the content presenter, as
            // the DockPanel's last child, fills the rest because LastChildFill defaults to true.
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(header);
            panel.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(HeaderedControl)) { VisualTree = panel };
            // Sealing makes the template read-only before it is shared.
            template.Seal();
            return template;
        }
    }
}
