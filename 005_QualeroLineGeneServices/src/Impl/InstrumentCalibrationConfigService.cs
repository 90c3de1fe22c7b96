/*
 * Reports calibration status for instruments whose serial numbers appear as folder names under the
 * config directory. For one serial number it yields pairs of a localized label and a status text,
 * in the order baseline, reference gain, FlrProportion, crosstalk correction and crosstalk gain.
 * Baseline, reference gain and crosstalk files count only when they exist and their stored
 * SerialNo property equals the requested one; the FlrProportion file only has to exist.
 */
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Qualero.LineGene.Services.Impl
{
    class InstrumentCalibrationConfigService : IInstrumentCalibrationConfigService
    {
        /// <summary>
        /// Keeps folder names of exactly six characters starting with 2, 4, 5, 6 or 8; "412345" is
        /// kept, "312345" and "41234" are not.
        /// </summary>
        public string[] GetSerialNos()
        {
            var list = new List<string>();
            string dir = AppHelper.Config.GetConfigDir();
            var serialNos = Directory.GetDirectories(dir);
            foreach (var serialNo in serialNos)
            {
                var name = Path.GetFileName(serialNo);
                if (name.Length == 6 && "24568".IndexOf(name[0]) >= 0)
                    list.Add(name);
            }
            return list.ToArray();
        }

        public IEnumerable<KeyValuePair<string, string>> GetConfigInfos(string serialNo)
        {
            string info = null;
            var list = new List<KeyValuePair<string, string>>();

            info = GetBaselineInfo(serialNo);
            list.Add(new KeyValuePair<string, string>(I18nHelper.GetMessage("Calibration.Baseline"), info));

            info = GetReferenceGainInfo(serialNo);
            list.Add(new KeyValuePair<string, string>(I18nHelper.GetMessage("Calibration.ReferenceGain"), info));

            info = GetFlrProportion(serialNo);
            list.Add(new KeyValuePair<string, string>(I18nHelper.GetMessage("Calibration.FlrProportion"), info));

            // The crosstalk file is loaded once for two entries; a load error or a SerialNo
            // mismatch marks both not measured.
            var crosstalkFile = AppHelper.ConfigFile.GetCrosstalkFile(serialNo);
            CaliCrosstalk crosstalk = null;
            var found = crosstalkFile.Exists();
            if (found)
            {
                try
                {
                    var data1 = crosstalkFile.Load();
                    found = data1.Properties.Get("SerialNo") == serialNo;
                    if (found)
                        crosstalk = data1.Model;
                }
                catch (Exception)
                {
                    found = false;
                }
            }
            // Lists each dye name once, sorted and comma-joined; an empty coefficient list counts
            // as not measured.
            if (found && crosstalk.DyeCoes.Count > 0)
                info = string.Join(",", crosstalk.DyeCoes.Select(x => x.DyeName).Distinct().OrderBy(x => x));
            else
                info = I18nHelper.GetMessage("Calibration.NotMeasured");
            list.Add(new KeyValuePair<string, string>(I18nHelper.GetMessage("Calibration.CrosstalkCorrection"), info));

            // Channels are zero-based, so channel 0 shows as F1 and channel 2 as F3, in channel
            // order.
            if (found && crosstalk.Gains.Count > 0)
                info = string.Join(",", crosstalk.Gains.OrderBy(x => x.Channel).Distinct().Select(x => string.Format("F{0}", x.Channel + 1)));
            else
                info = I18nHelper.GetMessage("Calibration.NotMeasured");
            list.Add(new KeyValuePair<string, string>(I18nHelper.GetMessage("Calibration.CrosstalkGain"), info));

            return list;
        }

        private static string GetBaselineInfo(string serialNo)
        {
            var baselineFile = AppHelper.ConfigFile.GetBaselineFile(serialNo);
            var found = baselineFile.Exists();
            if (found)
            {
                try
                {
                    found = baselineFile.Load().Properties.Get("SerialNo") == serialNo;
                }
                catch (Exception)
                {
                }
            }
            if (found)
                return I18nHelper.GetMessage("Calibration.Measured");
            else
                return I18nHelper.GetMessage("Calibration.NotMeasured");
        }

        /// <summary>
        /// A matching file yields its dye names sorted, deduplicated and comma-joined; a file with
        /// no entries gives an empty string rather than the not-measured text.
        /// </summary>
        private static string GetReferenceGainInfo(string serialNo)
        {
            var refFile = AppHelper.ConfigFile.GetReferenceGainFile(serialNo);
            var found = refFile.Exists();
            MeasuredReferenceGain refGain = null;
            if (found)
            {
                try
                {
                    var data = refFile.Load();
                    found = data.Properties.Get("SerialNo") == serialNo;
                    if (found)
                        refGain = data.Model;
                }
                catch (Exception)
                {
                    found = false;
                }
            }
            string info;
            if (found)
                info = string.Join(",", refGain.Select(x => x.DyeName).OrderBy(x => x).Distinct());
            else
                info = I18nHelper.GetMessage("Calibration.NotMeasured");
            return info;
        }

        /// <summary>
        /// Checks existence only; the file's content and serial number are not read.
        /// </summary>
        private static string GetFlrProportion(string serialNo)
        {
            var flrFile = AppHelper.ConfigFile.GetFlrProportionFile(serialNo);
            var found = flrFile.Exists();
            if (found)
                return I18nHelper.GetMessage("Calibration.Measured");
            else
                return I18nHelper.GetMessage("Calibration.NotMeasured");
        }
    }
}
