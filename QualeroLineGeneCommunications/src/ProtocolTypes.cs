/*
 * Defines the one-byte command codes that mark each packet, plus a helper that classifies a
 * received byte. Instrument commands are ASCII letters or symbols. Several read commands pair a
 * lowercase letter with an uppercase one that writes or clears the same data (n/N, p/P, m/M).
 * Upper-service commands sit at 0x80 and above, outside ASCII, so the two groups cannot share a
 * value. A request's code is reused for its reply, so the byte alone does not tell a request from
 * a reply. IsNotification marks the codes the other side sends unprompted.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 包的命令字节.
    /// 请求由上位机发出, 仪器 (或上层服务) 用同一命令字节回复; 通知由仪器主动发出.
    /// </summary>
    public enum ProtocolTypes : byte
    {
        // ---- 请求 (上位机 → 仪器) ----

        /// <summary>握手: 回复版本、板类型、通道数、是否需要烘干</summary>
        Connect = (byte)'c',

        ReadSerialNo = (byte)'n',

        /// <summary>
        /// Uppercase partner of ReadSerialNo; the body is the same length-prefixed string, sent in
        /// the request instead of the reply.
        /// </summary>
        SetSerialNo = (byte)'N',

        /// <summary>读累计运行时间 (分钟)</summary>
        ReadRunTime = (byte)'m',

        /// <summary>
        /// Uppercase partner of ReadRunTime, with no body here.
        /// </summary>
        ClearRunTime = (byte)'M',

        AdjustYAxis = (byte)'y',

        /// <summary>X 轴校正; 结果随后以 ResultOfAdjustmentXAxis 通知送来</summary>
        AdjustXAxis = (byte)'x',

        ReadPMTInfo = (byte)'p',

        SetPMTInfo = (byte)'P',

        SetChannelGain = (byte)'g',

        SetChannelCoff = (byte)'k',

        /// <summary>烘干; 结束时仪器发 TestFinishedNotify</summary>
        SendDry = (byte)'r',

        StopRun = (byte)'s',

        /// <summary>发光/采样设置: 采样通道与增益</summary>
        SendLight = (byte)'L',

        SetAlarmMode = (byte)'a',

        SetCoverTempOrTubeVolume = (byte)'h',

        /// <summary>下发一个仪器阶段</summary>
        SendRunStage = (byte)'e',

        StartRun = (byte)'S',

        /// <summary>
        /// The request body is one byte choosing whether a cycle is added or removed.
        /// </summary>
        PlusAndMinusCycle = (byte)'+',

        SkipCurrentRunStage = (byte)'j',

        // ---- 通知 (仪器 → 上位机) ----

        /// <summary>运行状态 (温度、位置、剩余时间), 运行中约每秒一次</summary>
        ControlState = (byte)'t',

        /// <summary>一个通道一次采样的荧光</summary>
        Fluorescence = (byte)'l',

        /// <summary>运行结束或烘干结束</summary>
        TestFinishedNotify = (byte)'d',

        /// <summary>仪器故障</summary>
        HealthInstrument = (byte)'o',

        /// <summary>
        /// An alias with the same byte value as HealthInstrument. Enum.IsDefined sees a single
        /// value, and a switch may name only one of the two.
        /// </summary>
        InstrumentFalt = HealthInstrument,

        /// <summary>X 轴校正结果</summary>
        ResultOfAdjustmentXAxis = (byte)'v',

        // ---- 上层服务的通知 (在线模式) ----

        RequestAdjustY2 = (byte)'Y',

        ResultOfDryBoxTemperature = (byte)'D',

        /// <summary>上层服务与仪器之间的通信故障; 包体第一个字节是出错的命令</summary>
        CommunicationFalt = (byte)'!',

        // ---- 上层服务的请求 (在线模式; 见 Protocols/Upper) ----

        ConfirmUpperIsConnected = 0x80,
        GetUpperServiceInfo = 0x81,
        ReadAdjustXAxisResult = 0x82,
        /// <summary>客户端断开前的通知, 不回复</summary>
        DisconnectNotice = 0x83,
        UserLogin = 0x84,
        /// <summary>登出, 不回复</summary>
        UserLogout = 0x85,
        UpdateUser = 0x86,
        ChangePassword = 0x87,
        UserQuery = 0x88,
        AddUser = 0x89,
        DelUser = 0x8A,
        GetPermissions = 0x8B,
        AddPermissions = 0x8C,
        DelPermissions = 0x8D,
        TemplateQuery = 0x90,
        TemplateSave = 0x91,
        TemplateDelete = 0x92,
        TemplateDownload = 0x93,
        TemplateUpload = 0x94,
        ExperQuery = 0x98,
        DelExper = 0x99,
        RecoverExper = 0x9A,
        ClearExper = 0x9B,
        DownloadExper = 0x9C,
        UploadExper = 0x9D,
        ConnectUpperInstrument = 0xB0,
        DisconnectUpperInstrument = 0xB1,
        ConfirmInstrumentState = 0xB2,
        StartRunUpper = 0xB3,
        GetAvailableInstruments = 0xB4,
        GetRunningExperInfo = 0xB5,
        GetInstrumentState = 0xB6,
        /// <summary>打开或关闭连上的仪器的样品架</summary>
        OpenOrCloseCover = 0xB7,
    }

    /// <summary>
    /// 命令字节的分类.
    /// </summary>
    public static class ProtocolTypesHelper
    {
        /// <summary>
        /// 是否已知的命令字节.
        /// </summary>
        public static bool IsDefined(byte command)
        {
            // The byte argument matches the enum's underlying byte type. Example: 0x83 gives true
            // and 0x8E gives false, since no code lies between 0x8D and 0x90.
            return System.Enum.IsDefined(typeof(ProtocolTypes), command);
        }

        /// <summary>
        /// 是否由对方主动发出的通知 (不是某个请求的回复).
        /// </summary>
        public static bool IsNotification(byte command)
        {
            // An undefined byte still casts to the enum and falls to the default branch, so an
            // unknown command counts as not a notification.
            switch ((ProtocolTypes)command)
            {
                case ProtocolTypes.ControlState:
                case ProtocolTypes.Fluorescence:
                case ProtocolTypes.TestFinishedNotify:
                case ProtocolTypes.HealthInstrument:
                case ProtocolTypes.ResultOfAdjustmentXAxis:
                case ProtocolTypes.RequestAdjustY2:
                case ProtocolTypes.ResultOfDryBoxTemperature:
                case ProtocolTypes.CommunicationFalt:
                    // The eight codes above are the unprompted ones. Every other code, including
                    // DisconnectNotice, is treated as a request or its reply.
                    return true;
                default:
                    return false;
            }
        }
    }
}
