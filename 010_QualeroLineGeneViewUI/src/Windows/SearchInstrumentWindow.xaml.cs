/*
 * Searches for instruments on a BackgroundWorker, lists them by key or port name with their serial
 * numbers, and returns the chosen key through SelectedPortName. In online mode the search asks
 * UpperService for the available instruments in one blocking call, and the list is built when the
 * worker completes. Otherwise PcrInstrument.EnumInstrument reports each instrument as it is found,
 * and ProgressChanged adds it on the UI thread. _cancelSearch is shared between the worker and the
 * UI thread: the stop button and the closing prompt set its Cancel flag, and the worker clears it
 * when the search ends.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Qualero.LineGene.Services;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Threading;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <span class="code-SummaryComment"><summary></span>
    /// Interaction logic for SearchInstrumentWindow.xaml
    /// <span class="code-SummaryComment"></summary></span>
    public partial class SearchInstrumentWindow : Window
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        public String SelectedPortName { get; private set; }

        private ObservableCollection<KeyValuePair<String, String>> _availableInstruments =
            new ObservableCollection<KeyValuePair<String, String>>();
        /// <summary>
        /// Created once on load and reused for every re-search.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Non-null only while a search runs; DoWork creates it, and doSearch and
        /// RunWorkerCompleted set it back to null.
        /// </summary>
        private CancelEventArgs _cancelSearch;
        /// <summary>
        /// Result of the last online search. It is null before one finishes, after a stop, or when
        /// a cancelled call's result was discarded.
        /// </summary>
        private Dictionary<String, InstrumentState> _onlineInstruments;

        public SearchInstrumentWindow()
        {
            InitializeComponent();
            Closing += new CancelEventHandler(SearchInstrumentWindow_Closing);
            this.Loaded += new RoutedEventHandler(SearchInstrumentWindow_Loaded);
        }

        /// <summary>
        /// While the worker is busy, the user must confirm. OK sets the cancel flag and lets the
        /// window close; Cancel sets e.Cancel so the window stays open. With an idle worker the
        /// window closes without a prompt.
        /// </summary>
        private void SearchInstrumentWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_worker != null && _worker.IsBusy)
            {
                MsgBoxResult result = MsgBoxHelper.MsgBox.ShowOkCancel(
                    I18nHelper.GetMessage("SearchInstrumentWindow.ConfirmStopSearchThenQuit"));
                if (result == MsgBoxResult.OK)
                {
                    // Copied to a local because the worker thread may set the field to null
                    // between the check and the assignment.
                    var cancel = _cancelSearch;
                    if (cancel != null)
                        cancel.Cancel = true;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Handlers are attached before the first RunWorkerAsync. That call is made on the UI
        /// thread, so ProgressChanged and RunWorkerCompleted run on that thread.
        /// </summary>
        private void SearchInstrumentWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
            _worker.ProgressChanged += new ProgressChangedEventHandler(_worker_ProgressChanged);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);

            initDataSource();            

            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Binds the collection only on the first call; later calls just empty it before a
        /// re-search.
        /// </summary>
        private void initDataSource()
        {
            _availableInstruments.Clear();

            if (lvResult.ItemsSource == null)
            {
                lvResult.ItemsSource = _availableInstruments;
            }
        }

        /// <summary>
        /// Runs on a worker thread, so the panel switch is posted to the Dispatcher instead of
        /// being set directly. The cancel flag is created before doSearch so that the stop button
        /// can reach it while the search runs.
        /// </summary>
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Action showPanel = () =>
            {
                spSearchPanel.Visibility = Visibility.Visible;
                txbSearchCmp.Visibility = Visibility.Collapsed;
            };
            this.Dispatcher.BeginInvoke(showPanel, DispatcherPriority.Normal);

            _cancelSearch = new CancelEventArgs();
            doSearch();
        }

        /// <summary>
        /// Runs on the UI thread after doSearch returns or throws. If the search threw, only its
        /// message is shown and the list is left as it is.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            spSearchPanel.Visibility = Visibility.Collapsed;
            txbSearchCmp.Visibility = Visibility.Visible;
            _cancelSearch = null;

            if (e.Error != null)
            {
                txbSearchResult.Text = e.Error.Message;
                return;
            }

            // Online, the list is rebuilt from the dictionary returned by the search; offline,
            // ProgressChanged has already added the rows one by one.
            if (AppHelper.IsOnlineMode)
            {
                _availableInstruments.Clear();
                if (_onlineInstruments != null)
                {
                    foreach (var pair in _onlineInstruments)
                    {
                        _availableInstruments.Add(new KeyValuePair<String, String>(pair.Key, pair.Value.SerialNo));
                    }
                }
            }

            // Reports zero when an online search has no result, for example after a stop.
            if (AppHelper.IsOnlineMode && _onlineInstruments == null)
                txbSearchResult.Text = I18nHelper.GetMessage("SearchInstrumentWindow.SearchFinishedA", 0);
            else
                txbSearchResult.Text = I18nHelper.GetMessage("SearchInstrumentWindow.SearchFinishedA", _availableInstruments.Count);

            // Selecting the first row lets the connect button work without a click on the list.
            if (lvResult.Items.Count > 0)
            {
                lvResult.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// UserState holds the port name first and the serial number second, as built in doSearch.
        /// A port already in the list is skipped, so an instrument reported twice shows once.
        /// </summary>
        private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var values = (String[])e.UserState;
            lock(_availableInstruments)
            if (!_availableInstruments.Any(x => x.Key == values[0]))
                _availableInstruments.Add(new KeyValuePair<String, String>(values[0], values[1]));
        }

        /// <summary>
        /// Online, the cancel flag is read only after GetAvailableInstruments returns, so a stop
        /// cannot shorten the call; it only causes the result to be thrown away. Offline, the flag
        /// is handed to EnumInstrument, and each instrument found goes to ReportProgress with its
        /// port name then its serial number.
        /// </summary>
        private void doSearch()
        {
            if (AppHelper.IsOnlineMode)
            {
                var cancel = _cancelSearch;
                var found = UpperService.Current.RunExperServProvider.GetAvailableInstruments(true);
                _onlineInstruments = (cancel != null && cancel.Cancel) ? null : found;
                // Reset to null to signal that the search has ended.
                _cancelSearch = null;
            }
            else
            {
                PcrInstrument.EnumInstrument(
                    (serialNo, portName) =>
                    {
                        _worker.ReportProgress(_availableInstruments.Count(), new String[] { portName, serialNo });
                    }, _cancelSearch);
                _cancelSearch = null;
            }
        }

        /// <summary>
        /// The plate type check runs only outside single mode, looking up the selected key in
        /// _onlineInstruments after logging both plate sizes. A mismatch shows an error and keeps
        /// the dialog open; with no selection nothing happens.
        /// </summary>
        private void doConnect()
        {
            if (lvResult.SelectedIndex > -1)
            {
                var selectedItem = (KeyValuePair<String, String>)lvResult.SelectedItem;
                if (!AppHelper.IsSingleMode)
                {
                    foreach (var pair in _onlineInstruments)
                    {
                        if (pair.Key == selectedItem.Key)
                        {
                            logger.Info("AppCommon.PlateType.ColumnCount = {0}", AppCommon.PlateType.ColumnCount);
                            logger.Info("AppCommon.PlateType.WellCount = {0}", AppCommon.PlateType.WellCount);
                            logger.Info("AppCommon.PlateType.RowCount = {0}", AppCommon.PlateType.RowCount);

                            logger.Info("pair.Value.InstFeature.PlateType.ColumnCount = {0}", pair.Value.InstFeature.PlateType.ColumnCount);
                            logger.Info("pair.Value.InstFeature.PlateType.WellCount = {0}", pair.Value.InstFeature.PlateType.WellCount);
                            logger.Info("pair.Value.InstFeature.PlateType.RowCount = {0}", pair.Value.InstFeature.PlateType.RowCount);

                            if (!pair.Value.InstFeature.PlateType.AreEqual(AppCommon.PlateType))
                            {
                                logger.Info("反应板孔位不对");
                                MsgBoxHelper.MsgBox.ShowError(I18nHelper.GetMessage("SearchInstrumentWindow.PlateTypeError"));
                                return;
                            }
                            logger.Info("连接成功");
                            break;
                        }
                    }
                }

                SelectedPortName = selectedItem.Key;
                DialogResult = true;
            }
        }

        private void BtnConnectClick(object sender, RoutedEventArgs e)
        {
            doConnect();
        }

        private void btnStopSearch_Click(object sender, RoutedEventArgs e)
        {
            // doSearch discards the online results of a stopped search when the call returns.
            var cancel = _cancelSearch;
            if (cancel != null)
                cancel.Cancel = true;

            // Clearing the field as well makes a completion handler that runs after this point
            // list nothing and report zero found, even when no cancel flag was set.
            _onlineInstruments = null;
        }

        private void btnReSearch_Click(object sender, RoutedEventArgs e)
        {
            // RunWorkerAsync throws while the worker is still running, so a click during a search
            // is ignored.
            if (!_worker.IsBusy)
            {
                initDataSource();

                _worker.RunWorkerAsync();
            }
        }

        private void lvResult_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            doConnect();
        }
    }
}
