using System;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// One page of the consolidated report: the experiment and print time above, the page number
    /// below, and the report parts, each under its title, between.
    /// </summary>
    public partial class ReportPageControl : UserControl
    {
        private const double TitleHeight = 35;
        private const double NoTitleHeight = 15;

        public ReportPageControl(ExperimentViewModel experimentViewModel)
        {
            this.InitializeComponent();
            this.txtTitle.Text = I18nHelper.GetMessage("ConsolidatedReport.Title") + " - " + experimentViewModel.Experiment.Properties.Name;
            this.txtPrintTime.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
        }

        /// <summary>
        /// The height left for the parts: the page less its header and footer.
        /// </summary>
        public double GetPageBodyHeight()
        {
            return this.Height - this.headerBorder.Height - this.footerBorder.Height;
        }

        /// <summary>
        /// Adds a part under its title (35 high with a title, a 15 gap without one).
        /// </summary>
        public void AddChildElement(FrameworkElement element, string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                this.bodyPanel.Children.Add(new Border { Height = NoTitleHeight });
            }
            else
            {
                this.bodyPanel.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Height = TitleHeight,
                    Padding = new Thickness(0, 12, 0, 0),
                });
            }
            this.bodyPanel.Children.Add(element);
        }

        public void SetPageInfo(int pageCount, int pageIndex)
        {
            this.txtPageInfo.Text = I18nHelper.GetMessage("ConsolidatedReport.PageInfo", pageIndex, pageCount);
        }
    }
}
