/*
 * Builds the application's submenu for creating, saving and opening experiments, and adjusts which
 * entries are visible for the mode the application starts in. The constructor hides the rack
 * entries unless the user configuration enables them. Creating a document maps a type code to an
 * experiment type on a 96-well plate and opens it. Saving all goes through the shared document
 * list and skips non-experiment entries and archived experiments. The two public mode methods are
 * called from outside to collapse entries that do not apply to that mode.
 */
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Views;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.UI;
namespace Qualero.LineGene.View.UI.Controls
{
    public partial class SubMenuControl
    {
        public bool IsDiagnosisVersion { get { return Qualero.LineGene.Services.AppHelper.IsDiagnosisVersion; } }

        public SubMenuControl()
        {
            InitializeComponent();
            // Any value other than exactly "true" hides both rack entries.
            if(Qualero.LineGene.Services.AppHelper.UserConfig.GetValue("allow_autohotlid")!="true")
            {
                menuOpenRack.Visibility = System.Windows.Visibility.Collapsed;
                this.subMenuRackBoard.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #region Private Functions
        private bool IsDocument(Qualero.LineGene.View.Models.Models.PcrDocument doc)
        {
            // Overrun-experiment and privilege entries are not real documents, so they are left
            // out of bulk saving.
            return doc.DocumentType != Qualero.LineGene.View.Models.Enums.PcrDocumentType.OverrunExperiment &&
                doc.DocumentType != Qualero.LineGene.View.Models.Enums.PcrDocumentType.Privilege;
        }
        #endregion

        #region Private Event Handler
        private void newExp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The new-experiment button always creates a general PCR experiment (type 1).
            newDocuemnt(1);
        }

        private void saveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Saving the active document is handed off to the shared SaveCurrent command.
            ManagedDocumentCommands.SaveCurrent.Execute(null, null);
        }

        private void newDocuemnt(int type)//0:qPCR 1:PCR 2:SmallScreen 3:Melt
        {
            bool canEdit = true;
            Experiment exp = null;
            // Codes outside 0 to 3 leave exp null, so nothing is opened.
            if (type == 0)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.GeneQuantum, PlateType.Pt96);
            }
            else if (type == 1)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.GeneCommon, PlateType.Pt96);
            }      
            else if (type == 2)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.SmallScreen, PlateType.Pt96);
            }
            else if (type == 3)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.Melt, PlateType.Pt96);
            }

            if (exp != null)
            {
                App.OpenPcrDocument(exp,true);
            }
        }

        private void saveAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (Qualero.LineGene.View.Models.Models.PcrDocument doc in AppCommon.PcrDocuments)
            {
                // Documents without an experiment are still saved; only archived experiments are
                // skipped.
                if (this.IsDocument(doc) && (doc.Experiment == null || !doc.Experiment.IsArchivedExperiment()))
                {
                    doc.Save(true);
                }
            }
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// 显示从Metro界面启动时需要的界面
        /// </summary>
        public void ShowStartupFromMetroModeUI()
        {
            // In Metro start-up mode, creating, opening and saving are hidden and a way back to
            // Metro is shown instead.
            this.menuNew.Visibility = System.Windows.Visibility.Collapsed;
            this.bdNew.Visibility = System.Windows.Visibility.Collapsed;
            this.menuOpen.Visibility = System.Windows.Visibility.Collapsed;
            this.bdSave.Visibility = System.Windows.Visibility.Collapsed;

            bdBackToMetro.Visibility = System.Windows.Visibility.Visible;
            menuBackToMetro.Visibility = System.Windows.Visibility.Visible;

            //PCR和generalMode不显示的控件
            this.menuWizard.Visibility = System.Windows.Visibility.Collapsed;
            menuOpenRack.Visibility = System.Windows.Visibility.Collapsed;
            this.menuCloseRack.Visibility = System.Windows.Visibility.Collapsed;
            this.bdWizard.Visibility = System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// 显示单文档模式的界面
        /// </summary>
        public void ShowSingleFileModeUI()
        {
            this.menuNew.Visibility = System.Windows.Visibility.Collapsed;
            this.bdNew.Visibility = System.Windows.Visibility.Collapsed;
            this.menuOpen.Visibility = System.Windows.Visibility.Collapsed;
            this.bdSave.Visibility = System.Windows.Visibility.Collapsed;
            this.menuExport.Visibility = System.Windows.Visibility.Collapsed;
            menuConsolidatedReports.Visibility = System.Windows.Visibility.Visible;

            //PCR和generalMode不显示的控件
            this.menuWizard.Visibility = System.Windows.Visibility.Collapsed;
            menuOpenRack.Visibility = System.Windows.Visibility.Collapsed;
            this.menuCloseRack.Visibility = System.Windows.Visibility.Collapsed;
            this.bdWizard.Visibility = System.Windows.Visibility.Collapsed;

            // The save submenu's items are removed outright, not merely collapsed, so its entries
            // cannot return without being added again.
            this.tbmSave.Items.Clear();
        }
        #endregion
    }
}
