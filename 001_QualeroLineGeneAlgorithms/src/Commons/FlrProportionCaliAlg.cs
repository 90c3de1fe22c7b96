/*
 * Corrects per-well fluorescence by dividing each valid channel's intensity in a well by that
 * well's calibration proportion, for a sequence of readings or a single one. Example: a proportion
 * of 0.8 turns an intensity of 400 into 500.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class FlrProportionCaliAlg
    {
        public void Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper)
        {
            for (int wellIndex = 0; wellIndex < exper.GetWellCount(); wellIndex++)
            {
                double proportion = exper.Calibration.FlrProportion.Proportions[wellIndex];
                // A proportion below 0.1 is not used; that well is left unscaled.
                if (proportion < 0.1)
                    continue;

                foreach (var flr in flrs)                
                {
                    // Channel indexes run from 0 up to the valid channel count, so only the
                    // channels in use are scaled.
                    for (byte channelIndex = 0; channelIndex < exper.GetValidChannelCount(); channelIndex++)
                        flr.Intensities[channelIndex][wellIndex] = flr.Intensities[channelIndex][wellIndex]/proportion;
                    
                }
            }
        }

        public void CalibrateSingleSampling(RawFlrData flrs, Experiment exper)
        {
            for (int wellIndex = 0; wellIndex < exper.GetWellCount(); wellIndex++)
            {
                double proportion = exper.Calibration.FlrProportion.Proportions[wellIndex];
                // Same threshold as in Calibrate: wells below 0.1 keep their raw values.
                if (proportion < 0.1)
                    continue;

                for (byte channelIndex = 0; channelIndex < exper.GetValidChannelCount(); channelIndex++)
                    flrs.Intensities[channelIndex][wellIndex] = flrs.Intensities[channelIndex][wellIndex] / proportion;                
            }
        }
    }
}
