// Stand-in for the real-time PCR instrument (the device at the other end of the serial cable):
// the settings of the simulated instrument, read from the command line and the environment.
namespace Qualero.LineGene.Stubs.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Settings of the simulated instrument.
    /// </summary>
    public class InstrumentSettings
    {
        /// <summary>
        /// Environment variable naming the serial port when --port is not given.
        /// </summary>
        public const string PortVariable = "LINEGENE_INSTRUMENT_PORT";

        public InstrumentSettings()
        {
            SerialNo = "400001";
            ChannelCount = -1;
            Version = 4;
            WellCount = 96;
            TimeScale = 20;
            Seed = 1;
            Quantities = new Dictionary<int, double>();
        }

        /// <summary>
        /// Serial port (or pseudo-terminal) the instrument listens on.
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Six characters; the first digit is the channel count (2, 4, 5, 6 or 8).
        /// </summary>
        public string SerialNo { get; set; }

        /// <summary>
        /// Channel count reported in the handshake; -1 takes the first digit of the serial number,
        /// 0 reports none (the program then derives it from the serial number).
        /// </summary>
        public int ChannelCount { get; set; }

        /// <summary>
        /// Firmware version reported in the handshake (2 is the 2014 machine type, whose
        /// fluorescence packets carry the factor k).
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// 96, 48 or 16.
        /// </summary>
        public int WellCount { get; set; }

        /// <summary>
        /// Simulated seconds per real second.
        /// </summary>
        public double TimeScale { get; set; }

        public bool IsNeedDry { get; set; }

        /// <summary>
        /// Starting quantity (copies) per well index; wells not listed use the default plate.
        /// </summary>
        public IDictionary<int, double> Quantities { get; private set; }

        /// <summary>
        /// Only the listed wells are loaded (no default plate).
        /// </summary>
        public bool OnlyListedWells { get; set; }

        public int Seed { get; set; }

        /// <summary>
        /// Echo the firmware-upgrade header with one byte changed (to exercise the error path).
        /// </summary>
        public bool IsBadUpgradeEcho { get; set; }

        public int ReportedChannelCount
        {
            get
            {
                if (ChannelCount >= 0) return ChannelCount;
                int digit = SerialNo.Length > 0 && char.IsDigit(SerialNo[0]) ? SerialNo[0] - '0' : 0;
                return digit;
            }
        }

        /// <summary>
        /// Reads --port, --serial, --channels, --version, --wells, --time-scale, --need-dry,
        /// --quantities "well=copies,…", --only-listed-wells, --seed, --bad-upgrade-echo.
        /// The port may also come from LINEGENE_INSTRUMENT_PORT.
        /// </summary>
        public static InstrumentSettings Parse(string[] args)
        {
            InstrumentSettings settings = new InstrumentSettings();
            settings.PortName = Environment.GetEnvironmentVariable(PortVariable);
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                switch (arg)
                {
                    case "--port": settings.PortName = Value(args, ref i); break;
                    case "--serial": settings.SerialNo = Value(args, ref i); break;
                    case "--channels": settings.ChannelCount = int.Parse(Value(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--version": settings.Version = int.Parse(Value(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--wells": settings.WellCount = int.Parse(Value(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--time-scale": settings.TimeScale = double.Parse(Value(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--need-dry": settings.IsNeedDry = true; break;
                    case "--quantities": ParseQuantities(Value(args, ref i), settings.Quantities); break;
                    case "--only-listed-wells": settings.OnlyListedWells = true; break;
                    case "--seed": settings.Seed = int.Parse(Value(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--bad-upgrade-echo": settings.IsBadUpgradeEcho = true; break;
                    default: throw new ArgumentException("Unknown option: " + arg);
                }
            }
            if (string.IsNullOrEmpty(settings.PortName))
                throw new ArgumentException("No serial port: give --port <name> or set " + PortVariable + ".");
            if (settings.WellCount != 96 && settings.WellCount != 48 && settings.WellCount != 16)
                throw new ArgumentException("--wells must be 96, 48 or 16.");
            if (settings.TimeScale <= 0)
                throw new ArgumentException("--time-scale must be positive.");
            return settings;
        }

        private static string Value(string[] args, ref int i)
        {
            if (i + 1 >= args.Length) throw new ArgumentException("Missing value after " + args[i]);
            i++;
            return args[i];
        }

        private static void ParseQuantities(string text, IDictionary<int, double> quantities)
        {
            foreach (string item in text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split('=');
                if (parts.Length != 2) throw new ArgumentException("Bad --quantities item: " + item);
                quantities[int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture)] = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            }
        }
    }
}
