/*
 * Shows a wait cursor on a control and on the main window for the lifetime of a disposable,
 * optionally with a shared progress indicator. The host registers show/hide and progress callbacks
 * once through Initialize; until then Start only changes cursors and ProcessForword does nothing.
 * A static counter keeps the indicator shown while any progress-showing instance is still
 * undisposed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.View.UI;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// 等待操作
    /// ProcessWaiting.Start(控件，是否显示进度条);
    /// ProcessWaiting.ProcessForword(百分比);
    /// </summary>
    public class ProcessWaiting : IDisposable
    {
        private static Action<bool> _showHideAction = null;
        private static Action<double> _processForwordAction = null;
        /// <summary>
        /// Counts open progress-showing instances. Example: two nested Starts give 2; the first
        /// Dispose drops it to 1 and leaves the indicator shown, and the second reaches 0 and hides
        /// it.
        /// </summary>
        private static Int32 _showHideCount = 0;

        private Control _control;
        private Cursor _oldMainWindowCursor;
        private Cursor _oldCurrentControlCursor;
        private bool _isShowProgressBar;

        public static void ProcessForword(double percent)
        {
            if (_processForwordAction != null) _processForwordAction(percent);
        }

        public static void Initialize(Action<bool> showHide, Action<double> processForword)
        {
            _showHideAction = showHide;
            _processForwordAction = processForword;
        }

        public static IDisposable Start(Control control, bool isShowProgressBar = true)
        {
            return new ProcessWaiting(control, isShowProgressBar);
        }

        private ProcessWaiting(Control control, bool isShowProgressBar)
        {
            this._control = control;
            this._isShowProgressBar = isShowProgressBar;

            // Both previous cursors are saved so Dispose can restore them; the main window is
            // handled separately only when it is not the control itself.
            _oldCurrentControlCursor = control.Cursor;
            control.Cursor = Cursors.Wait;

            if (Application.Current.MainWindow != control)
            {
                _oldMainWindowCursor = Application.Current.MainWindow.Cursor;
                Application.Current.MainWindow.Cursor = Cursors.Wait;
            }

            if (isShowProgressBar) Show();
        }

        #region IDisposable Members

        public void Dispose()
        {
            _control.Cursor = _oldCurrentControlCursor;

            if (Application.Current.MainWindow != _control) Application.Current.MainWindow.Cursor = _oldMainWindowCursor;

            if (_isShowProgressBar) Hide();
        }

        #endregion


        /// <summary>
        /// Increments the counter and shows the indicator, then calls DispatcherHelper.DoEvents
        /// before returning to the caller.
        /// </summary>
        private void Show()
        {
            if (_showHideAction != null)
            {
                _showHideCount++;
                if (_showHideCount > 0) _showHideAction(true);
                DispatcherHelper.DoEvents();
            }
        }

        /// <summary>
        /// Hides the indicator only once the counter drops to zero or below.
        /// </summary>
        public void Hide()
        {
            if (_showHideAction != null)
            {
                _showHideCount--;
                if (!(_showHideCount > 0)) _showHideAction(false);
            }
        }
    }
}
