// Stand-in for the real-time PCR instrument: the console program that runs the simulated
// instrument on a serial port named on the command line (--port) or in LINEGENE_INSTRUMENT_PORT.
namespace Qualero.LineGene.Stubs.Instrument
{
    using System;
    using System.Threading;
    using Qualero.LineGene.Models;

    /// <summary>
    /// Usage: InstrumentStandIn.exe --port /tmp/ttyB [--serial 400001] [--channels N] [--version 4]
    /// [--wells 96] [--time-scale 20] [--need-dry] [--quantities "0=1e6,1=0"] [--only-listed-wells]
    /// [--seed 1] [--bad-upgrade-echo]. Lines on standard input: "fault &lt;InstrumentFaltType&gt;"
    /// sends a fault packet, "quit" ends the program.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            InstrumentSettings settings;
            try
            {
                settings = InstrumentSettings.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: InstrumentStandIn.exe --port <serial port> [--serial 400001] [--channels N] [--version 4] [--wells 96|48|16] [--time-scale 20] [--need-dry] [--quantities \"well=copies,...\"] [--only-listed-wells] [--seed 1] [--bad-upgrade-echo]");
                return 2;
            }

            SimulatedInstrument instrument = new SimulatedInstrument(settings);
            instrument.Log = Console.Out;
            Thread input = new Thread(() => ReadCommands(instrument));
            input.IsBackground = true;
            input.Start();
            try
            {
                // Returns on "quit" or when the port goes away (e.g. socat ended).
                instrument.Run();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(settings.PortName + ": " + ex.Message);
                return 1;
            }
            return 0;
        }

        private static void ReadCommands(SimulatedInstrument instrument)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit")
                {
                    instrument.Stop();
                    return;
                }
                InstrumentFaltType falt;
                if (words[0] == "fault" && words.Length == 2 && Enum.TryParse(words[1], out falt))
                    instrument.RequestFault(falt);
                else
                    Console.Error.WriteLine("commands: fault <InstrumentFaltType>, quit");
            }
        }
    }
}
