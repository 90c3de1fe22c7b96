using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// Makes the buttons shown beside a document's pages, other than the page buttons.
    /// </summary>
    public class NavigateOtherButtonProvider
    {
        private readonly PcrDocument document;

        public NavigateOtherButtonProvider(PcrDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Gives the analysis group the Analyze and Analysis Settings buttons; groups without an
        /// analysis group are left as they are.
        /// </summary>
        public void CreateAnalysisButtons(ICollection<PageGroup> pageGroups)
        {
            PageGroup analysis = pageGroups.FirstOrDefault(g => g.GroupName == UIConsts.GroupName_Analysis);
            if (analysis == null)
                return;
            StackPanel panel = new StackPanel();
            panel.Children.Add(this.CreateButton(ManagedDocumentCommands.Analyze, "ExperNav.Analysis.Analyze"));
            panel.Children.Add(this.CreateButton(ManagedDocumentCommands.AnalysisSettings, "ExperNav.Analysis.Settings"));
            analysis.OtherElement = panel;
        }

        private Button CreateButton(ICommand command, string textKey)
        {
            Button button = new Button();
            button.Command = command;
            button.CommandParameter = this.document;
            button.Content = I18nHelper.GetMessage(textKey);
            return button;
        }
    }
}
