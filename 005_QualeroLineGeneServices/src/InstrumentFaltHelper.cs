/*
 * Sorts instrument fault types into fatal ones (four temperature or conduction protections) and
 * warnings (three sensor or cabinet faults); any other value is neither.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class InstrumentFaltHelper
    {
        public static bool IsFatal(InstrumentFaltType falt)
        {
            return falt == InstrumentFaltType.HeatLidHighTempProtection || falt == InstrumentFaltType.HeatModuleHighTempProtection ||
                   falt == InstrumentFaltType.HeatModuleLowTempProtection || falt == InstrumentFaltType.ThermlConduction;
        }

        public static bool IsWarning(InstrumentFaltType falt)
        {
            return falt == InstrumentFaltType.InstrumentTempSensor || falt == InstrumentFaltType.LightPathTempSensor ||
                   falt == InstrumentFaltType.MachineCabinetRise;
        }
    }
}
