/*
 * Connects to or refreshes PCR instruments, logging any failure and, where showError allows,
 * showing a localized error box. ConnectInstrument and RefreshInstrument run their work inside
 * WaitBox.Process, while AutoConnectUpperInstrument runs directly and picks an instrument from the
 * upper service's list. Automatic selection narrows that list first by plate type equal to
 * AppCommon.PlateType, then by the configured valid channel count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using static Qualero.LineGene.WaitBoxHelper;

namespace Qualero.LineGene.View.UI.Common
{
    public class ConnectInstrumentHelper
    {
        public static void ConnectInstrument(string portName)
        {
            try
            {
                WaitBox.Process(w =>
                {
                    // No port name: the first instrument that the search finds is connected.
                    var cancel = new CancelEventArgs();
                    // The callback writes the found port into the captured portName and sets
                    // Cancel on the shared CancelEventArgs passed to the search, so Connect below
                    // uses that port.
                    if (portName == null) PcrInstrument.EnumInstrument((serialNo, port) => { portName = port; cancel.Cancel = true; }, cancel);
                    PcrInstrument.Current.Connect(InstrumentAddress.CreateSerialAddress(portName));
                }, I18nHelper.GetMessage("WaitBox.ConnectInstrument"));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the user sees a generic localized text.
                AppCommon.Logger.Error("Failed to connect to instrument. Error:{0}", ex.Message);

                MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnectInstrument"));
            }
        }

        public static void RefreshInstrument(bool isNeedRefresh)
        {
            try
            {
                WaitBox.Process(w =>
                {
                    UpperService.UpperInstrumentsInfo.Refresh(isNeedRefresh);
                }, I18nHelper.GetMessage("WaitBox.RefreshInstrument"));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error("Failed to refresh instrument. Error:{0}", ex.Message);

                MsgBox.ShowError(I18nHelper.GetMessage("FailedToRefreshInstruments"));
            }
        }

        /// <summary>
        /// Returns 0 once a Connect call completes, and -1 when no instrument matches the plate
        /// type or any step throws. Because ReturnCode is set after Connect, a failed connection
        /// still returns -1. showError suppresses only the message box, not the log entry.
        /// </summary>
        public static int AutoConnectUpperInstrument(bool isNeedRefresh, bool showError = true)
        {
            int ReturnCode = -1;
            try
            {
                // The list is reloaded when a refresh is requested, and otherwise only when it is
                // empty.
                if (isNeedRefresh || UpperService.UpperInstrumentsInfo.AvailableInstruments.Count == 0)
                {
                    UpperService.UpperInstrumentsInfo.Refresh(isNeedRefresh);
                }

                var InstrumentsInfo = UpperService.UpperInstrumentsInfo.AvailableInstruments;
                var InstrumentsInfo_New = new Dictionary<string, InstrumentState>();

                //如果PCR机种与系统机种相同，则自动连接
                foreach (var kvp in InstrumentsInfo)
                {
                    if (kvp.Value.InstFeature.PlateType.AreEqual(AppCommon.PlateType))
                    {
                        InstrumentsInfo_New.Add(kvp.Key, kvp.Value);
                    }
                }

                if (InstrumentsInfo_New.Count > 0)
                {
                    var InstrumentsInfo_Select = new Dictionary<string, InstrumentState>();
                    foreach (var kvp in InstrumentsInfo_New)
                    {
                        if (kvp.Value.InstFeature.ChannelCount == AppHelper.Config.GetValidChannelCount())
                        {
                            InstrumentsInfo_Select.Add(kvp.Key, kvp.Value);
                        }
                    }

                    //如果没找到相同通道的仪器，则用第一台不同通道的仪器
                    if (InstrumentsInfo_Select.Count == 0)
                    {
                        // The loop with break connects just the first entry in dictionary
                        // enumeration order. Example: two plate-matching instruments with 8
                        // channels, when the config expects 4, give an empty selection, so the
                        // first of the two is connected.
                        foreach (var kvp in InstrumentsInfo_New)
                        {
                            PcrInstrument.Current.Connect(InstrumentAddress.CreateSerialAddress(kvp.Key));
                            ReturnCode = 0;

                            break;
                        }
                    }
                    //如果找到相同通道的仪器，则用第一台该仪器
                    else
                    {
                        foreach (var kvp in InstrumentsInfo_Select)
                        {
                            PcrInstrument.Current.Connect(InstrumentAddress.CreateSerialAddress(kvp.Key));
                            ReturnCode = 0;

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error("Failed to connect to instrument. Error:{0}", ex.Message);

                if (showError)
                {
                    MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnectInstrument"));
                }
            }

            return ReturnCode;
        }
    }
}
