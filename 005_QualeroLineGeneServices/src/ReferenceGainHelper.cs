/*
 * Works out a gain for each detection channel from reference gains measured earlier and stored per
 * serial number, and records new reference gains from a calibration run. Save gathers one gain per
 * dye from the experiment and merges it into the stored set. GetReferenceGains reads that set back
 * for a new experiment's dyes.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Services
{
    public static class ReferenceGainHelper
    {
        public static byte[] GetReferenceGains(Experiment exper, string serialNo, out IEnumerable<string> notMeasuredDyes)
        {
            var dyenames = exper.Detectors.SelectMany(x => x.Assays).Select(x => x.DyeName).Distinct();
            // If any early return happens, every dye used by the detectors is reported as not
            // measured.
            notMeasuredDyes = dyenames;
            
            var modelFileRef = AppHelper.ConfigFile.GetReferenceGainFile(serialNo);
            if (!modelFileRef.Exists()) return null;
            MeasuredReferenceGain refGain = null;
            try
            {
                refGain = modelFileRef.Load().GetModel<MeasuredReferenceGain>(serialNo);
                if (refGain == null) return null;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return null;
            }

            var result = new byte[exper.GetValidChannelCount()];
            // Channels with no dyes in use, or no usable stored gain, keep the default gain.
            for (int i = 0; i < result.Length; i++) result[i] = AppConsts.DefaultGain;
            List<string> notMeasuredDyes2 = new List<string>();
            for (int iChannel = 0; iChannel < result.Length; iChannel++)
            {
                var channelDyeNames = dyenames.Where(dyeName =>
                {
                    // Channel numbers are 1-based, so array index iChannel matches dye channel
                    // iChannel + 1. First throws if a detector dye is missing from exper.Dyes.
                    var dye = exper.Dyes.Where(x => x.Name == dyeName).First();
                    return dye.Channel == iChannel + 1;
                }).ToArray();
                if (channelDyeNames.Length == 0) continue;
                var refGainChannelDyeNames = refGain.Where(x => channelDyeNames.Any(y => y == x.DyeName)).ToArray();
                // Stored gains are matched by dye name first. If none match, any stored gain
                // measured on the same channel is used.
                if (refGainChannelDyeNames.Length == 0) refGainChannelDyeNames = refGain.Where(x => x.Channel == iChannel + 1).ToArray();
                if (refGainChannelDyeNames.Length == 0)
                {
                    // The match list is empty here, so every dye on this channel is reported as
                    // not measured.
                    notMeasuredDyes2.AddRange(channelDyeNames.Where(x => !refGainChannelDyeNames.Any(y => y.DyeName == x)));
                    continue;
                }
                // When several stored gains match, the lowest is used. Example: 12 and 9 give 9.
                result[iChannel] = refGainChannelDyeNames.Min(x => x.Gain);
            }

            notMeasuredDyes = notMeasuredDyes2;
            return result;
        }

        public static void Save(Experiment exper)
        {
            // Each well may hold at most one assay task of any kind.
            if (exper.Plate.Wells.Any(x => x.FindAssayTasks(y => true).Count() > 1)) throw new Exception("A well can only be placed a dye.");
            // Only wells with exactly one detecting task contribute a dye. The same dye in many
            // wells is kept once.
            var dyeNames = exper.Plate.Wells.Where(x => x.FindAssayTasks(y => y.TaskType == AssayTaskType.Detecting).Count() == 1).Select(x => x.Tasks[0].AssayTasks[0].Assay.DyeName).Distinct().ToArray();
            var refGain = new MeasuredReferenceGain();
            foreach (var dyeName in dyeNames)
            {
                var dg = new DyeReferenceGain() { DyeName = dyeName, Channel = exper.Dyes.GetChannelByDye(dyeName) };
                // The gain is taken from the experiment's calibrated gains at the dye's channel
                // minus one.
                dg.Gain = exper.Calibration.Gain.Gains[dg.Channel - 1];
                refGain.Add(dg);
            }
            MergeThenSave(exper.RunInfo.SerialNo, refGain);
        }

        private static void MergeThenSave(string serialNo, MeasuredReferenceGain newRefGain)
        {
            ModelFile2Data<MeasuredReferenceGain> modelFileData = null;
            var modelFile2Ref = AppHelper.ConfigFile.GetReferenceGainFile(serialNo);
            if (modelFile2Ref.Exists())
            {
                try
                {
                    // If the stored file cannot be loaded, the error is logged and the file is
                    // treated as absent, so only the new gains are written.
                    modelFileData = modelFile2Ref.Load();
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex);
                }
            }

            StringProperties properties = null;
            var model = newRefGain;
            // Merges only when the stored serial number matches. A new gain replaces the first
            // stored entry with the same dye name, and other dyes are kept. Example: stored {A:10,
            // B:12} plus new {B:8} gives {A:10, B:8}.
            if (modelFileData != null && modelFileData.Properties.Get("SerialNo") == serialNo)
            {
                model = modelFileData.Model;
                foreach (var dyeGain in newRefGain)
                {
                    var old = model.Where(x => x.DyeName == dyeGain.DyeName).FirstOrDefault();
                    if (old != null) model.Remove(old);
                    model.Add(dyeGain);
                }
                properties = modelFileData.Properties;
            }
            else
            {
                properties = new StringProperties();
                properties["SerialNo"] = serialNo;
            }
            modelFile2Ref.Save(model, properties);
        }
    }
}
