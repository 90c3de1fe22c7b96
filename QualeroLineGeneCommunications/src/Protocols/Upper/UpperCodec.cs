/*
 * UpperCodec is the shared field encoder and decoder that every upper-service protocol builds its
 * packet bodies from. Write methods append to a PacketWriter and Read methods consume a
 * PacketReader; there is no other shared state. Composite values are built from a few primitives:
 * length-prefixed blocks, two-halves DateTime, counted lists and presence flags. Every Write
 * method has a Read twin that must consume fields in exactly the same order, or every later field
 * is misread. Reads check declared sizes against reader.Remaining, and malformed data raises
 * CommunicationException.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 上层服务协议的包体字段 (在 <see cref="PacketWriter"/> 与 <see cref="PacketReader"/> 之上):
    /// <list type="bullet">
    /// <item>字节块: 长度 (4, -1 为 null) + 字节;</item>
    /// <item>文本: 字节块, 内容为 UTF-8 (可长于 255 字节, 保留 null);</item>
    /// <item>时间: DateTime.ToBinary 的 8 字节 (低 4 字节在前);</item>
    /// <item>对象 (用户、模板、实验记录、仪器状态…): 有无 (1) + 各字段按声明顺序;</item>
    /// <item>列表: 个数 (4, -1 为 null) + 各项;</item>
    /// <item>实验: 字节块, 内容为实验文件的格式 (<see cref="ModelSerializer{T}"/>).</item>
    /// </list>
    /// </summary>
    internal static class UpperCodec
    {
        /// <summary>
        /// A null array is marked with length -1 so the reader can return null; an empty array is
        /// written as length 0 with no bytes. For example, {0x0A, 0x0B} is written as the Int32 2
        /// followed by the two bytes.
        /// </summary>
        public static void WriteBlock(PacketWriter writer, byte[] data)
        {
            if (data == null)
            {
                writer.WriteInt32(-1);
                return;
            }
            writer.WriteInt32(data.Length);
            // The bytes are copied one WriteByte call at a time.
            foreach (byte b in data)
                writer.WriteByte(b);
        }

        public static byte[] ReadBlock(PacketReader reader)
        {
            // Any negative length, not only -1, is treated as null.
            int length = reader.ReadInt32();
            if (length < 0) return null;
            // The length is checked before allocating. A declared length of 1,000,000 with only 10
            // bytes left throws here instead of creating a 1 MB array and then running out of
            // data.
            if (length > reader.Remaining)
                throw new CommunicationException(string.Format("Packet body too short: block of {0} bytes, {1} left.", length, reader.Remaining));
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = reader.ReadByte();
            return data;
        }

        /// <summary>
        /// The prefix counts UTF-8 bytes, not characters. A common CJK character takes 3 bytes, so
        /// a two-character name is written as length 6.
        /// </summary>
        public static void WriteText(PacketWriter writer, string text)
        {
            WriteBlock(writer, text == null ? null : Encoding.UTF8.GetBytes(text));
        }

        public static string ReadText(PacketReader reader)
        {
            // Null and empty text stay distinct: length -1 gives null, and length 0 gives "".
            byte[] data = ReadBlock(reader);
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        public static void WriteDateTime(PacketWriter writer, DateTime time)
        {
            // ToBinary keeps the DateTime Kind in the 64-bit value, and FromBinary restores it on
            // the other side.
            long value = time.ToBinary();
            // The (int) cast keeps only the low 32 bits, so the low half goes first and the
            // shifted high half second.
            writer.WriteInt32((int)value);
            writer.WriteInt32((int)(value >> 32));
        }

        public static DateTime ReadDateTime(PacketReader reader)
        {
            // The low half is widened through uint so it is not sign-extended. For example, low =
            // 0x80000000 read as int is negative; without the uint cast, the OR would fill the
            // upper 32 bits with ones and wipe out the high half.
            long low = (uint)reader.ReadInt32();
            long high = reader.ReadInt32();
            return DateTime.FromBinary((high << 32) | low);
        }

        /// <summary>
        /// Layout is a count, or -1 for null, followed by each item through the supplied writer.
        /// The count comes from items.Count, so it must equal the number of items the enumeration
        /// yields.
        /// </summary>
        public static void WriteList<T>(PacketWriter writer, ICollection<T> items, Action<PacketWriter, T> writeItem)
        {
            if (items == null)
            {
                writer.WriteInt32(-1);
                return;
            }
            writer.WriteInt32(items.Count);
            foreach (T item in items)
                writeItem(writer, item);
        }

        public static List<T> ReadList<T>(PacketReader reader, Func<PacketReader, T> readItem)
        {
            int count = reader.ReadInt32();
            // Any negative count gives null, so a null list and an empty list survive the round
            // trip as different values.
            if (count < 0) return null;
            // Each item reader used with this method consumes at least one byte. A count larger
            // than the bytes left therefore cannot be satisfied, and it is rejected before the
            // list is allocated with that capacity.
            if (count > reader.Remaining)
                throw new CommunicationException(string.Format("Packet body too short for a list of {0} items.", count));
            List<T> items = new List<T>(count);
            for (int i = 0; i < count; i++)
                items.Add(readItem(reader));
            return items;
        }

        public static void WriteTexts(PacketWriter writer, ICollection<string> items)
        {
            WriteList(writer, items, WriteText);
        }

        public static List<string> ReadTexts(PacketReader reader)
        {
            return ReadList(reader, ReadText);
        }

        public static void WriteInts(PacketWriter writer, ICollection<int> items)
        {
            // Each integer takes 4 bytes, so n IDs cost 4 + 4n bytes, or 4 bytes for a null list.
            WriteList(writer, items, (w, x) => w.WriteInt32(x));
        }

        public static List<int> ReadInts(PacketReader reader)
        {
            return ReadList(reader, r => r.ReadInt32());
        }

        /// <summary>
        /// int[,]: 有无 (1) + 行数 (4) + 列数 (4) + 各值 (4).
        /// </summary>
        public static void WriteMatrix(PacketWriter writer, int[,] matrix)
        {
            // Values go in row-major order. A 2x3 matrix is written as the flag, 2, 3, then [0,0],
            // [0,1], [0,2], [1,0], [1,1], [1,2].
            writer.WriteBool(matrix != null);
            if (matrix == null) return;
            writer.WriteInt32(matrix.GetLength(0));
            writer.WriteInt32(matrix.GetLength(1));
            for (int r = 0; r < matrix.GetLength(0); r++)
                for (int c = 0; c < matrix.GetLength(1); c++)
                    writer.WriteInt32(matrix[r, c]);
        }

        public static int[,] ReadMatrix(PacketReader reader)
        {
            if (!reader.ReadBool()) return null;
            int rows = reader.ReadInt32();
            int cols = reader.ReadInt32();
            // The product is computed in long so it cannot overflow. For 65536 x 65536, the value
            // 65536*65536*4 is 2^34, which would wrap as an int but is correctly compared here.
            // Zero rows or columns pass and give an empty matrix.
            if (rows < 0 || cols < 0 || (long)rows * cols * 4 > reader.Remaining)
                throw new CommunicationException(string.Format("Invalid matrix size {0}x{1} in packet.", rows, cols));
            int[,] matrix = new int[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    matrix[r, c] = reader.ReadInt32();
            return matrix;
        }

        /// <summary>
        /// This field order is the wire format. Adding or moving a field must be done identically
        /// in ReadUserInfo, and a peer using the other order will misread every later field.
        /// </summary>
        public static void WriteUserInfo(PacketWriter writer, UserInfo user)
        {
            writer.WriteBool(user != null);
            if (user == null) return;
            writer.WriteInt32(user.UserID);
            WriteText(writer, user.UserName);
            WriteText(writer, user.Password);
            WriteText(writer, user.PasswordSalt);
            writer.WriteBool(user.Disabled);
            writer.WriteBool(user.Locked);
            // Each of the three times takes 8 bytes through WriteDateTime.
            WriteDateTime(writer, user.CreateTime);
            WriteDateTime(writer, user.LastLoginTime);
            WriteText(writer, user.LastLoginAddress);
            WriteDateTime(writer, user.LastLockedTime);
            writer.WriteInt32(user.FailedPasswordAttemptCount);
        }

        public static UserInfo ReadUserInfo(PacketReader reader)
        {
            // A false flag returns null at once, and no other user bytes are read.
            if (!reader.ReadBool()) return null;
            UserInfo user = new UserInfo();
            user.UserID = reader.ReadInt32();
            user.UserName = ReadText(reader);
            user.Password = ReadText(reader);
            user.PasswordSalt = ReadText(reader);
            user.Disabled = reader.ReadBool();
            user.Locked = reader.ReadBool();
            user.CreateTime = ReadDateTime(reader);
            user.LastLoginTime = ReadDateTime(reader);
            user.LastLoginAddress = ReadText(reader);
            user.LastLockedTime = ReadDateTime(reader);
            user.FailedPasswordAttemptCount = reader.ReadInt32();
            return user;
        }

        /// <summary>
        /// Same pattern as the user encoding: a presence flag, then fields in a fixed order that
        /// ReadTemplateInfo mirrors exactly.
        /// </summary>
        public static void WriteTemplateInfo(PacketWriter writer, TemplateInfo template)
        {
            writer.WriteBool(template != null);
            if (template == null) return;
            writer.WriteInt32(template.TemplateID);
            WriteText(writer, template.TemplateCategory);
            WriteText(writer, template.TemplateName);
            WriteText(writer, template.TemplateFullPath);
            writer.WriteInt32(template.PlateType);
            writer.WriteInt32(template.CreateUserID);
            WriteText(writer, template.CreateUserName);
            WriteDateTime(writer, template.CreateTime);
        }

        public static TemplateInfo ReadTemplateInfo(PacketReader reader)
        {
            if (!reader.ReadBool()) return null;
            TemplateInfo template = new TemplateInfo();
            template.TemplateID = reader.ReadInt32();
            template.TemplateCategory = ReadText(reader);
            template.TemplateName = ReadText(reader);
            template.TemplateFullPath = ReadText(reader);
            template.PlateType = reader.ReadInt32();
            template.CreateUserID = reader.ReadInt32();
            template.CreateUserName = ReadText(reader);
            template.CreateTime = ReadDateTime(reader);
            return template;
        }

        /// <summary>
        /// Fourteen fields after the flag, mixing Int32, text, DateTime and a boolean.
        /// ReadExperFileInfo must read them in exactly this order.
        /// </summary>
        public static void WriteExperFileInfo(PacketWriter writer, ExperFileInfo info)
        {
            writer.WriteBool(info != null);
            if (info == null) return;
            writer.WriteInt32(info.ExperID);
            WriteText(writer, info.Purpose);
            WriteText(writer, info.ExperType);
            WriteText(writer, info.ExperName);
            WriteText(writer, info.ExecutorName);
            WriteText(writer, info.Notes);
            WriteText(writer, info.SerialNo);
            WriteDateTime(writer, info.StartTime);
            WriteDateTime(writer, info.EndTime);
            writer.WriteBool(info.Deleted);
            WriteText(writer, info.CreateUserName);
            WriteDateTime(writer, info.CreateTime);
            WriteText(writer, info.UpdateUserName);
            WriteDateTime(writer, info.UpdateTime);
        }

        public static ExperFileInfo ReadExperFileInfo(PacketReader reader)
        {
            if (!reader.ReadBool()) return null;
            ExperFileInfo info = new ExperFileInfo();
            info.ExperID = reader.ReadInt32();
            info.Purpose = ReadText(reader);
            info.ExperType = ReadText(reader);
            info.ExperName = ReadText(reader);
            info.ExecutorName = ReadText(reader);
            info.Notes = ReadText(reader);
            info.SerialNo = ReadText(reader);
            info.StartTime = ReadDateTime(reader);
            info.EndTime = ReadDateTime(reader);
            info.Deleted = reader.ReadBool();
            info.CreateUserName = ReadText(reader);
            info.CreateTime = ReadDateTime(reader);
            info.UpdateUserName = ReadText(reader);
            info.UpdateTime = ReadDateTime(reader);
            return info;
        }

        /// <summary>
        /// These tag bytes are part of the wire format. Both ends must agree on them, and
        /// ReadQueryCond rejects any value not listed here.
        /// </summary>
        private const byte ValueNull = 0;
        private const byte ValueText = 1;
        private const byte ValueDateTime = 2;
        private const byte ValueInt = 3;
        private const byte ValueDouble = 4;

        /// <summary>
        /// 查询条件: 列名, 运算符 (文本), 值的类型 (1: 0 空, 1 文本, 2 时间, 3 整数, 4 实数) + 值.
        /// </summary>
        public static void WriteQueryCond(PacketWriter writer, QueryCond cond)
        {
            // Layout is a presence flag, name text, operator text, one kind byte, and then the
            // value in the form that kind selects.
            writer.WriteBool(cond != null);
            if (cond == null) return;
            WriteText(writer, cond.Name);
            WriteText(writer, cond.Operator);
            object value = cond.Value;
            // The type tests run in order: null, DateTime, int, double; any other type falls
            // through to text.
            if (value == null)
                writer.WriteByte(ValueNull);
            else if (value is DateTime)
            {
                writer.WriteByte(ValueDateTime);
                WriteDateTime(writer, (DateTime)value);
            }
            else if (value is int)
            {
                writer.WriteByte(ValueInt);
                writer.WriteInt32((int)value);
            }
            else if (value is double)
            {
                writer.WriteByte(ValueDouble);
                // The "R" format with invariant culture keeps the double exact and always uses a
                // dot. For example, 0.1 goes as "0.1" and parses back to the same double even
                // where commas are the decimal separator.
                WriteText(writer, ((double)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteByte(ValueText);
                // Types without their own tag become invariant text and read back as strings. For
                // example, a long 5 arrives as the string "5", and true arrives as "True".
                WriteText(writer, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public static QueryCond ReadQueryCond(PacketReader reader)
        {
            if (!reader.ReadBool()) return null;
            QueryCond cond = new QueryCond();
            cond.Name = ReadText(reader);
            cond.Operator = ReadText(reader);
            // The kind byte fixes how many bytes the value takes. An unknown kind leaves the rest
            // of the packet unreadable, so it throws instead of guessing.
            byte kind = reader.ReadByte();
            switch (kind)
            {
                case ValueNull:
                    // Value is left as the new QueryCond sets it, and no value bytes are read.
                    break;
                case ValueText:
                    cond.Value = ReadText(reader);
                    break;
                case ValueDateTime:
                    cond.Value = ReadDateTime(reader);
                    break;
                case ValueInt:
                    cond.Value = reader.ReadInt32();
                    break;
                case ValueDouble:
                    cond.Value = double.Parse(ReadText(reader), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new CommunicationException("Unknown query value kind in packet: " + kind);
            }
            return cond;
        }

        /// <summary>
        /// 仪器特性: 有无 (1) + 版本 (1), 板类型 (3), 通道数 (1).
        /// </summary>
        public static void WriteInstrumentFeature(PacketWriter writer, InstrumentFeature feature)
        {
            // The summary gives the layout; the version is written through a byte cast, and the
            // plate type has its own writer method.
            writer.WriteBool(feature != null);
            if (feature == null) return;
            writer.WriteByte((byte)feature.Version);
            writer.WritePlateType(feature.PlateType);
            writer.WriteByte(feature.ChannelCount);
        }

        public static InstrumentFeature ReadInstrumentFeature(PacketReader reader)
        {
            if (!reader.ReadBool()) return null;
            // The byte is widened to int to match the InstrumentFeature constructor, so versions
            // from 0 to 255 come back unchanged.
            int version = reader.ReadByte();
            PlateType plateType = reader.ReadPlateType();
            byte channelCount = reader.ReadByte();
            return new InstrumentFeature(version, plateType, channelCount);
        }

        /// <summary>
        /// 仪器状态; 连接地址写作 是否串口 (1) + 地址 (文本); 最后是仪器特性.
        /// </summary>
        public static void WriteInstrumentState(PacketWriter writer, InstrumentState state)
        {
            writer.WriteBool(state != null);
            if (state == null) return;
            WriteText(writer, state.SerialNo);
            // The address has its own nested presence flag, so a state without an address still
            // reads back with the fields that follow it.
            writer.WriteBool(state.ConnectedAddress != null);
            if (state.ConnectedAddress != null)
            {
                writer.WriteBool(state.ConnectedAddress.IsSerial);
                WriteText(writer, state.ConnectedAddress.Address);
            }
            writer.WriteBool(state.IsConnected);
            writer.WriteBool(state.IsKeepAlive);
            writer.WriteBool(state.IsBusy);
            writer.WriteBool(state.IsDrying);
            writer.WriteBool(state.IsNeedDry);
            // The features come last, behind their own presence flag.
            WriteInstrumentFeature(writer, state.InstFeature);
        }

        public static InstrumentState ReadInstrumentState(PacketReader reader)
        {
            if (!reader.ReadBool()) return null;
            InstrumentState state = new InstrumentState();
            state.SerialNo = ReadText(reader);
            if (reader.ReadBool())
            {
                bool isSerial = reader.ReadBool();
                string address = ReadText(reader);
                // The isSerial flag chooses which factory rebuilds the address; any other address
                // kind comes back as a TCP address.
                state.ConnectedAddress = isSerial ? InstrumentAddress.CreateSerialAddress(address) : InstrumentAddress.CreateTcpAddress(address);
            }
            state.IsConnected = reader.ReadBool();
            state.IsKeepAlive = reader.ReadBool();
            state.IsBusy = reader.ReadBool();
            state.IsDrying = reader.ReadBool();
            state.IsNeedDry = reader.ReadBool();
            state.InstFeature = ReadInstrumentFeature(reader);
            return state;
        }

        /// <summary>
        /// 仪器表: 个数 (4, -1 为 null) + 各项 端口名 (文本) + 状态.
        /// </summary>
        public static void WriteInstruments(PacketWriter writer, Dictionary<string, InstrumentState> instruments)
        {
            // The dictionary is passed as a collection of key/value pairs, so it uses the generic
            // list layout. Pairs are written in the dictionary's enumeration order, each as
            // port-name text followed by the state.
            WriteList(writer, instruments, (w, pair) =>
            {
                WriteText(w, pair.Key);
                WriteInstrumentState(w, pair.Value);
            });
        }

        public static Dictionary<string, InstrumentState> ReadInstruments(PacketReader reader)
        {
            // Pairs are read into a list first, so the list's count and null handling apply before
            // any dictionary is built.
            List<KeyValuePair<string, InstrumentState>> pairs = ReadList(reader, r => new KeyValuePair<string, InstrumentState>(ReadText(r), ReadInstrumentState(r)));
            if (pairs == null) return null;
            Dictionary<string, InstrumentState> instruments = new Dictionary<string, InstrumentState>();
            foreach (KeyValuePair<string, InstrumentState> pair in pairs)
                instruments[pair.Key] = pair.Value;
            return instruments;
        }

        public static void WritePMTInfo(PacketWriter writer, PMTInfoCollection pmt)
        {
            writer.WriteBool(pmt != null);
            // Only the presence flag belongs to UpperCodec; the PMT body layout is entirely
            // PMTInfoCodec's and must be read back by PMTInfoCodec.Read.
            if (pmt != null)
                PMTInfoCodec.Write(writer, pmt);
        }

        public static PMTInfoCollection ReadPMTInfo(PacketReader reader)
        {
            return reader.ReadBool() ? PMTInfoCodec.Read(reader) : null;
        }

        /// <summary>
        /// 运行时信息: 有无 (1) + 阶段, 步骤, 循环, 循环数 (各 4), 目标温度, 实际温度, 热盖温度 (各 2),
        /// 热盖状态, 已运行秒数, 步骤剩余秒数, 剩余秒数 (各 4), 是否自动增益中 (1).
        /// </summary>
        public static void WriteRuntimeInfo(PacketWriter writer, RuntimeInfo info)
        {
            // The three temperatures go through the writer's own temperature encoding; the other
            // numbers are 4-byte integers and the last field is one boolean byte.
            writer.WriteBool(info != null);
            if (info == null) return;
            writer.WriteInt32(info.RunStage);
            writer.WriteInt32(info.RunStep);
            writer.WriteInt32(info.RunCycle);
            writer.WriteInt32(info.CycleCount);
            writer.WriteTemp(info.TargetTemp);
            writer.WriteTemp(info.RealTemp);
            writer.WriteTemp(info.CoverTemp);
            writer.WriteInt32(info.CoverState);
            writer.WriteInt32(info.RunSeconds);
            writer.WriteInt32(info.RunStepLeaveSeconds);
            writer.WriteInt32(info.LeaveRunSeconds);
            writer.WriteBool(info.IsAutoGaining);
        }

        public static RuntimeInfo ReadRuntimeInfo(PacketReader reader)
        {
            // A false flag gives null. GetRunningExperInfoProtocol relies on this to skip merging.
            if (!reader.ReadBool()) return null;
            RuntimeInfo info = new RuntimeInfo();
            info.RunStage = reader.ReadInt32();
            info.RunStep = reader.ReadInt32();
            info.RunCycle = reader.ReadInt32();
            info.CycleCount = reader.ReadInt32();
            info.TargetTemp = reader.ReadTemp();
            info.RealTemp = reader.ReadTemp();
            info.CoverTemp = reader.ReadTemp();
            info.CoverState = reader.ReadInt32();
            info.RunSeconds = reader.ReadInt32();
            info.RunStepLeaveSeconds = reader.ReadInt32();
            info.LeaveRunSeconds = reader.ReadInt32();
            info.IsAutoGaining = reader.ReadBool();
            return info;
        }

        /// <summary>
        /// 实验: 字节块, 内容同实验文件 (文件头 + 压缩的模型).
        /// </summary>
        public static void WriteExperiment(PacketWriter writer, Experiment exper)
        {
            // The experiment is serialized to memory first, so the block's length prefix is known.
            // A null experiment becomes length -1.
            WriteBlock(writer, ExperimentToBytes(exper));
        }

        public static Experiment ReadExperiment(PacketReader reader)
        {
            return BytesToExperiment(ReadBlock(reader));
        }

        public static byte[] ExperimentToBytes(Experiment exper)
        {
            // Null maps to a null array, which WriteBlock then writes as length -1.
            if (exper == null) return null;
            using (MemoryStream stream = new MemoryStream())
            {
                // The serializer writes the same bytes as an experiment file. The third argument
                // passes no extra properties.
                ExperimentSerializer().Save(stream, exper, null);
                // ToArray returns only the bytes written, not the stream's spare buffer capacity.
                return stream.ToArray();
            }
        }

        public static Experiment BytesToExperiment(byte[] data)
        {
            // A null block, from length -1, gives a null experiment without calling the
            // serializer.
            if (data == null) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                {
                    StringProperties properties = null;
                    return ExperimentSerializer().Load(stream, ref properties);
                }
            }
            catch (Exception ex)
            {
                // A CommunicationException from deeper down is rethrown unchanged, so it is not
                // wrapped twice.
                if (ex is CommunicationException) throw;
                // Any other failure becomes a CommunicationException with the original as its
                // inner exception, so callers have only one exception type to catch.
                throw new CommunicationException("Invalid experiment in packet: " + ex.Message, ex);
            }
        }

        private static ModelSerializer<Experiment> ExperimentSerializer()
        {
            // A new serializer is created on every call, using the model flag that ModelFileHelper
            // returns for the Experiment type.
            return new ModelSerializer<Experiment>(ModelFileHelper.GetModelFlag(typeof(Experiment)));
        }
    }
}
