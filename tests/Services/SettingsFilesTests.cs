/*
 * Round-trips small settings helpers through the shared work folder that ServicesFixture sets up.
 * The helpers cover the buzzer alarm, scan-row text, view-state column, saved upper addresses,
 * selectable columns and the default negative judgement. Each test writes a value, then reads it
 * back or checks the fallback used for invalid or missing input.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// Classes that use this collection name run one at a time.
    /// </summary>
    [Collection("CalculateConfig")]
    public class SettingsFilesTests
    {
        public SettingsFilesTests()
        {
            // Makes the helpers' file paths point into the temporary work folder before any test
            // writes.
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
            // An alarm time of 150 seconds is not kept; reading it back gives 10.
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
            // Without any text, every row is scanned.
            Assert.True(ScanMethodHelper.Parse(null).IsScanAll);
        }

        [Fact]
        public void ViewState_KeepsThePlateSampleColumnAndDefaults()
        {
            var state = new ViewState();
            string defaultColumn = state.GetPlateSampleColumnName();
            state.SetPlateSampleColumnName(KnownColumns.SampleName);
            Assert.Equal(KnownColumns.SampleName, state.GetPlateSampleColumnName());
            // Called on a null state, it still returns the default column.
            Assert.Equal(defaultColumn, ((ViewState)null).GetPlateSampleColumnName());
        }

        [Fact]
        public void ConnectableUpper_LoadsTheSavedAddresses()
        {
            File.WriteAllLines(ConnectableUpperHelper.GetSaveFilePath(), new[] { "127.0.0.1 ", "localhost" });
            // The trailing space in the saved line is trimmed on load.
            Assert.Equal(new[] { "127.0.0.1", "localhost" }, ConnectableUpperHelper.Load().ToArray());
        }

        [Fact]
        public void SelectableColumns_KeepOnlyTextColumnsOfTheSystem()
        {
            var sex = new SelectableColumn(KnownColumns.Sex, "Sex");
            sex.AddSelectItem("F");
            sex.AddSelectItem("M");
            // Only Sex survives the load. SamplingTime is a Date column in the system setting, and
            // "Unknown" is not a system column at all.
            SelectableColumnHelper.Save(new[] { sex, new SelectableColumn(KnownColumns.SamplingTime, "Sampled"), new SelectableColumn("Unknown", "x") });

            var loaded = SelectableColumnHelper.Load();

            Assert.Equal(KnownColumns.Sex, loaded.Single().ColumnName);
            Assert.Equal(new[] { "F", "M" }, loaded.Single().SelectItems.ToArray());
        }

        [Fact]
        public void DefaultNegativeJudgement_IsSavedOverTheBuiltInDefault()
        {
            // The saved file is deleted first, so the built-in default (reference Ct 30) is what
            // gets read.
            FileHelper.Delete(AppHelper.ConfigFile.GetDefaultNegativeJudgementSettingFile().FilePath);
            NegativeJudgementSetting builtIn = NegativeJudgementHelper.GetDefaultSetting();
            Assert.Equal(30, builtIn.ReferenceCt);

            NegativeJudgementHelper.SaveDefaultSetting(new NegativeJudgementSetting(500, 35, NegativeJudgementTargets.Ct));
            NegativeJudgementSetting saved = NegativeJudgementHelper.GetDefaultSetting();
            Assert.Equal(NegativeJudgementTargets.Ct, saved.Judgement);
            Assert.Equal(35, saved.ReferenceCt);
        }
    }
}
