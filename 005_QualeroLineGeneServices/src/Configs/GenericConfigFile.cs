/*
 * Maps each kind of configuration model to a fixed file name. Shared settings, dyes, columns, QC,
 * negative judgement and the four detector lists sit directly in the config directory. Baseline,
 * crosstalk, fluorescence proportion and reference gain files sit in a subdirectory named by
 * instrument serial number. Each getter only builds a path and hands it to ModelFileHelper;
 * nothing is read or checked for existence here.
 */
namespace Qualero.LineGene.Services.Configs
{
    using System.IO;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 配置目录下的模型文件; 各仪器的标定文件在以序列号命名的子目录中.
    /// </summary>
    public class GenericConfigFile : IConfigFile
    {
        private readonly string configDir;

        public GenericConfigFile(string configDir)
        {
            this.configDir = configDir;
        }

        /// <summary>
        /// The system setting file is the only one returned as IModelFile rather than IModelFile2.
        /// </summary>
        public IModelFile<SystemSetting> GetSystemSettingFile()
        {
            return ModelFileHelper.CreateModelFile<SystemSetting>(Path.Combine(configDir, "system_setting.cfg"));
        }

        public IModelFile2<DyeCollection> GetDyeFile()
        {
            return ModelFileHelper.CreateModelFile2<DyeCollection>(Path.Combine(configDir, "dyes.cfg"));
        }

        public IModelFile2<ColumnSetting> GetColumnSettingFile()
        {
            return ModelFileHelper.CreateModelFile2<ColumnSetting>(Path.Combine(configDir, "column_setting.cfg"));
        }

        public IModelFile2<DetectorCollection> GetAbsoluteDetectorFile()
        {
            return GetDetectorFile("absolute");
        }

        public IModelFile2<DetectorCollection> GetRelativeDetectorFile()
        {
            return GetDetectorFile("relative");
        }

        public IModelFile2<DetectorCollection> GetSnpDetectorFile()
        {
            return GetDetectorFile("snp");
        }

        public IModelFile2<DetectorCollection> GetHRMDetectorFile()
        {
            return GetDetectorFile("hrm");
        }

        public IModelFile2<QcSetting> GetQcSettingFile()
        {
            return ModelFileHelper.CreateModelFile2<QcSetting>(Path.Combine(configDir, "qc_setting.cfg"));
        }

        public IModelFile2<NegativeJudgementSetting> GetDefaultNegativeJudgementSettingFile()
        {
            return ModelFileHelper.CreateModelFile2<NegativeJudgementSetting>(Path.Combine(configDir, "default_negative_judgement.cfg"));
        }

        public IModelFile2<CaliBackground> GetBaselineFile(string serialNo)
        {
            return ModelFileHelper.CreateModelFile2<CaliBackground>(GetInstrumentFilePath(serialNo, "baseline.cfg"));
        }

        public IModelFile2<CaliCrosstalk> GetCrosstalkFile(string serialNo)
        {
            return ModelFileHelper.CreateModelFile2<CaliCrosstalk>(GetInstrumentFilePath(serialNo, "crosstalk.cfg"));
        }

        public IModelFile2<CaliFlrProportion> GetFlrProportionFile(string serialNo)
        {
            return ModelFileHelper.CreateModelFile2<CaliFlrProportion>(GetInstrumentFilePath(serialNo, "flr_proportion.cfg"));
        }

        public IModelFile2<MeasuredReferenceGain> GetReferenceGainFile(string serialNo)
        {
            return ModelFileHelper.CreateModelFile2<MeasuredReferenceGain>(GetInstrumentFilePath(serialNo, "reference_gain.cfg"));
        }

        /// <summary>
        /// The kind is prefixed to "_detectors.cfg", so "snp" gives "snp_detectors.cfg".
        /// </summary>
        private IModelFile2<DetectorCollection> GetDetectorFile(string kind)
        {
            return ModelFileHelper.CreateModelFile2<DetectorCollection>(Path.Combine(configDir, kind + "_detectors.cfg"));
        }

        private string GetInstrumentFilePath(string serialNo, string fileName)
        {
            // A null serial number is replaced by an empty segment instead of reaching
            // Path.Combine as null, which would throw ArgumentNullException.
            return Path.Combine(Path.Combine(configDir, serialNo ?? string.Empty), fileName);
        }
    }
}
