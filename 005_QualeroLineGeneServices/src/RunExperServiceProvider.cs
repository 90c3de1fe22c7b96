/*
 * Sends run-related requests to the instrument side through protocol objects. Each method creates
 * a protocol from a connection, fills in its inputs, executes it and reads its result fields.
 * StartRunUpper uses the connection passed to the constructor, while the other three methods use
 * UpperService.Current.Conn.
 */
using System.Collections.Generic;
using Qualero.LineGene.Communications;
using Qualero.LineGene.Communications.Protocols;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class RunExperServiceProvider
    {
        private IConnection _conn;
        public RunExperServiceProvider(IConnection conn)
        {
            this._conn = conn;
        }
        /// <summary>
        /// 开始运行
        /// </summary>
        public void StartRunUpper(IExperimentRunContext context, BuzzerAlarmSetting alarmSetting)
        {
            // Carries the experiment from the run context together with the buzzer alarm settings.
            StartRunUpperProtocol protocol = _conn.CreateProtocol<StartRunUpperProtocol>();
            protocol.RunNeedInfo = new StartRunUpperNeedInfo();
            protocol.RunNeedInfo.AlarmSeconds = alarmSetting.AlarmSeconds;
            protocol.RunNeedInfo.IsAlarmEnabled = alarmSetting.IsAlarmEnabled;
            protocol.RunNeedInfo.Exper = context.Experiment;

            ((BaseProtocol)protocol).Execute();
        }
        public Dictionary<string, InstrumentState> GetAvailableInstruments(bool isNeedRefreshUpper)
        {
            GetAvailableInstrumentsProtocol protocol = UpperService.Current.Conn.CreateProtocol<GetAvailableInstrumentsProtocol>();
            protocol.IsNeedRefresh = isNeedRefreshUpper;
            // Only this request sets WaitReply before its result is read.
            protocol.WaitReply = true;
            ((BaseProtocol)protocol).Execute();
            // Also stores the list in UpperService.UpperInstrumentsInfo, so readers of that cache
            // see the same dictionary.
            UpperService.UpperInstrumentsInfo.AvailableInstruments = protocol.AvailableInstruments;
            return protocol.AvailableInstruments;
        }
        public Experiment GetRunningExperiment()
        {
            GetRunningExperInfoProtocol protocol = UpperService.Current.Conn.CreateProtocol<GetRunningExperInfoProtocol>();
            ((BaseProtocol)protocol).Execute();
            return protocol.Exper;
        }

        public InstrumentFaltType GetInstrumentState()
        {
            var protocol = UpperService.Current.Conn.CreateProtocol<GetInstrumentStateProtocol>();
            ((BaseProtocol)protocol).Execute();
            return protocol.Falt;
        }
    }
}
