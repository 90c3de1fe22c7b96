/*
 * Reads instrument-related values from "key=value" files into static properties: gain parameters,
 * the install-device flag and the TCP port. Each loader first resets its properties to defaults
 * and then applies every recognised key that GenericUserConfig.ReadProperties returns. A missing
 * file or key therefore keeps the default, and a later duplicate key overrides an earlier one.
 * Numbers are parsed with the invariant culture; a bad value throws from Parse after any earlier
 * keys have already been applied.
 */
namespace Qualero.LineGene.Services
{
    using System;
    using System.Globalization;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services.Configs;

    /// <summary>
    /// 增益设置 (各仪器目录下的 gain_setting.ini, 每行 "键=值"); 没有的键取默认值.
    /// </summary>
    public static class GainSettingConfig
    {
        public static double GainZoom { get; set; }

        public static CrosstalkCoe CrosstalkFlag { get; set; }

        /// <summary>
        /// 自动增益每 3 个循环增加的增益数.
        /// </summary>
        public static int AddGainValuePer3Cycle { get; set; }

        public static byte CrosstalkStartCycleGain { get; set; }

        public static byte BaselineStartCycleGain { get; set; }

        public static int MaxGainNum { get; set; }

        public static string SerialNo { get; set; }

        public static void SetDefaultGain()
        {
            GainZoom = 2;
            CrosstalkFlag = CrosstalkCoe.Normal;
            AddGainValuePer3Cycle = 1;
            CrosstalkStartCycleGain = 1;
            BaselineStartCycleGain = 1;
            MaxGainNum = 8;
            SerialNo = null;
        }

        /// <summary>
        /// 读增益设置文件; 先恢复默认值, 文件不存在时保持默认值.
        /// </summary>
        public static void SetGainConfig(string path)
        {
            // Resetting first means values read from one instrument's file never carry over into
            // the next file that is read.
            SetDefaultGain();
            foreach (var pair in GenericUserConfig.ReadProperties(path))
            {
                // Key matching is exact and case-sensitive; unknown keys fall through the switch
                // and are ignored.
                switch (pair.Key)
                {
                    case "GainZoom":
                        GainZoom = double.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "CrosstalkFlag":
                        // The integer is cast straight to CrosstalkCoe, so a number with no named
                        // enum member is stored as it is.
                        CrosstalkFlag = (CrosstalkCoe)int.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "AddGainValuePer3Cycle":
                        AddGainValuePer3Cycle = int.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "CrosstalkStartCycleGain":
                        // byte.Parse throws OverflowException for values outside 0 to 255, here
                        // and for BaselineStartCycleGain.
                        CrosstalkStartCycleGain = byte.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "BaselineStartCycleGain":
                        BaselineStartCycleGain = byte.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "MaxGainNum":
                        MaxGainNum = int.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "SerialNo":
                        SerialNo = pair.Value;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// 安装信息 (program_info.cfg): Install_device 为 1 时是平板简易模式.
    /// </summary>
    public static class ProgramInfoConfig
    {
        public static int Install_device { get; set; }

        public static void SetInstallDevice(string path)
        {
            // The flag is reset to 0 before reading, so a missing file or key leaves it at 0.
            Install_device = 0;
            foreach (var pair in GenericUserConfig.ReadProperties(path))
            {
                if (pair.Key == "Install_device")
                    Install_device = int.Parse(pair.Value, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// 上位机的 TCP 端口 (user.properties 中的 tcp_port).
    /// </summary>
    public static class TcpPortConfig
    {
        public const int DefaultTcpPort = 6600;

        public static int TcpPort { get; set; }

        public static void SetTcpPort(string path)
        {
            // The value starts at 6600, so a missing file or missing tcp_port key keeps that port.
            TcpPort = DefaultTcpPort;
            foreach (var pair in GenericUserConfig.ReadProperties(path))
            {
                if (pair.Key == "tcp_port")
                    TcpPort = int.Parse(pair.Value, CultureInfo.InvariantCulture);
            }
        }
    }
}
