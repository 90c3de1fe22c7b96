// Stand-in for the upper server (the machine that holds users, experiments and templates and
// commands the PCR instruments in online mode): its settings, read from the command line and the
// environment.
namespace Qualero.LineGene.Stubs.UpperServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Settings of the stand-in server.
    /// </summary>
    public class UpperServerSettings
    {
        /// <summary>
        /// Environment variable naming the port when --port is not given.
        /// </summary>
        public const string PortVariable = "LINEGENE_UPPER_PORT";

        public UpperServerSettings()
        {
            Port = -1;
            TickMillseconds = 200;
            AdminPassword = "admin";
            DrySeconds = 1;
            XAxisSeconds = 1;
            Instruments = new List<InstrumentSetting>();
        }

        /// <summary>
        /// TCP port on 127.0.0.1; 0 picks a free port (see <see cref="UpperServer.Port"/>).
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Real milliseconds per step of a simulated run (one step of one cycle).
        /// </summary>
        public int TickMillseconds { get; set; }

        /// <summary>
        /// Password of the built-in user "admin", who holds every permission.
        /// </summary>
        public string AdminPassword { get; set; }

        /// <summary>
        /// Real seconds a drying takes.
        /// </summary>
        public double DrySeconds { get; set; }

        /// <summary>
        /// Real seconds until an X-axis adjustment has its result.
        /// </summary>
        public double XAxisSeconds { get; set; }

        /// <summary>
        /// The instruments attached to the server; empty means one: COM1, serial 400001, 96 wells.
        /// </summary>
        public IList<InstrumentSetting> Instruments { get; private set; }

        /// <summary>
        /// --port N (or LINEGENE_UPPER_PORT), --tick-ms N, --admin-password P, --dry-seconds S,
        /// --xaxis-seconds S, --instrument PORT=SERIAL[:WELLS] (repeatable).
        /// </summary>
        public static UpperServerSettings Parse(string[] args)
        {
            UpperServerSettings settings = new UpperServerSettings();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (i + 1 >= args.Length) throw new ArgumentException("Missing value after " + name);
                string value = args[++i];
                switch (name)
                {
                    case "--port":
                        settings.Port = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "--tick-ms":
                        settings.TickMillseconds = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "--admin-password":
                        settings.AdminPassword = value;
                        break;
                    case "--dry-seconds":
                        settings.DrySeconds = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "--xaxis-seconds":
                        settings.XAxisSeconds = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "--instrument":
                        settings.Instruments.Add(InstrumentSetting.Parse(value));
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + name);
                }
            }
            if (settings.Port < 0)
            {
                string port = Environment.GetEnvironmentVariable(PortVariable);
                if (string.IsNullOrEmpty(port))
                    throw new ArgumentException("No port: give --port or set " + PortVariable);
                settings.Port = int.Parse(port, CultureInfo.InvariantCulture);
            }
            return settings;
        }
    }

    /// <summary>
    /// One instrument attached to the server.
    /// </summary>
    public class InstrumentSetting
    {
        public InstrumentSetting(string portName, string serialNo, int wellCount)
        {
            PortName = portName;
            SerialNo = serialNo;
            WellCount = wellCount;
        }

        /// <summary>
        /// The server's name for it (the key of the instrument list).
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// Six characters; the first digit is the channel count.
        /// </summary>
        public string SerialNo { get; private set; }

        /// <summary>
        /// 96, 48 or 16.
        /// </summary>
        public int WellCount { get; private set; }

        /// <summary>
        /// PORT=SERIAL[:WELLS].
        /// </summary>
        public static InstrumentSetting Parse(string text)
        {
            string[] parts = text.Split('=');
            if (parts.Length != 2 || parts[0].Length == 0) throw new ArgumentException("Instrument must be PORT=SERIAL[:WELLS]: " + text);
            string[] values = parts[1].Split(':');
            int wellCount = values.Length > 1 ? int.Parse(values[1], CultureInfo.InvariantCulture) : 96;
            if (wellCount != 96 && wellCount != 48 && wellCount != 16) throw new ArgumentException("Wells must be 96, 48 or 16: " + text);
            if (values[0].Length != 6 || !char.IsDigit(values[0][0])) throw new ArgumentException("Serial number must have six characters starting with the channel count: " + text);
            return new InstrumentSetting(parts[0], values[0], wellCount);
        }
    }
}
