using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The gain of each valid channel of an experiment and its gain type. The gains are written into
    /// Gain on OK when CanEditGain; otherwise they are only shown. With the automatic type, OK first
    /// asks for the reference well of the automatic gain.
    /// </summary>
    public partial class GainSettingWindow : Window
    {
        private List<ChannelGainRow> rows = new List<ChannelGainRow>();

        public GainSettingWindow()
        {
            InitializeComponent();
        }

        public CaliGain Gain { get; set; }

        /// <summary>
        /// The experiment whose gains these are: gives the dyes of each channel and the number of
        /// gain levels.
        /// </summary>
        public Experiment exper { get; set; }

        public bool CanEditGain { get; set; }

        public int ValidChannelCount { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int maxGain = exper != null && exper.GainSetting != null && exper.GainSetting.MaxGainNum > 0 ? exper.GainSetting.MaxGainNum : byte.MaxValue;
            int channelCount = Math.Min(ValidChannelCount, Gain.Gains.Length);
            for (int i = 0; i < channelCount; i++)
            {
                string dyes = exper == null ? string.Empty : string.Join(", ", exper.Dyes.Where(d => d.Channel == i + 1).Select(d => d.Name));
                rows.Add(new ChannelGainRow { Channel = i + 1, Dyes = dyes, Gain = Gain.Gains[i], MaxGain = maxGain, CanEdit = CanEditGain });
            }
            dgGains.ItemsSource = rows;
            cmbGainType.ItemsSource = Enum.GetValues(typeof(GainType)).Cast<GainType>().Distinct()
                .Select(x => new KeyValuePair<GainType, string>(x, x.GetEnumText())).ToList();
            cmbGainType.SelectedValue = Gain.GainType;
            cmbGainType.IsEnabled = CanEditGain;
            btnOk.IsEnabled = CanEditGain;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The automatic gain follows the reference well chosen here in every channel; the
            // automatic choice (-1) follows the brightest well.
            if (Equals(cmbGainType.SelectedValue, GainType.Automatic))
            {
                string autoText = I18nHelper.GetMessage("Setup.AutoGain.AutoSelectWell");
                ISelectAutoGainWellWindow dlg = ControlCreator.CreateWindow<ISelectAutoGainWellWindow>();
                dlg.Owner = this;
                dlg.Exper = exper;
                dlg.SelectedWellName = exper.AutoGainWellIndexes != null && exper.AutoGainWellIndexes[0] >= 0 ? exper.Plate.GetWellName(exper.AutoGainWellIndexes[0]) : autoText;
                if (dlg.ShowDialog() != true)
                    return;
                short wellIndex = dlg.SelectedWellName == autoText ? (short)-1 : exper.Plate.Wells.First(w => w.Name == dlg.SelectedWellName).WellIndex;
                exper.AutoGainWellIndexes = Enumerable.Repeat(wellIndex, 8).ToArray();
            }
            dgGains.CommitEdit();
            foreach (ChannelGainRow row in rows)
            {
                Gain.Gains[row.Channel - 1] = (byte)Math.Max(1, Math.Min(row.MaxGain, row.Gain ?? 1));
            }
            if (cmbGainType.SelectedValue != null)
            {
                Gain.GainType = (GainType)cmbGainType.SelectedValue;
            }
            DialogResult = true;
        }

        /// <summary>
        /// One channel's gain as edited.
        /// </summary>
        private class ChannelGainRow
        {
            public int Channel { get; set; }

            public string Dyes { get; set; }

            public int? Gain { get; set; }

            public int MaxGain { get; set; }

            public bool CanEdit { get; set; }
        }
    }
}
