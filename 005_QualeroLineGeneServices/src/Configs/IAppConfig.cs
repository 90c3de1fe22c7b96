/*
 * Declares the configuration contracts services depend on: IAppConfig for the system setting and
 * working-directory paths, IUserConfig for user key-value settings, and IConfigFile for the model
 * files in the config directory. GenericUserConfig and GenericConfigFile implement the last two.
 * Methods taking a serial number select files that belong to one instrument.
 */
namespace Qualero.LineGene.Services
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 程序配置: 系统设置与工作目录下的各目录、文件.
    /// </summary>
    public interface IAppConfig
    {
        SystemSetting Setting { get; }

        bool LisInterfaceEnabled { get; }

        string GetTempDir();

        string GetTemplateDir();

        string GetRecentOpenExperDir();

        string GetConfigDir();

        string GetExperimentDir();

        string GetReportConfigDir();

        string GetAutoSaveDir();

        string GetDataQueryFilePath();

        string GetAutoLoginFilePath();

        string GetExcelFilePath();

        string GetTemplateReferenceGainFilePath(string serialNo);

        byte GetValidChannelCount();
    }

    /// <summary>
    /// 用户配置 (config/user.properties): 键值对.
    /// </summary>
    public interface IUserConfig
    {
        /// <summary>
        /// 实验归档目录.
        /// </summary>
        string ExperimentArchivedDirectory { get; }

        /// <summary>
        /// 扫描方式, 见 ScanMethodHelper.
        /// </summary>
        string ScanMethod { get; }

        string GetValue(string key);

        /// <summary>
        /// In GenericUserConfig, a null value removes the key, and every call writes the whole file
        /// back.
        /// </summary>
        void Set(string key, string value);
    }

    /// <summary>
    /// 配置目录下的模型文件.
    /// </summary>
    public interface IConfigFile
    {
        IModelFile<SystemSetting> GetSystemSettingFile();

        IModelFile2<DyeCollection> GetDyeFile();

        IModelFile2<ColumnSetting> GetColumnSettingFile();

        IModelFile2<DetectorCollection> GetAbsoluteDetectorFile();

        IModelFile2<DetectorCollection> GetRelativeDetectorFile();

        IModelFile2<DetectorCollection> GetSnpDetectorFile();

        IModelFile2<DetectorCollection> GetHRMDetectorFile();

        IModelFile2<QcSetting> GetQcSettingFile();

        IModelFile2<NegativeJudgementSetting> GetDefaultNegativeJudgementSettingFile();

        /// <summary>
        /// The calibration file getters take an instrument serial number; GenericConfigFile uses it
        /// as a subdirectory name under the config directory.
        /// </summary>
        IModelFile2<CaliBackground> GetBaselineFile(string serialNo);

        IModelFile2<CaliCrosstalk> GetCrosstalkFile(string serialNo);

        IModelFile2<CaliFlrProportion> GetFlrProportionFile(string serialNo);

        IModelFile2<MeasuredReferenceGain> GetReferenceGainFile(string serialNo);
    }
}
