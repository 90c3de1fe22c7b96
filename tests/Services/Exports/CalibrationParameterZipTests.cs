/*
 * Tests the zip of an instrument's calibration parameters. Export writes the crosstalk,
 * fluorescence proportion and gain files into a zip under a folder named after the serial number.
 * Extract reads zips or single .icp files back as parameter infos, and import writes those infos
 * into the per-instrument configuration folder. Extract places gain files itself and returns no
 * info for them. Each test takes its own random serial number so configuration folders do not
 * collide. Global gain settings changed by reading a gain file are put back afterwards.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using ICSharpCode.SharpZipLib.Zip;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// Calibration parameters of an instrument exported to a zip and imported back into the
    /// per-instrument configuration folder (job 4's zip).
    /// </summary>
    public class CalibrationParameterZipTests
    {
        public CalibrationParameterZipTests()
        {
            // xUnit creates a new instance for each test, so the configuration is ensured before
            // every test.
            ExportTestData.EnsureConfig();
        }

        /// <summary>
        /// One shared Random; NewSerialNo locks it because Random is not thread-safe and test
        /// classes may run in parallel.
        /// </summary>
        private static readonly Random SerialRandom = new Random();

        /// <summary>
        /// A serial number of its own for each test, so that tests do not share a folder.
        /// </summary>
        private static string NewSerialNo()
        {
            lock (SerialRandom)
                return "6" + SerialRandom.Next(0, 100000).ToString("D5");
        }

        /// <summary>
        /// Reading an imported gain file sets the global gain settings; they are put back after.
        /// </summary>
        private static void KeepGainSettings(Action action)
        {
            // The seven global gain settings are saved before the action and written back in
            // finally, even if the action throws.
            double gainZoom = GainSettingConfig.GainZoom;
            CrosstalkCoe crosstalkFlag = GainSettingConfig.CrosstalkFlag;
            int addGain = GainSettingConfig.AddGainValuePer3Cycle;
            byte crosstalkGain = GainSettingConfig.CrosstalkStartCycleGain;
            byte baselineGain = GainSettingConfig.BaselineStartCycleGain;
            int maxGain = GainSettingConfig.MaxGainNum;
            string serialNo = GainSettingConfig.SerialNo;
            try
            {
                action();
            }
            finally
            {
                GainSettingConfig.GainZoom = gainZoom;
                GainSettingConfig.CrosstalkFlag = crosstalkFlag;
                GainSettingConfig.AddGainValuePer3Cycle = addGain;
                GainSettingConfig.CrosstalkStartCycleGain = crosstalkGain;
                GainSettingConfig.BaselineStartCycleGain = baselineGain;
                GainSettingConfig.MaxGainNum = maxGain;
                GainSettingConfig.SerialNo = serialNo;
            }
        }

        private static void WriteZip(string zipPath, string entryName, string text)
        {
            // The zip is written with one ASCII entry whose size is set before its data, and
            // Finish writes the zip directory before the stream is disposed.
            using (var zip = new ZipOutputStream(File.Create(zipPath)))
            {
                byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
                zip.PutNextEntry(new ZipEntry(entryName) { Size = data.Length });
                zip.Write(data, 0, data.Length);
                zip.Finish();
            }
        }

        [Fact]
        public void ExportThenImport_RestoresTheInstrumentsCalibration()
        {
            string configDir = AppHelper.Config.GetConfigDir();
            string serialNo = NewSerialNo();
            var exper = new Experiment(ExperimentType.Absolute, 2, PlateType.Pt16);
            exper.RunInfo.SerialNo = serialNo;
            exper.Calibration.Crosstalk = new CaliCrosstalk();
            var coe = new DyeCoe(40, 2) { DyeName = "FAM" };
            coe.Intensities[0] = 1000;
            coe.Intensities[1] = 120;
            exper.Calibration.Crosstalk.DyeCoes.Add(coe);
            exper.Calibration.FlrProportion = new CaliFlrProportion { Proportions = new[] { 1.0, 0.98, 1.02 } };
            // Export takes the gain file from the serial number's configuration folder, so the
            // file is placed there first.
            string serialDir = Path.Combine(configDir, serialNo);
            Directory.CreateDirectory(serialDir);
            File.WriteAllText(Path.Combine(serialDir, "gain_setting.ini"), "SerialNo=" + serialNo + "\r\nGainZoom=2\r\n");
            string zipPath = Path.Combine(ExportTestData.NewTempDir("linegene-cali-"), "calibration.zip");

            CalibrationParameterHelper.ExportCalibrationParameters(zipPath, exper);

            using (var zip = new ZipFile(zipPath))
            {
                // The entries sit under the serial number folder, in the order crosstalk,
                // proportion, gain.
                Assert.Equal(new[] { serialNo + "/crosstalk.icp", serialNo + "/proportion.icp", serialNo + "/gain_setting.ini" },
                    zip.Cast<ZipEntry>().Select(x => x.Name).ToArray());
            }
            // Deleting the folder means the checks below can only pass if extract and import
            // rebuild it from the zip.
            Directory.Delete(serialDir, true);

            InstrumentCalibrationParameterInfo[] infos = null;
            // Extract runs inside KeepGainSettings because reading the gain file changes the
            // global gain settings.
            KeepGainSettings(() => infos = CalibrationParameterHelper.ExtractInstrumentCalibrationParameters(new[] { zipPath }).ToArray());
            CalibrationParameterHelper.ImportInstrumentCalibrationParameters(infos);

            // Only crosstalk and proportion come back as infos; the gain file is not among them.
            Assert.Equal(new[] { InstrumentCalibrationParameterKind.Crosstalk, InstrumentCalibrationParameterKind.FlrProportion }, infos.Select(x => x.Kind).ToArray());
            Assert.All(infos, x => Assert.Equal(serialNo, x.SerialNo));
            // Extract has written the gain file back with exactly the exported text.
            Assert.Equal("SerialNo=" + serialNo + "\r\nGainZoom=2\r\n", File.ReadAllText(Path.Combine(serialDir, "gain_setting.ini")));
            // Import stores the crosstalk under the serial number, with the serial number in the
            // file's properties.
            ModelFile2Data<CaliCrosstalk> crosstalk = AppHelper.ConfigFile.GetCrosstalkFile(serialNo).Load();
            Assert.Equal(serialNo, crosstalk.Properties.Get("SerialNo"));
            Assert.Equal("FAM", crosstalk.Model.DyeCoes.Single().DyeName);
            Assert.Equal(new double[] { 1000, 120 }, crosstalk.Model.DyeCoes[0].Intensities.Take(2).ToArray());
            Assert.Equal(new[] { 1.0, 0.98, 1.02 }, AppHelper.ConfigFile.GetFlrProportionFile(serialNo).Load().Model.Proportions);

            // The calibration overview of the instrument now reports both.
            IInstrumentCalibrationConfigService overview = ServiceHelper.GetInstrumentCalibrationConfigService();
            // The overview reports the dye names for crosstalk, Measured for the proportion, and
            // NotMeasured for the baseline, which was never exported.
            Assert.Contains(serialNo, overview.GetSerialNos());
            var info = overview.GetConfigInfos(serialNo).ToDictionary(x => x.Key, x => x.Value);
            Assert.Equal("FAM", info[I18nHelper.GetMessage("Calibration.CrosstalkCorrection")]);
            Assert.Equal(I18nHelper.GetMessage("Calibration.Measured"), info[I18nHelper.GetMessage("Calibration.FlrProportion")]);
            Assert.Equal(I18nHelper.GetMessage("Calibration.NotMeasured"), info[I18nHelper.GetMessage("Calibration.Baseline")]);
        }

        [Fact]
        public void Extract_TakesIcpFilesAndPlacesGainFilesInsideTheConfigFolderOnly()
        {
            string configDir = AppHelper.Config.GetConfigDir();
            string dir = ExportTestData.NewTempDir("linegene-cali-");

            // A single parameter file.
            string serialNo = NewSerialNo();
            // A single .icp file is read directly, outside any zip; its serial number comes from
            // the properties saved with it.
            string icpPath = Path.Combine(dir, "proportion.icp");
            var properties = new StringProperties();
            properties.Set("SerialNo", serialNo);
            ModelFileHelper.CreateModelFile2<CaliFlrProportion>(icpPath).Save(new CaliFlrProportion { Proportions = new[] { 0.5 } }, properties);
            InstrumentCalibrationParameterInfo icp = CalibrationParameterHelper.ExtractInstrumentCalibrationParameters(new[] { icpPath }).Single();
            Assert.Equal(InstrumentCalibrationParameterKind.FlrProportion, icp.Kind);
            Assert.Equal(serialNo, icp.SerialNo);

            // A gain file without a serial number goes to the folder it has in the zip ...
            string otherSerialNo = NewSerialNo();
            string zipPath = Path.Combine(dir, "gain.zip");
            // This gain entry has no SerialNo line, so the folder name of the entry decides where
            // it goes; extract returns no info for it.
            WriteZip(zipPath, otherSerialNo + "/gain_setting.ini", "GainZoom=2\r\n");
            KeepGainSettings(() => Assert.Empty(CalibrationParameterHelper.ExtractInstrumentCalibrationParameters(new[] { zipPath })));
            Assert.True(File.Exists(Path.Combine(Path.Combine(configDir, otherSerialNo), "gain_setting.ini")));

            // ... but never outside the configuration folder.
            string escapePath = Path.Combine(dir, "escape.zip");
            // An entry named with ../ would resolve to the parent of the configuration folder; the
            // check below shows no file is written there.
            WriteZip(escapePath, "../gain_setting.ini", "GainZoom=2\r\n");
            KeepGainSettings(() => CalibrationParameterHelper.ExtractInstrumentCalibrationParameters(new[] { escapePath }));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(configDir), "gain_setting.ini")));

            // Only zips and .icp files are handled; a .txt path throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => CalibrationParameterHelper.ExtractInstrumentCalibrationParameters(new[] { Path.Combine(dir, "x.txt") }));
        }
    }
}
