/*
 * Builds the PcrDocument that the main window shows for an experiment, a gene study or the home
 * page. Each experiment builder follows the same order: it creates the typed document, gets page
 * groups from a provider chosen for the plate type, and lets NavigateOtherButtonProvider add
 * analysis buttons to those groups. It then attaches a status bar manager and passes the groups
 * and the document to ControlCreator.CreateWindow. A null view model or an experiment type without
 * a case gives the home document. The status bar step needs Application.Current.MainWindow to
 * implement IMainWindow.
 */
using Qualero.LineGene.Commons;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Controls.ExperConfigPage;
using System.Collections.Generic;
namespace Qualero.LineGene.View.UI.Common {
    public class DocumentCreator {
        /// <summary>
        /// Gene study documents get GeneStudyPageGroupProvider pages and a status bar, but no
        /// analysis buttons from NavigateOtherButtonProvider, unlike the experiment builders below.
        /// </summary>
        public static PcrDocument CreateDocument(GeneStudyInfoViewModel expViewModel) {
            var result = new GeneStudyExperPcrDocument(expViewModel);
            var pageGroups = new GeneStudyPageGroupProvider().GetPageGroups();
            result.StatusBarManger = createStatusBarManger();
            var page = ControlCreator.CreateWindow<ISubMainWindowPage>(pageGroups, result);
            return result;
        }
        /// <summary>
        /// Calling CreateDocument() with no argument binds here, because the gene study overload
        /// has no default. It yields the home document.
        /// </summary>
        public static PcrDocument CreateDocument(ExperimentViewModel expViewModel = null) {
            if (expViewModel == null)
                return createHome();
            PcrDocument result = null;
            // The experiment type alone picks the builder. For example, ExperimentType.SNP goes to
            // createSnpDocument, and any value not listed falls back to the home document.
            switch (expViewModel.Experiment.Properties.ExperimentType) {
                case ExperimentType.Relative:
                    result = createRelativeDocument(expViewModel);
                    break;
                case ExperimentType.Absolute:
                    result = createAbsoluteDocument(expViewModel);
                    break;
                case ExperimentType.SNP:
                    result = createSnpDocument(expViewModel);
                    break;
                case ExperimentType.HighResolution:
                    result = createHighResolutionDocument(expViewModel);
                    break;
                default:
                    result = createHome();
                    break;
            }
            return result;
        }
        /// <summary>
        /// Relative experiments use RelativePageGroupProvider for the plate type and get analysis
        /// navigation buttons added to those page groups.
        /// </summary>
        static PcrDocument createRelativeDocument(ExperimentViewModel expViewModel) {
            var result = new RelativeDocument(expViewModel);
            var pageGroups = new RelativePageGroupProvider(expViewModel.Experiment.Plate.PlateType).GetPageGroups();
            var otherButtonProvider = new NavigateOtherButtonProvider(result);
            otherButtonProvider.CreateAnalysisButtons(pageGroups);
            result.StatusBarManger = createStatusBarManger();
            var page = ControlCreator.CreateWindow<ISubMainWindowPage>(pageGroups, result);
            return result;
        }
        static PcrDocument createAbsoluteDocument(ExperimentViewModel expViewModel) {
            PcrDocument result = new AbsoluteDocument(expViewModel);
            ICollection<PageGroup> pageGroups = null;
            // Experiments that ExperimentPurpose.IsNormalExperiment rejects get measurement page
            // groups and no analysis buttons. Normal ones get absolute page groups with buttons.
            if (!ExperimentPurpose.IsNormalExperiment(expViewModel.Experiment)) {
                pageGroups = new MeasurementPageGroupProvider(expViewModel.Experiment.Plate.PlateType).GetPageGroups();
            } else {
                AbsolutePageGroupProvider iPageGroupProvider = new AbsolutePageGroupProvider(expViewModel.Experiment.Plate.PlateType);
                // Custom1ReportUsed is set before GetPageGroups runs so that the groups are built
                // with the flag already in place.
                if (Custom1ReportHelper.IsUsed) {
                    iPageGroupProvider.Custom1ReportUsed = true;
                }
                pageGroups = iPageGroupProvider.GetPageGroups();
                var otherButtonProvider = new NavigateOtherButtonProvider(result);
                otherButtonProvider.CreateAnalysisButtons(pageGroups);
            }
            result.StatusBarManger = createStatusBarManger();
            var page = ControlCreator.CreateWindow<ISubMainWindowPage>(pageGroups, result);
            return result;
        }
        /// <summary>
        /// High resolution experiments use the HRM page group provider and otherwise follow the
        /// same steps as the relative builder.
        /// </summary>
        static PcrDocument createHighResolutionDocument(ExperimentViewModel expViewModel) {
            var result = new HighResolutionDocument(expViewModel);
            var pageGroups = new HRM.HighResolutionPageGroupProvider(expViewModel.Experiment.Plate.PlateType).GetPageGroups();
            var otherButtonProvider = new NavigateOtherButtonProvider(result);
            otherButtonProvider.CreateAnalysisButtons(pageGroups);
            result.StatusBarManger = createStatusBarManger();
            var page = ControlCreator.CreateWindow<ISubMainWindowPage>(pageGroups, result);
            return result;
        }
        /// <summary>
        /// SNP experiments use SNPPageGroupProvider and otherwise follow the same steps as the
        /// relative builder.
        /// </summary>
        static PcrDocument createSnpDocument(ExperimentViewModel expViewModel) {
            var result = new SNPDocument(expViewModel);
            var pageGroups = new SNPPageGroupProvider(expViewModel.Experiment.Plate.PlateType).GetPageGroups();
            var otherButtonProvider = new NavigateOtherButtonProvider(result);
            otherButtonProvider.CreateAnalysisButtons(pageGroups);
            result.StatusBarManger = createStatusBarManger();
            var page = ControlCreator.CreateWindow<ISubMainWindowPage>(pageGroups, result);
            return result;
        }
        /// <summary>
        /// The home page is created as a UserControl and wrapped in a HomeDocument. CloseAble is
        /// set to false so that it cannot be closed like experiment tabs.
        /// </summary>
        static PcrDocument createHome() {
            var homePage = (System.Windows.Controls.UserControl)ControlCreator.CreateWindow<IHomePage>();
            var result = new HomeDocument(homePage);
            result.CloseAble = false;
            return result;
        }
        /// <summary>
        /// Minimal document type for the home page. It reports PcrDocumentType.HomePage and holds
        /// the home control as MainPage.
        /// </summary>
        class HomeDocument : PcrDocument {
            public override PcrDocumentType DocumentType {
                get { return PcrDocumentType.HomePage; }
            }
            public HomeDocument() {
            }
            public HomeDocument(System.Windows.Controls.Control pageBase) {
                MainPage = pageBase;
            }
        }
        /// <summary>
        /// The status panel is read from the main window through the IMainWindow cast. If the main
        /// window does not implement that interface, the cast gives null and the property access
        /// throws.
        /// </summary>
        static StatusBarManger createStatusBarManger() {
            System.Windows.Controls.Panel statusPanel = (System.Windows.Application.Current.MainWindow as IMainWindow).StatusPanel;
            StatusBarController statusBarController = new StatusBarController(statusPanel);
            StatusBarManger result = new StatusBarManger(statusBarController);
            return result;
        }
    }
}
