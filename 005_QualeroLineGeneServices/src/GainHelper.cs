/*
 * Supplies per-channel gain bytes: either a fixed set of eight default gains, or the reference
 * gains for a serial number with any zero entries replaced by AppConsts.DefaultGain.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class GainHelper
    {
        public static byte[] GetDefaultCustomGains()
        {
            // A new array is built on each call, so callers may change it freely.
            return new[] { AppConsts.DefaultGain, AppConsts.DefaultGain, 
                           AppConsts.DefaultGain, AppConsts.DefaultGain,
                           AppConsts.DefaultGain, AppConsts.DefaultGain,
                           AppConsts.DefaultGain, AppConsts.DefaultGain
                         };
        }

        public static byte[] GetReferenceGains(Experiment exper,string serialNo)
        {
            IEnumerable<string> channels;
            var gains = ReferenceGainHelper.GetReferenceGains(exper, serialNo, out channels);
            // When no reference gains come back, a zero array sized to the experiment's valid
            // channel count is made, and the loop below turns every entry into the default gain.
            if (gains == null || gains.Length==0) 
                gains=new byte[exper.GetValidChannelCount()];
            for (int i = 0; i < gains.Length; i++)
            {
                if (gains[i] == 0) gains[i] = AppConsts.DefaultGain;
            }
            return gains;
        }
    }
}
