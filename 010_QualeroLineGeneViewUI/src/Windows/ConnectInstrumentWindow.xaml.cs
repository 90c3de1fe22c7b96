/*
 * Shows the instruments already held in UpperService.UpperInstrumentsInfo.AvailableInstruments and
 * lets the user pick one with the button or a double-click, without running a search. On load,
 * lvResult is bound once, filled with key and serial-number pairs from that dictionary, and its
 * first row is selected. Connecting checks that the chosen instrument's plate type matches
 * AppCommon.PlateType, then stores its key in SelectedPortName and closes with a true
 * DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Qualero.LineGene.Services;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using System.Windows.Input;
using System.Windows.Threading;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <span class="code-SummaryComment"><summary></span>
    /// Interaction logic for ConnectInstrumentWindow.xaml
    /// <span class="code-SummaryComment"></summary></span>
    public partial class ConnectInstrumentWindow : Window
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Key of the chosen list entry; it stays null unless doConnect gets past the plate type
        /// check.
        /// </summary>
        public String SelectedPortName { get; private set; }

        private ObservableCollection<KeyValuePair<String, String>> _showAvailableInstruments =
            new ObservableCollection<KeyValuePair<String, String>>();

        private Dictionary<String, InstrumentState> _onlineInstruments;

        public ConnectInstrumentWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binding comes before the fill so that the rows added by CreateShowInstrumentList appear
        /// in lvResult.
        /// </summary>
        private void ConnectInstrumentWindow_Loaded(object sender, RoutedEventArgs e)
        {
            initDataSource();
            _onlineInstruments = UpperService.UpperInstrumentsInfo.AvailableInstruments;
            CreateShowInstrumentList();
        }

        /// <summary>
        /// Sets ItemsSource only while it is still null, so repeated calls keep the same collection
        /// bound and only empty it.
        /// </summary>
        private void initDataSource()
        {
            _showAvailableInstruments.Clear();

            if (lvResult.ItemsSource == null)
            {
                lvResult.ItemsSource = _showAvailableInstruments;
            }
        }

        private void CreateShowInstrumentList()
        {
            _showAvailableInstruments.Clear();
            if (_onlineInstruments != null)
            {
                // Each row pairs the dictionary key with the instrument's SerialNo. A null
                // dictionary leaves the list empty with nothing selected.
                foreach (var pair in _onlineInstruments)
                {
                    _showAvailableInstruments.Add(new KeyValuePair<String, String>(pair.Key, pair.Value.SerialNo));
                }
            }

            if (lvResult.Items.Count > 0)
            {
                lvResult.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Does nothing when no row is selected. A plate type mismatch shows an error and returns
        /// with the dialog still open. If the selected key is not in _onlineInstruments, the loop
        /// ends without a check and the connection still goes ahead.
        /// </summary>
        private void doConnect()
        {
            if (lvResult.SelectedIndex > -1)
            {
                var selectedItem = (KeyValuePair<String, String>)lvResult.SelectedItem;

                {
                    foreach (var pair in _onlineInstruments)
                    {
                        if (pair.Key == selectedItem.Key)
                        {
                            if (!pair.Value.InstFeature.PlateType.AreEqual(AppCommon.PlateType))
                            {
                                MsgBoxHelper.MsgBox.ShowError(I18nHelper.GetMessage("ConnectInstrumentWindow.PlateTypeError"));
                                return;
                            }
                            logger.Info("连接成功");
                            break;
                        }
                    }
                }

                SelectedPortName = selectedItem.Key;
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                DialogResult = true;
            }
        }

        private void BtnConnectClick(object sender, RoutedEventArgs e)
        {
            doConnect();
        }

        private void lvResult_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            doConnect();
        }
    }
}
