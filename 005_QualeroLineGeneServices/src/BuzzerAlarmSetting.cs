/*
 * Holds an alarm on/off flag and a seconds value, both freely settable.
 */
using System.IO.Ports;
using Qualero.LineGene.Communictaions;

namespace Qualero.LineGene.Services
{
    public class BuzzerAlarmSetting
    {
        public bool IsAlarmEnabled { get; set; }
        public int AlarmSeconds { get; set; }
    }
}
