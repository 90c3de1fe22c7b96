// Stand-in for the upper server: the console program that runs it on 127.0.0.1 at the port named
// on the command line (--port) or in LINEGENE_UPPER_PORT.
namespace Qualero.LineGene.Stubs.UpperServer
{
    using System;

    /// <summary>
    /// Usage: UpperServerStandIn.exe --port 6600 [--tick-ms 200] [--admin-password admin]
    /// [--dry-seconds 1] [--xaxis-seconds 1] [--instrument COM1=400001:96 ...]. The program's client
    /// finds the port in tcp_port of config/user.properties. Lines on standard input: "drop" closes
    /// every client connection, "forget" forgets every login, "quit" ends the program.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            UpperServerSettings settings;
            try
            {
                settings = UpperServerSettings.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: UpperServerStandIn.exe --port <port> [--tick-ms 200] [--admin-password admin] [--dry-seconds 1] [--xaxis-seconds 1] [--instrument PORT=SERIAL[:WELLS]]...");
                return 2;
            }

            using (UpperServer server = new UpperServer(settings))
            {
                server.Log = Console.Out;
                try
                {
                    server.Start();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("cannot listen on port " + settings.Port + ": " + ex.Message);
                    return 1;
                }

                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    switch (line.Trim())
                    {
                        case "quit":
                            return 0;
                        case "drop":
                            server.DropClients();
                            break;
                        case "forget":
                            server.ForgetLogins();
                            break;
                        case "":
                            break;
                        default:
                            Console.Error.WriteLine("commands: drop, forget, quit");
                            break;
                    }
                }
                // standard input closed (e.g. started in the background): serve until killed
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                return 0;
            }
        }
    }
}
