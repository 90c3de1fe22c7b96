/*
 * Declares the main window's 85 commands as static RoutedUICommand fields, each made by Create
 * from a string equal to its field name. WPF routing matches commands by object identity, so a
 * menu item, button or command binding must refer to the field itself; the string only becomes the
 * command's Name and Text. Whether a command is enabled comes from the CanExecute handler the main
 * window binds to it, not from anything here.
 */
using System.Windows.Input;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The commands of the main window, its menus and tool bars. The main window binds each one to
    /// its handler; menu items and buttons name them in their Command.
    /// </summary>
    public static class ManagedDocumentCommands
    {
        /// <summary>
        /// Static initializers run in the order written when the class is first used. Create reads
        /// no other field, so a new command can be inserted anywhere in this alphabetical list.
        /// </summary>
        public static readonly RoutedUICommand About = Create("About");
        public static readonly RoutedUICommand AbsoluteTargetLibrary = Create("AbsoluteTargetLibrary");
        public static readonly RoutedUICommand AdjustXAxis = Create("AdjustXAxis");
        public static readonly RoutedUICommand AdjustYAxis = Create("AdjustYAxis");
        public static readonly RoutedUICommand AnalysisSettings = Create("AnalysisSettings");
        public static readonly RoutedUICommand Analyze = Create("Analyze");
        public static readonly RoutedUICommand ArchivedExperimentDirectory = Create("ArchivedExperimentDirectory");
        public static readonly RoutedUICommand BackToMetroUI = Create("BackToMetroUI");
        public static readonly RoutedUICommand BaselineMeasurement = Create("BaselineMeasurement");
        public static readonly RoutedUICommand BuzzerAlarmSetting = Create("BuzzerAlarmSetting");
        public static readonly RoutedUICommand CalculateSetting = Create("CalculateSetting");
        public static readonly RoutedUICommand ChangePasswordManagement = Create("ChangePasswordManagement");
        /// <summary>
        /// The status bar controller calls CommandManager.InvalidateRequerySuggested whenever the
        /// shown instrument or upper-server connection changes. The CanExecute of connection-bound
        /// commands such as this one and OpenRack is therefore asked again within its one-second
        /// polling interval.
        /// </summary>
        public static readonly RoutedUICommand CloseRack = Create("CloseRack");
        /// <summary>
        /// The string repeats the field name with its Command suffix, so this command's Name and
        /// Text are "CloseTabCommand". The same holds for the other fields ending in Command.
        /// </summary>
        public static readonly RoutedUICommand CloseTabCommand = Create("CloseTabCommand");
        public static readonly RoutedUICommand CloseUpperConnect = Create("CloseUpperConnect");
        public static readonly RoutedUICommand Connect = Create("Connect");
        public static readonly RoutedUICommand ConnectUpper = Create("ConnectUpper");
        public static readonly RoutedUICommand ConsolidatedReports = Create("ConsolidatedReports");
        public static readonly RoutedUICommand CrosstalkCorrectionParameterMeasurement = Create("CrosstalkCorrectionParameterMeasurement");
        public static readonly RoutedUICommand CrosstalkGainParameterMeasurement = Create("CrosstalkGainParameterMeasurement");
        public static readonly RoutedUICommand CustomizeColumn = Create("CustomizeColumn");
        public static readonly RoutedUICommand CustomizeDye = Create("CustomizeDye");
        public static readonly RoutedUICommand DefaultNegativeJudgementSetting = Create("DefaultNegativeJudgementSetting");
        public static readonly RoutedUICommand Disconnect = Create("Disconnect");
        public static readonly RoutedUICommand EfficiencyParameterExtraction = Create("EfficiencyParameterExtraction");
        public static readonly RoutedUICommand Exit = Create("Exit");
        public static readonly RoutedUICommand ExitUser = Create("ExitUser");
        public static readonly RoutedUICommand ExpManagement = Create("ExpManagement");
        public static readonly RoutedUICommand ExpManagementDeleted = Create("ExpManagementDeleted");
        public static readonly RoutedUICommand ExperimentArchive = Create("ExperimentArchive");
        public static readonly RoutedUICommand ExportCorrection = Create("ExportCorrection");
        public static readonly RoutedUICommand ExportRawData = Create("ExportRawData");
        public static readonly RoutedUICommand ExportSampleResultToCsv = Create("ExportSampleResultToCsv");
        public static readonly RoutedUICommand ExportSampleResultToDb = Create("ExportSampleResultToDb");
        public static readonly RoutedUICommand ExportStandardCurve = Create("ExportStandardCurve");
        public static readonly RoutedUICommand ExportToExcelCommand = Create("ExportToExcelCommand");
        public static readonly RoutedUICommand ExportToTextCommand = Create("ExportToTextCommand");
        public static readonly RoutedUICommand FileInfo = Create("FileInfo");
        public static readonly RoutedUICommand FirmwareUpgrade = Create("FirmwareUpgrade");
        public static readonly RoutedUICommand GainSetting = Create("GainSetting");
        public static readonly RoutedUICommand HRMTargetLibrary = Create("HRMTargetLibrary");
        /// <summary>
        /// Unlike ApplicationCommands.Help, this command carries no F1 gesture, so F1 reaches it
        /// only through a key binding added elsewhere.
        /// </summary>
        public static readonly RoutedUICommand HelpContent = Create("HelpContent");
        public static readonly RoutedUICommand Import = Create("Import");
        public static readonly RoutedUICommand ImportCorrection = Create("ImportCorrection");
        public static readonly RoutedUICommand ImportFileSetting = Create("ImportFileSetting");
        public static readonly RoutedUICommand ImportInstrumentCalibrationParameter = Create("ImportInstrumentCalibrationParameter");
        public static readonly RoutedUICommand InspectionResultSummary = Create("InspectionResultSummary");
        public static readonly RoutedUICommand InspectionSchedule = Create("InspectionSchedule");
        public static readonly RoutedUICommand InstrumentCalibrationParameter = Create("InstrumentCalibrationParameter");
        public static readonly RoutedUICommand InstrumentInformation = Create("InstrumentInformation");
        public static readonly RoutedUICommand NegativeJudgementSetting = Create("NegativeJudgementSetting");
        public static readonly RoutedUICommand NewDocument = Create("NewDocument");
        public static readonly RoutedUICommand NewGeneStudy = Create("NewGeneStudy");
        public static readonly RoutedUICommand OldFileUpgrade = Create("OldFileUpgrade");
        /// <summary>
        /// Open, NewDocument, SaveCurrent, SaveAs and Exit are custom commands, not
        /// ApplicationCommands members. The Ctrl+O, Ctrl+N and Ctrl+S gestures of the built-in
        /// commands do not come with them.
        /// </summary>
        public static readonly RoutedUICommand Open = Create("Open");
        public static readonly RoutedUICommand OpenRack = Create("OpenRack");
        public static readonly RoutedUICommand PMTInfo = Create("PMTInfo");
        public static readonly RoutedUICommand QcSummary = Create("QcSummary");
        public static readonly RoutedUICommand ReferenceGainMeasurement = Create("ReferenceGainMeasurement");
        public static readonly RoutedUICommand RelativeTargetLibrary = Create("RelativeTargetLibrary");
        public static readonly RoutedUICommand ReportPrintSetting = Create("ReportPrintSetting");
        public static readonly RoutedUICommand ReportTemplateDesign = Create("ReportTemplateDesign");
        public static readonly RoutedUICommand RequireNavCommand = Create("RequireNavCommand");
        public static readonly RoutedUICommand RunTime = Create("RunTime");
        public static readonly RoutedUICommand SampleAutoCompleteColumnDef = Create("SampleAutoCompleteColumnDef");
        public static readonly RoutedUICommand SampleResultQuery = Create("SampleResultQuery");
        public static readonly RoutedUICommand SaveAs = Create("SaveAs");
        public static readonly RoutedUICommand SaveAsTemplate = Create("SaveAsTemplate");
        public static readonly RoutedUICommand SaveCurrent = Create("SaveCurrent");
        public static readonly RoutedUICommand ScanMethod = Create("ScanMethod");
        public static readonly RoutedUICommand SearchInstrument = Create("SearchInstrument");
        public static readonly RoutedUICommand SearchUpper = Create("SearchUpper");
        public static readonly RoutedUICommand SeeRunningExperManagement = Create("SeeRunningExperManagement");
        public static readonly RoutedUICommand SelectColorCommand = Create("SelectColorCommand");
        public static readonly RoutedUICommand SelectColumn = Create("SelectColumn");
        public static readonly RoutedUICommand SerialNo = Create("SerialNo");
        public static readonly RoutedUICommand SetChannelCoefficient = Create("SetChannelCoefficient");
        public static readonly RoutedUICommand SnpTargetLibrary = Create("SnpTargetLibrary");
        public static readonly RoutedUICommand SystemMaintain = Create("SystemMaintain");
        public static readonly RoutedUICommand TaCalculator = Create("TaCalculator");
        public static readonly RoutedUICommand TargetLibrary = Create("TargetLibrary");
        public static readonly RoutedUICommand TemplateManagement = Create("TemplateManagement");
        public static readonly RoutedUICommand UserLoginManagement = Create("UserLoginManagement");
        public static readonly RoutedUICommand UserManagement = Create("UserManagement");
        public static readonly RoutedUICommand WizardDocument = Create("WizardDocument");

        /// <summary>
        /// Passes the name as both text and name, with this class as owner and no input gestures.
        /// Text is therefore the untranslated identifier, and no command has a shortcut key until
        /// an InputBinding adds one.
        /// </summary>
        private static RoutedUICommand Create(string name)
        {
            // Nothing checks the names for uniqueness. Two fields given the same string would
            // still be separate command objects that route independently.
            return new RoutedUICommand(name, name, typeof(ManagedDocumentCommands));
        }
    }
}
