/*
 * Carries one calibration parameter for a serial number: its kind and an untyped payload.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class InstrumentCalibrationParameterInfo
    {
        public string SerialNo { get; set; }

        public InstrumentCalibrationParameterKind Kind { get; set; }

        public object Data { get; set; }
    }
}
