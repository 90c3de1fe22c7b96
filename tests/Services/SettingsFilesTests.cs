namespace Qualero.LineGene.Tests.Services
{
    using System.IO;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    [Collection("CalculateConfig")]
    public class SettingsFilesTests
    {
        public SettingsFilesTests()
        {
            ServicesFixture.EnsureStarted();
        }

        [Fact]
        public void BuzzerAlarm_SavesAndReadsAndKeepsDefaultsForBadSeconds()
        {
            BuzzerAlarmSettingHelper.SaveAlarmSetting(new BuzzerAlarmSetting { IsAlarmEnabled = false, AlarmSeconds = 30 });
            BuzzerAlarmSetting read = BuzzerAlarmSettingHelper.ReadAlarmSetting();
            Assert.False(read.IsAlarmEnabled);
            Assert.Equal(30, read.AlarmSeconds);

            BuzzerAlarmSettingHelper.SaveAlarmSetting(new BuzzerAlarmSetting { IsAlarmEnabled = true, AlarmSeconds = 150 });
            Assert.Equal(10, BuzzerAlarmSettingHelper.ReadAlarmSetting().AlarmSeconds);
        }

        [Fact]
        public void ScanMethod_RoundTripsTheScannedRows()
        {
            ScanMethod rows = ScanMethodHelper.Parse("ScanRow,1,0,1");
            Assert.False(rows.IsScanAll);
            Assert.True(rows.IsScanLine(2));
            Assert.False(rows.IsScanLine(1));
            Assert.Equal("ScanRow,1,0,1", ScanMethodHelper.AsString(rows));
            Assert.True(ScanMethodHelper.Parse(null).IsScanAll);
        }

        [Fact]
        public void ViewState_KeepsThePlateSampleColumnAndDefaults()
        {
            var state = new ViewState();
            string defaultColumn = state.GetPlateSampleColumnName();
            state.SetPlateSampleColumnName(KnownColumns.SampleName);
            Assert.Equal(KnownColumns.SampleName, state.GetPlateSampleColumnName());
            Assert.Equal(defaultColumn, ((ViewState)null).GetPlateSampleColumnName());
        }

        [Fact]
        public void ConnectableUpper_LoadsTheSavedAddresses()
        {
            File.WriteAllLines(ConnectableUpperHelper.GetSaveFilePath(), new[] { "127.0.0.1 ", "localhost" });
            Assert.Equal(new[] { "127.0.0.1", "localhost" }, ConnectableUpperHelper.Load().ToArray());
        }
    }
}
