/*
 * Defines one command exchange over IConnection. A subclass fixes the command byte and fills or
 * reads the body through the four virtual hooks, which by default write and read nothing. The
 * sending side calls Execute, which builds the request, sends it and parses the reply. The
 * answering side looks up the command with Create, decodes with ParseRequest and answers with
 * CreateReplyPacket or CreateErrorReplyPacket. Every reply body starts with a status byte, and
 * both parse paths first check that the packet carries this protocol's command.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 协议的基类. 请求包体由 WriteRequest 写出、ReadRequest 读回; 回复包体第一个字节是状态
    /// (<see cref="ReplyOk"/> 为成功), 其后由 WriteReply 写出、ReadReply 读回.
    /// 上位机用 Execute; 仪器一方 (或上层服务) 用 Create、ParseRequest 与 CreateReplyPacket.
    /// </summary>
    public abstract class BaseProtocol : IProtocol
    {
        public const byte ReplyOk = 0;

        /// <summary>仪器忙 (如运行中), 不能执行</summary>
        public const byte ReplyBusy = 1;

        /// <summary>请求内容不对</summary>
        public const byte ReplyBadRequest = 2;

        private static Dictionary<byte, Type> _protocolTypes;
        private static readonly object _protocolTypesLock = new object();

        protected BaseProtocol(ProtocolTypes command)
        {
            Command = command;
            WaitReply = true;
        }

        public ProtocolTypes Command { get; private set; }

        public IConnection Connection { get; set; }

        public bool WaitReply { get; set; }

        public void Execute()
        {
            if (Connection == null) throw new InvalidOperationException("Protocol is not bound to a connection.");
            Packet reply = Connection.Send(CreateRequestPacket(), WaitReply);
            // Send returns null when WaitReply is false, and the reply hooks then do not run.
            if (reply != null)
                ParseReply(reply);
        }

        public Packet CreateRequestPacket()
        {
            PacketWriter writer = new PacketWriter();
            WriteRequest(writer);
            return new Packet(Command, writer.ToArray());
        }

        public void ParseRequest(Packet request)
        {
            ReadRequest(Open(request));
        }

        public Packet CreateReplyPacket()
        {
            PacketWriter writer = new PacketWriter();
            // The status byte comes before the subclass data, matching ParseReply, which reads it
            // first.
            writer.WriteByte(ReplyOk);
            WriteReply(writer);
            return new Packet(Command, writer.ToArray());
        }

        /// <summary>
        /// 回复的状态不是成功时抛出 CommunicationException.
        /// </summary>
        public void ParseReply(Packet reply)
        {
            PacketReader reader = Open(reply);
            byte status = reader.ReadByte();
            // A refusal made by CreateErrorReplyPacket holds only the status byte, so this throw
            // comes before ReadReply would run short of data.
            if (status != ReplyOk)
                throw new CommunicationException(string.Format("Command '{0}' was refused (status {1}).", (char)Command, status));
            ReadReply(reader);
        }

        /// <summary>
        /// 拒绝执行的回复.
        /// </summary>
        public static Packet CreateErrorReplyPacket(byte command, byte status)
        {
            return new Packet(command, new byte[] { status });
        }

        /// <summary>
        /// 按请求的命令字节创建协议对象; 不认识的命令返回 null.
        /// </summary>
        public static BaseProtocol Create(byte command)
        {
            lock (_protocolTypesLock)
            {
                // The map is built once, on first use, by scanning this assembly for concrete
                // subclasses that have a parameterless constructor. Each one is instantiated to
                // learn its command, and a later type with the same command replaces the earlier
                // one.
                if (_protocolTypes == null)
                {
                    _protocolTypes = new Dictionary<byte, Type>();
                    foreach (Type type in typeof(BaseProtocol).Assembly.GetTypes())
                    {
                        if (type.IsAbstract || !typeof(BaseProtocol).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                            continue;
                        BaseProtocol sample = (BaseProtocol)Activator.CreateInstance(type);
                        _protocolTypes[(byte)sample.Command] = type;
                    }
                }
            }
            Type protocolType;
            // The lookup runs after the lock, once the map is complete, and each call returns a
            // fresh instance.
            if (!_protocolTypes.TryGetValue(command, out protocolType)) return null;
            return (BaseProtocol)Activator.CreateInstance(protocolType);
        }

        protected virtual void WriteRequest(PacketWriter writer)
        {
        }

        protected virtual void ReadRequest(PacketReader reader)
        {
        }

        protected virtual void WriteReply(PacketWriter writer)
        {
        }

        protected virtual void ReadReply(PacketReader reader)
        {
        }

        private PacketReader Open(Packet packet)
        {
            if (packet == null) throw new ArgumentNullException("packet");
            // Comparing the command byte rejects a packet routed to the wrong protocol before any
            // body byte is read.
            if (packet.Command != (byte)Command)
                throw new CommunicationException(string.Format("Packet '{0}' does not belong to command '{1}'.", (char)packet.Command, (char)Command));
            return new PacketReader(packet.Body);
        }
    }
}
