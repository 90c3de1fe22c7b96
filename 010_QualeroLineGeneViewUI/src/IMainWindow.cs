/*
 * Contract for the main window as other code uses it. It covers the status bar text and panel,
 * resetting the document path, and setting or clearing the analysis-settings-changed message. It
 * also covers instrument and connection information, login, the status image and its double-click
 * handler, and single-file mode.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Qualero.LineGene.View.UI
{
    public interface IMainWindow
    {
        string StatusBarString { get; set; }

        void ResetDocumentPath();

        void SetAnalysisSettingChangedMsg();

        void ClearAnalysisSettingChangedMsg();

        void setImgLabelDoubleClickHandler(MouseButtonEventHandler handler);

        void ShowInstrumentInformation();

        void ShowConnectInformation(bool connectInformation);

        void UserLogin();

        void setImgStatusInfo(string toolTip, ImageSource source);

        Panel StatusPanel { get; }

        void ShowSingleFileModeUI();
    }
}
