/*
 * Moves instrument calibration parameters between experiments, archives and the per-serial
 * configuration directory. Export writes a zip with a folder named after the serial number,
 * holding the enabled crosstalk and proportion models and the gain_setting.ini file. Extraction
 * reads zip or .icp files. It copies any gain_setting.ini straight into the configuration
 * directory and returns the model entries as parameter infos, each tagged with its serial number.
 * Import then saves each returned info to the file for its kind and serial number, skipping
 * reference gains. Model entries are recognised by DetectModelType, and a type not handled here
 * throws and stops the whole extraction.
 */
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Qualero.LineGene.Services
{
    public enum InstrumentCalibrationParameterKind { Baseline, Crosstalk, FlrProportion, ReferenceGain }

    public static class CalibrationParameterHelper
    {
        public static void ExportCalibrationParameters(string zipPath, Experiment exper)
        {
            // FileMode.Create replaces any existing archive at zipPath.
            using (FileStream fs = new FileStream(zipPath, FileMode.Create))
            {
                using (ZipOutputStream zip = new ZipOutputStream(fs))
                {
                    if(exper.Calibration.CrosstalkEnabled)
                        AddEntry<CaliCrosstalk>(zip, exper.Calibration.Crosstalk, exper.RunInfo.SerialNo, exper.RunInfo.SerialNo + "/crosstalk.icp");
                    if (exper.Calibration.FlrProportionEnabled)
                        AddEntry<CaliFlrProportion>(zip, exper.Calibration.FlrProportion, exper.RunInfo.SerialNo, exper.RunInfo.SerialNo + "/proportion.icp");
                    CopyGainToZip(exper, zip);
                    // Finish writes the zip's closing directory. The using blocks then close both
                    // streams.
                    zip.Finish();
                }
            }
        }

        private static void CopyGainToZip(Experiment exper, ZipOutputStream zip)
        {
            // Reads from configDir/serialNo/gain_setting.ini. If the file is missing, the archive
            // simply has no gain entry.
            var gainFilePath = Path.Combine(Path.Combine(AppHelper.Config.GetConfigDir(), exper.RunInfo.SerialNo), "gain_setting.ini");
            if (File.Exists(gainFilePath))
            {
                using (Stream fs = File.OpenRead(gainFilePath))
                {
                    ZipEntry entry = new ZipEntry(exper.RunInfo.SerialNo + "/gain_setting.ini");
                    // The entry size is set before PutNextEntry so the header records the length
                    // of the file being copied.
                    entry.Size = fs.Length;
                    entry.DateTime = DateTime.Now;
                    zip.PutNextEntry(entry);
                    byte[] buff = new byte[4096];
                    StreamUtils.Copy(fs, zip, buff);
                }
            }
        }

        public static IEnumerable<InstrumentCalibrationParameterInfo> ExtractInstrumentCalibrationParameters(string[] filePaths)
        {
            List<InstrumentCalibrationParameterInfo> parameterInfos = new List<InstrumentCalibrationParameterInfo>();
            InstrumentCalibrationParameterInfo parameterInfo;
            foreach (var filePath in filePaths)
            {
                // The extension check ignores case. Any path that is neither .zip nor .icp throws
                // NotImplementedException with that path.
                if (filePath.ToLower().EndsWith(".zip"))
                {
                    using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(filePath)))
                    {
                        ZipEntry zipEntry;
                        while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                        {
                            // Skips entries with empty names or names ending in a path separator,
                            // which are folder entries with no content.
                            if (!string.IsNullOrEmpty(zipEntry.Name) && !zipEntry.Name.EndsWith("//") && !zipEntry.Name.EndsWith("\\") && !zipEntry.Name.EndsWith("/"))
                            {                                                               
                                List<string> str = new List<string>();
                                str = zipEntry.Name.Split('/').ToList();
                                if(str.Last() == "gain_setting.ini")
                                {
                                    // A fresh temporary folder named by a GUID keeps the extracted
                                    // files of one archive apart from any other.
                                    string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                                    Directory.CreateDirectory(path);
                                    // UnZip extracts every file of the archive into the temporary
                                    // folder, dropping folder names. If several entries share a
                                    // file name, the last one written remains.
                                    UnZip(filePath, path);
                                    GainSettingConfig.SetGainConfig(Path.Combine(path, "gain_setting.ini"));                                    
                                    // The serial number read from the gain file decides the target
                                    // folder. If it is empty, the entry's parent folder name in
                                    // the archive is used instead. Example:
                                    // "SN01/gain_setting.ini" gives "SN01".
                                    if (!string.IsNullOrEmpty(GainSettingConfig.SerialNo))
                                    {
                                        string serialDir = GetConfigSubDir(GainSettingConfig.SerialNo);
                                        if (serialDir != null)
                                        {
                                            if (!File.Exists(serialDir))
                                                Directory.CreateDirectory(serialDir);
                                            // The copy overwrites any existing gain_setting.ini
                                            // for that serial number.
                                            File.Copy(Path.Combine(path, "gain_setting.ini"), Path.Combine(serialDir, "gain_setting.ini"), true);
                                        }
                                    }
                                    else
                                    {
                                        if (str.Count > 1)
                                        {
                                            string temp = GetConfigSubDir(str[str.Count() - 2]);
                                            if (temp != null)
                                            {
                                                if (!File.Exists(temp))
                                                    Directory.CreateDirectory(temp);
                                                File.Copy(Path.Combine(path, "gain_setting.ini"), Path.Combine(temp, "gain_setting.ini"), true);
                                            }
                                        }
                                    }
                                    DirectoryInfo TheFolder = new DirectoryInfo(path);
                                    // The temporary folder and everything extracted into it is
                                    // deleted recursively.
                                    TheFolder.Delete(true);
                                }
                                else
                                {
                                    // The buffer is sized from the entry header. The loop keeps
                                    // reading until the buffer is full or the stream ends, because
                                    // a single Read may return fewer bytes.
                                    byte[] buffer = new byte[zipEntry.Size];
                                    int offset = 0, read;
                                    while (offset < buffer.Length && (read = zipInputStream.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
                                    using (MemoryStream ms = new MemoryStream(buffer))
                                    {
                                        parameterInfo = CreateInstrumentCalibrationParameterInfo(ms);
                                        // Entries whose model carries no serial number are
                                        // dropped.
                                        if (parameterInfo != null && parameterInfo.SerialNo != null) parameterInfos.Add(parameterInfo);
                                    }
                                }                                
                            }
                        }
                    }
                }
                else if (filePath.ToLower().EndsWith(".icp"))
                {
                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        parameterInfo = CreateInstrumentCalibrationParameterInfo(fs);
                        // CreateInstrumentCalibrationParameterInfo2 already returns null when
                        // there is no serial number, so a null check alone gives the same
                        // filtering here.
                        if (parameterInfo != null) parameterInfos.Add(parameterInfo);
                    }
                }
                else throw new NotImplementedException(filePath);
            }
            return parameterInfos;
            
        }

        /// <summary>
        /// Resolves name against the configuration directory and returns the full path only if it
        /// lies strictly inside that directory (case-insensitive match). Otherwise it returns null.
        /// Example: with config "C:\cfg", "SN01" gives "C:\cfg\SN01", while "..\x" resolves to
        /// "C:\x" and gives null. An empty name resolves to the directory itself and also gives
        /// null.
        /// </summary>
        private static string GetConfigSubDir(string name)
        {
            string configDir = AppHelper.Config.GetConfigDir();
            string baseDir = Path.GetFullPath(configDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string dir = Path.GetFullPath(Path.Combine(configDir, name)).TrimEnd('\\', '/');
            if (dir.Length <= baseDir.Length || !dir.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return null;
            return dir;
        }

        public static void UnZip(string fileFromUnZip, string fileToUnZip)
        {//fileFromUnZip为待解压的路径 ，fileToUnZip为解压后的存放路径
            ZipInputStream zis = new ZipInputStream(File.OpenRead(fileFromUnZip));
            ZipEntry entry;//创建一个ZipEntry类， 用来保存从zip压缩包中解压出来的文件、 文件夹或其它实体
            while ((entry = zis.GetNextEntry()) != null)
            {
                // GetFileName removes the entry's folders, so all files land directly in
                // fileToUnZip. Folder entries have an empty file name and are skipped.
                string filename = Path.GetFileName(entry.Name);
                if (filename != String.Empty)
                {
                    // File.Create overwrites a file of the same name from an earlier entry.
                    FileStream fileWriter = File.Create(Path.Combine(fileToUnZip, filename));
                    int size = 2048;
                    byte[] data = new byte[2048];
                    while (true)
                    {
                        size = zis.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                            fileWriter.Write(data, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }
                    fileWriter.Close();
                }
            }
            zis.Close();
        }


        public static void ImportInstrumentCalibrationParameters(IEnumerable<InstrumentCalibrationParameterInfo> parameters)
        {
            // A null collection imports nothing.
            if (parameters == null) return;
            foreach (var parameterInfo in parameters)
            {
                if (parameterInfo.Kind == InstrumentCalibrationParameterKind.Baseline)
                {
                    // Data holds a ModelFile2Data of the type matching Kind, as built by
                    // CreateInstrumentCalibrationParameterInfo2. The model is saved with the
                    // properties it was loaded with.
                    var data = (ModelFile2Data<CaliBackground>)parameterInfo.Data;
                    AppHelper.ConfigFile.GetBaselineFile(parameterInfo.SerialNo).Save(data.Model, data.Properties);
                }
                else if (parameterInfo.Kind == InstrumentCalibrationParameterKind.Crosstalk)
                {
                    var data = (ModelFile2Data<CaliCrosstalk>)parameterInfo.Data;
                    AppHelper.ConfigFile.GetCrosstalkFile(parameterInfo.SerialNo).Save(data.Model, data.Properties);                    
                }
                else if (parameterInfo.Kind == InstrumentCalibrationParameterKind.FlrProportion)
                {
                    var data = (ModelFile2Data<CaliFlrProportion>)parameterInfo.Data;
                    AppHelper.ConfigFile.GetFlrProportionFile(parameterInfo.SerialNo).Save(data.Model, data.Properties);
                }
                else if (parameterInfo.Kind == InstrumentCalibrationParameterKind.ReferenceGain)
                {
                    // Reference gains are extracted but not imported here.
                    continue;
                }
                else throw new NotImplementedException(parameterInfo.Kind.ToString());
            }
        }

        /// <summary>
        /// Serialises the model to a temporary file together with a SerialNo property, then copies
        /// that file into a new zip entry and deletes the temporary file.
        /// </summary>
        private static void AddEntry<T>(ZipOutputStream zip, T model, string serialNo, string entryName) where T : class, System.Runtime.Serialization.ISerializable
        {
            var modelFile = ModelFileHelper.CreateModelFile2<T>(Path.GetTempFileName());
            var properties = new StringProperties();
            properties.Add("SerialNo", serialNo);
            modelFile.Save(model, properties);
            using (FileStream fs = File.OpenRead(modelFile.FilePath))
            {
                ZipEntry entry = new ZipEntry(entryName);
                entry.Size = fs.Length;
                entry.DateTime = DateTime.Now;
                zip.PutNextEntry(entry);
                byte[] buff = new byte[4096];
                StreamUtils.Copy(fs, zip, buff);
            }
            FileHelper.Delete(modelFile.FilePath);
        }

        private static InstrumentCalibrationParameterInfo CreateInstrumentCalibrationParameterInfo(Stream stream)
        {
            // Chooses the model type from the stream's content, then reads the model with a
            // matching serializer. An unknown or undetected type throws, naming the type or
            // "null".
            var modelType = ModelFileHelper.DetectModelType(stream);
            if (modelType == typeof(CaliBackground))
            {
                return CreateInstrumentCalibrationParameterInfo2<CaliBackground>(stream, InstrumentCalibrationParameterKind.Baseline);
            }
            else if (modelType == typeof(CaliCrosstalk))
            {
                return CreateInstrumentCalibrationParameterInfo2<CaliCrosstalk>(stream, InstrumentCalibrationParameterKind.Crosstalk);
            }
            else if (modelType == typeof(CaliFlrProportion))
            {
                return CreateInstrumentCalibrationParameterInfo2<CaliFlrProportion>(stream, InstrumentCalibrationParameterKind.FlrProportion);
            }
            else if (modelType == typeof(MeasuredReferenceGain))
            {
                return CreateInstrumentCalibrationParameterInfo2<MeasuredReferenceGain>(stream, InstrumentCalibrationParameterKind.ReferenceGain);
            }
            else throw new NotImplementedException(modelType == null?"null":modelType.FullName);
        }

        private static InstrumentCalibrationParameterInfo CreateInstrumentCalibrationParameterInfo2<T>(Stream stream, InstrumentCalibrationParameterKind kind) where T : class, System.Runtime.Serialization.ISerializable
        {
            // The serializer is built with the model flag registered for T. Load returns the model
            // and fills properties through the ref argument.
            ModelSerializer<T> serializer = new ModelSerializer<T>(ModelFileHelper.GetModelFlag(typeof(T)));
            StringProperties properties = null;
            T model = serializer.Load(stream, ref properties);
            // A model without a SerialNo property gives null, so callers can skip it.
            if (string.IsNullOrEmpty(properties.Get("SerialNo"))) return null;
            return new InstrumentCalibrationParameterInfo()
            {
                SerialNo = properties.Get("SerialNo"), Kind = kind, Data = new ModelFile2Data<T>(model, properties)
            };
        }
    }
}
