/*
 * Code-behind for the application menu. The constructor hides items by theme and plate type, and
 * detaches the System Maintain submenu's children, which ShowSystemMaintainChildren restores
 * later. The instrument and upper connection submenus are rebuilt every time they open, from
 * current data, and each entry carries a command and parameter for the connection.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// Interaction logic for MenuControl.xaml
    /// </summary>
    public partial class MenuControl : UserControl
    {
        public bool IsDiagnosisVersion => AppHelper.IsDiagnosisVersion;
        public bool IsCalvetix => ThemeHelper.IsCalvetix();

        /// <summary>
        /// Holds the detached System Maintain items; it is set to null once they are put back, so
        /// restoring happens at most once.
        /// </summary>
        object[] _systemMaintainChildren;

        public void CollapseScanMethod()
        {
            scanMethodMenuItem.Visibility = Visibility.Collapsed;
        }

        public MenuControl()
        {
            InitializeComponent();

            if (ThemeHelper.IsTelmerex())
            {
                MenuItemTemplateDesign2.Visibility = Visibility.Collapsed;
                MenuItemTemplateDesign.Visibility = Visibility.Collapsed;
                MenuItemPrintSetting2.Visibility = Visibility.Collapsed;
                MenuItemPrintSetting.Visibility = Visibility.Collapsed;
                MenuItemSeparator.Visibility = Visibility.Collapsed;
                MenuItemHelpContent.Visibility = Visibility.Collapsed;
            }
            if (AppCommon.PlateType.AreEqual(PlateType.Pt16))
            {
                adjustYAxis.Visibility = Visibility.Collapsed;
                oldFileUpgrade.Visibility = Visibility.Collapsed;
                separator.Visibility = Visibility.Collapsed;
                SetChannelCoe.Visibility = Visibility.Collapsed;
            }
            CalwellCoe.Visibility = Visibility.Collapsed; // 先隐藏, 因此校准因子调整菜单

            // Copied into an array before Clear, since Clear empties the live Items collection;
            // the same item objects are added back later.
            _systemMaintainChildren = MenuItemSystemMaintain.Items.Cast<object>().ToArray();
            MenuItemSystemMaintain.Items.Clear();
        }

        public void ShowSystemMaintainChildren()
        {
            if (_systemMaintainChildren != null)
            {
                foreach (var item in _systemMaintainChildren)
                    MenuItemSystemMaintain.Items.Add(item);
                _systemMaintainChildren = null;
            }
        }

        private void MenuItemConnectInstrument_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)e.Source;

            // The first two items are kept, and everything added on an earlier opening is removed,
            // so entries never pile up.
            while (item.Items.Count > 2)
            {
                item.Items.RemoveAt(2);
            }
            // Online mode lists the upper service's instruments, with the whole key-value pair as
            // the command parameter. Otherwise local serial ports, sorted by name, are listed with
            // the port-name string as the parameter, so Connect receives a different parameter
            // type in each mode.
            if (AppHelper.IsOnlineMode)
            {
                // A null list leaves only the two fixed items.
                if (UpperService.UpperInstrumentsInfo.AvailableInstruments == null)
                    return;

                if (UpperService.UpperInstrumentsInfo.AvailableInstruments.Count() > 0)
                    item.Items.Add(new Separator());

                foreach (var kvp in UpperService.UpperInstrumentsInfo.AvailableInstruments)
                    item.Items.Add(new MenuItem() { Header = kvp.Key + " : " + kvp.Value.SerialNo, Command = ManagedDocumentCommands.Connect, CommandParameter = kvp });
            }
            else
            {
                var portNames = SerialPort.GetPortNames().OrderBy(x => x).ToArray();

                if (portNames.Length > 0)
                    item.Items.Add(new Separator());

                foreach (var portName in portNames)
                    item.Items.Add(new MenuItem() { Header = portName, Command = ManagedDocumentCommands.Connect, CommandParameter = portName });
            }
        }

        private void MenuItemConnectUpper_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)e.Source;

            while (item.Items.Count > 2)
            {
                item.Items.RemoveAt(2);
            }
            // Same rebuild pattern: the separator appears only when at least one IP is known, and
            // each IP string is the ConnectUpper parameter.
            if (ConnectableUpperHelper.ConnectableUpperIPs.Count > 0)
                item.Items.Add(new Separator());

            foreach (string ip in ConnectableUpperHelper.ConnectableUpperIPs)
                item.Items.Add(new MenuItem() { Header = ip, Command = ManagedDocumentCommands.ConnectUpper, CommandParameter = ip });
        }
    }
}
