/*
 * Dialog that edits a BuzzerAlarmSetting. The caller may replace AlarmSetting before showing it;
 * on load the controls reflect that setting, and OK writes the control values back into it. The
 * default setting is enabled with 10 seconds.
 */
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Instrument alarm setting window
    /// </summary>
    public partial class InstrumentAlarmSettingWindow : Window
    {
        /// <summary>
        /// OK changes this same object, so a caller-supplied instance is updated in place.
        /// </summary>
        public BuzzerAlarmSetting AlarmSetting { get; set; }

        public InstrumentAlarmSettingWindow()
        {
            this.InitializeComponent();

            this.AlarmSetting = new BuzzerAlarmSetting()
            {
                 IsAlarmEnabled =true,
                AlarmSeconds = 10
            };
        }

        private void chkAlarm_Checked(object sender, RoutedEventArgs e)
        {
            iudAlarmSeconds.IsEnabled = true;
        }

        private void chkAlarm_Unchecked(object sender, RoutedEventArgs e)
        {
            iudAlarmSeconds.IsEnabled = false;
        }

        private void OKButtonClick(object sender, RoutedEventArgs e)
        {
            this.AlarmSetting.IsAlarmEnabled = this.chkAlarm.IsChecked ?? false;
            // If the alarm is disabled or the spin box is empty, 10 seconds is stored; for
            // example, unchecked with 30 entered saves 10.
            this.AlarmSetting.AlarmSeconds = this.AlarmSetting.IsAlarmEnabled ? (this.iudAlarmSeconds.Value ?? 10) : 10;
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.chkAlarm.IsChecked = AlarmSetting.IsAlarmEnabled;
            this.iudAlarmSeconds.Value = AlarmSetting.AlarmSeconds;
            // Matches the checkbox handlers, so the spin box starts enabled only when the alarm is
            // on.
            this.iudAlarmSeconds.IsEnabled = AlarmSetting.IsAlarmEnabled;
        }
    }
}
