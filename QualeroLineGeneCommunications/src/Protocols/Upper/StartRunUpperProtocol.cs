/*
 * Sends an optional run request: the alarm flag, the alarm seconds, then the experiment as a
 * file-format block. It overrides no reply methods, so this class contributes nothing to the reply
 * body. StartRunUpperNeedInfo is the plain holder that the request fills and reads.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 让上层服务在连接的仪器上运行实验. 请求: 有无 (1) + 是否报警 (1), 报警秒数 (4), 实验.
    /// 回复没有内容; 仪器忙时回复状态为忙.
    /// </summary>
    public class StartRunUpperProtocol : BaseProtocol
    {
        public StartRunUpperProtocol()
            : base(ProtocolTypes.StartRunUpper)
        {
        }

        public StartRunUpperNeedInfo RunNeedInfo { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(RunNeedInfo != null);
            // A null RunNeedInfo is sent as a single false byte, and ReadRequest then leaves
            // RunNeedInfo null.
            if (RunNeedInfo == null) return;
            writer.WriteBool(RunNeedInfo.IsAlarmEnabled);
            writer.WriteInt32(RunNeedInfo.AlarmSeconds);
            // The experiment goes last, as a length-prefixed block; if its bytes cannot be
            // deserialized, reading fails with a CommunicationException.
            UpperCodec.WriteExperiment(writer, RunNeedInfo.Exper);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            if (!reader.ReadBool())
            {
                RunNeedInfo = null;
                return;
            }
            RunNeedInfo = new StartRunUpperNeedInfo();
            RunNeedInfo.IsAlarmEnabled = reader.ReadBool();
            RunNeedInfo.AlarmSeconds = reader.ReadInt32();
            RunNeedInfo.Exper = UpperCodec.ReadExperiment(reader);
        }
    }

    /// <summary>
    /// 在线运行需要的内容: 实验与蜂鸣器设置.
    /// </summary>
    [Serializable]
    public class StartRunUpperNeedInfo
    {
        public bool IsAlarmEnabled { get; set; }

        /// <summary>
        /// Sent as a 4-byte signed integer.
        /// </summary>
        public int AlarmSeconds { get; set; }

        public Experiment Exper { get; set; }
    }
}
