using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The instrument status in the status bar of the main window: an icon whose tooltip tells
    /// whether an instrument is connected, checked every second with the server connection (the
    /// window clears the user name when that drops); a double click shows the instrument's
    /// information.
    /// </summary>
    public class InstrumentStatusController
    {
        private static readonly ImageSource ConnectedImage = CreateStatusImage(Colors.LimeGreen);
        private static readonly ImageSource DisconnectedImage = CreateStatusImage(Colors.Gray);

        private readonly IMainWindow _window;
        private readonly DispatcherTimer _timer;
        private bool? _shownConnected;
        private bool? _shownUpperConnected;

        public InstrumentStatusController(IMainWindow window)
        {
            _window = window;
            window.setImgLabelDoubleClickHandler(StatusLabel_MouseDoubleClick);
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (sender, e) => Refresh();
            _timer.Start();
            Refresh();
        }

        private void Refresh()
        {
            bool connected = PcrInstrument.Current.IsConnected;
            bool upperConnected = UpperService.Current.IsConnected;
            if (_shownConnected == connected && _shownUpperConnected == upperConnected)
                return;
            _shownConnected = connected;
            _shownUpperConnected = upperConnected;
            _window.setImgStatusInfo(
                I18nHelper.GetMessage(connected ? "MainWindow.ConnectedInstrument" : "MainWindow.DisconnectedInstrument"),
                connected ? ConnectedImage : DisconnectedImage);
            // Commands that depend on the connection (open and close rack) are asked again.
            CommandManager.InvalidateRequerySuggested();
        }

        private void StatusLabel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AppHelper.IsOnlineMode)
                _window.ShowConnectInformation(PcrInstrument.Current.IsConnected);
            else if (PcrInstrument.Current.IsConnected)
                _window.ShowInstrumentInformation();
        }

        private static ImageSource CreateStatusImage(Color color)
        {
            var image = new DrawingImage(new GeometryDrawing(new SolidColorBrush(color), null,
                new EllipseGeometry(new System.Windows.Point(8, 8), 7, 7)));
            image.Freeze();
            return image;
        }
    }
}
