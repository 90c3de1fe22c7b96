/*
 * Shows a modal wait dialog while work runs on a BackgroundWorker. Process calls the initializer,
 * creates the worker, then blocks in ShowDialog. ThisLoaded starts the worker once. On completion
 * the worker field is cleared, any error is logged and kept, and the window closes, after which
 * Process rethrows the error on the caller's thread. OnClosing refuses to close while the worker
 * exists. If CanCancel is set, a close attempt sets Canceled, which the processing delegate can
 * read.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for WaitBoxWindow.xaml
    /// </summary>
    public partial class WaitBoxWindow : Window, IWaitBox, IWaitBoxInitializer, IWaitBoxProcessing
    {
        /// <summary>
        /// This is static, so a replacement applies to every instance. Example: "Saving" becomes
        /// "Saving, Please wait.".
        /// </summary>
        public static Func<string, string> TitleToTextConveter = title => string.Format("{0}, Please wait.", title);

        private BackgroundWorker _bkgWorker;
        /// <summary>
        /// This keeps the worker from starting twice if Loaded fires again; RunWorkerAsync on a
        /// busy worker throws.
        /// </summary>
        private bool _isRunning = false;

        public WaitBoxWindow()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }

        #region IWaitBox implementation

        public string WaitTitle
        {
            get { return this.Title; }
            set { this.Title = value; }
        }

        public string WaitText
        {
            get { return this.txtDescription.Text; }
            set { this.txtDescription.Text = value; }
        }

        public bool CanCancel
        {
            get { return _canCancel; }
            set { _canCancel = value; }
        }
        private bool _canCancel = false;

        public bool Canceled { get; private set; }

        public Exception Error { get; private set; }

        public void Process(Action<IWaitBoxProcessing> processer, Action<IWaitBoxInitializer> initializer)
        {
            if (processer == null) throw new ArgumentNullException("processer");
            if (initializer == null) throw new ArgumentNullException("initializer");

            using (ProcessWaiting.Start(this, false))
            {
                initializer(this);

                _bkgWorker = new BackgroundWorker();
                _bkgWorker.DoWork += (sender, e) =>
                {
                    // The UI culture is set on the worker thread before processer runs.
                    AppStartupService.SetCurrentThreadCulture();//切换语言后，设置线程当前语言
                    processer(this);//业务逻辑在这里处理
                };
                _bkgWorker.RunWorkerCompleted += (sender, e) =>
                {
                    // The worker is cleared before Close so that OnClosing lets this close
                    // through.
                    _bkgWorker = null;
                    if (e.Error != null)
                    {
                        AppCommon.Logger.Error(e.Error);
                        Error = e.Error;
                    }
                    this.Close();
                };
                ShowDialog();
                // Rethrowing the stored exception resets its stack trace; the original trace is
                // kept in the log written above.
                if (Error != null) throw Error;
            }
            processer = null;
            initializer = null;
        }

        public void Process(Action<IWaitBoxProcessing> processer, string title)
        {
            // The title fills both WaitTitle and WaitText, so it must not be empty.
            if (string.IsNullOrEmpty(title)) throw new ArgumentNullException("title");
            Process(processer, x =>
            {
                x.WaitTitle = title;
                x.WaitText = TitleToTextConveter(title);
            });
        }

        #endregion

        private void ThisLoaded(object sender, EventArgs e)
        {
            if (!_isRunning)
            {
                _isRunning = true;

                pgbProgressBar.IsIndeterminate = true;
                _bkgWorker.RunWorkerAsync();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel) return;
            // The worker is null before it is created and after it completes; only then can the
            // window close.
            if (_bkgWorker == null) return; //可以Closing掉
            //即使用户点了×按钮，但backgroundworker线程未结束，不可Closing

            if (CanCancel) Canceled = true;

            // Canceled is only a flag; the worker keeps running until processer returns, and only
            // completion closes the window.
            e.Cancel = true; //阻止Closing------避免用户点＋按钮或ALT+F4等引起的关闭
        }
    }
}
