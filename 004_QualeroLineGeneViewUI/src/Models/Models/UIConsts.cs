namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// Names of the page groups and URIs of the pages of a document. A page URI is the page's
    /// class name (in Qualero.LineGene.View.UI.Views) plus ".xaml".
    /// </summary>
    public static class UIConsts
    {
        /// <summary>
        /// New documents can be opened while no more than this many are open.
        /// </summary>
        public const int MaxAvailableDocuments = 10;

        public const string GroupName_ProgramSetting = "ProgramSetting";
        public const string GroupName_ProgramRunning = "ProgramRunning";
        public const string GroupName_Analysis = "Analysis";
        public const string GroupName_Report = "Report";

        public const string Uri_Setup_BaseInfoPage = "SetupBaseInfoPage.xaml";
        public const string Uri_Setup_SampleInfoPage = "SetupSampleInfoPage.xaml";
        public const string Uri_Pad_Setup_SampleInfoPage = "PadSetupSampleInfoPage.xaml";
        public const string Uri_Setup_PlateSettingPage = "SetupPlateSettingPage.xaml";
        public const string Uri_Setup_RunMethodPage = "SetupRunMethodPage.xaml";
        public const string Uri_GeneStudy_SetupPage = "GeneStudySetupPage.xaml";

        public const string Uri_RunFlrGraphPage = "RunFlrGraphPage.xaml";
        public const string Uri_RunTemperaturePage = "RunTemperaturePage.xaml";
        public const string Uri_RunRunMethodPage = "RunRunningPage.xaml";

        public const string Uri_Analysis_CtCurvePage = "AnalysisCtCurvePage.xaml";
        public const string Uri_Analysis_StandardCurvePage = "AnalysisStandardCurvePage.xaml";
        public const string Uri_Analysis_MeltCurvePage = "AnalysisMeltCurvePage.xaml";
        public const string Uri_Analysis_HighMeltCurvePage = "AnalysisHighMeltCurvePage.xaml";
        public const string Uri_Analysis_RelativePage = "AnalysisRelativePage.xaml";
        public const string Uri_Analysis_SnpPage = "AnalysisSnpPage.xaml";

        /// <summary>
        /// The QC summary (inspection report) page.
        /// </summary>
        public const string Uri_Report_QcSummaryReportPage = "InspectionPage.xaml";
        public const string Uri_Report_MeltCurveReportPage = "MeltCurveReportPage.xaml";
    }
}
