// Stand-in for a CUPS print server with one printer: Mono prints (and previews) only through a
// printer that CUPS reports. It answers the IPP requests libcups sends (printer list, printer
// attributes) and serves a PPD (A4 and A5, 100 dpi) over HTTP on a loopback port.
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// 一台假打印机的 CUPS 服务. Start 后设置 CUPS_SERVER 和 PRINTER, 本进程里的 PrintDocument 就以它为默认打印机.
    /// </summary>
    internal static class FakeCupsServer
    {
        /// <summary>
        /// Set as PRINTER and returned as printer-name, so PrintDocument treats this printer as the
        /// default.
        /// </summary>
        public const string PrinterName = "ReportTestPrinter";

        /// <summary>
        /// IPP operation ids, read from bytes 2–3 of each request; only these two get the printer
        /// attribute group in the reply.
        /// </summary>
        private const int OperationGetPrinterAttributes = 0x000B;
        private const int OperationCupsGetPrinters = 0x4002;

        /// <summary>
        /// Guards the one-time start. listener also serves as the started flag, and AnswerIpp reads
        /// port to build the printer URI.
        /// </summary>
        private static readonly object sync = new object();
        private static TcpListener listener;
        private static int port;

        /// <summary>
        /// 启动服务 (每个进程一次) 并让 libcups 连到它.
        /// </summary>
        public static void EnsureStarted()
        {
            // The lock plus the null check mean that repeated or concurrent calls start only one
            // listener; later calls return at once.
            lock (sync)
            {
                if (listener != null)
                {
                    return;
                }
                // Port 0 lets the OS pick a free loopback port, which is then read back from
                // LocalEndpoint.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Background threads do not keep the test process alive once the tests end.
                Thread thread = new Thread(AcceptLoop);
                thread.IsBackground = true;
                thread.Start();
                // The variables are set only after the listener is listening, so any client that
                // reads them can connect right away.
                Environment.SetEnvironmentVariable("CUPS_SERVER", "127.0.0.1:" + port);
                Environment.SetEnvironmentVariable("PRINTER", PrinterName);
            }
        }

        /// <summary>
        /// Accepts connections for the life of the process. Each connection gets its own background
        /// thread, so an idle keep-alive client does not block the others.
        /// </summary>
        private static void AcceptLoop()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// 一个连接上的请求依次应答 (HTTP/1.1 keep-alive), 直到对方关闭.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string head;
                    // ReadHead returns null when the client closes the connection, which ends the
                    // loop and disposes the client.
                    while ((head = ReadHead(stream)) != null)
                    {
                        string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        string[] requestLine = lines[0].Split(' ');
                        int length = 0;
                        // The body length comes from a Content-Length header matched without
                        // regard to case. Without that header it stays 0, and no body is read.
                        foreach (string line in lines)
                        {
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            {
                                length = int.Parse(line.Substring("Content-Length:".Length).Trim());
                            }
                        }
                        byte[] body = ReadBytes(stream, length);
                        // Any GET for a path ending in .ppd receives the same PPD. A POST body of
                        // at least 8 bytes holds the full IPP header that AnswerIpp indexes
                        // (version, operation, request id). Everything else gets an empty 404.
                        if (requestLine[0] == "GET" && requestLine[1].EndsWith(".ppd", StringComparison.Ordinal))
                        {
                            Respond(stream, "200 OK", "application/vnd.cups-ppd", Encoding.ASCII.GetBytes(Ppd));
                        }
                        else if (requestLine[0] == "POST" && body.Length >= 8)
                        {
                            Respond(stream, "200 OK", "application/ipp", AnswerIpp(body));
                        }
                        else
                        {
                            Respond(stream, "404 Not Found", "text/plain", new byte[0]);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // 对方断开.
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Reads one byte at a time so that no body bytes are consumed past the blank line. Each
        /// byte maps straight to one char, and the text is returned without the CRLF CRLF
        /// terminator. Returns null if the stream ends first, dropping any partial header.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                sb.Append((char)b);
                if (sb.Length >= 4 && sb[sb.Length - 4] == '\r' && sb[sb.Length - 3] == '\n' && sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n')
                {
                    return sb.ToString(0, sb.Length - 4);
                }
            }
            return null;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. If the stream ends early, the rest
        /// of the buffer stays zero; a count of 0 gives an empty array.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    break;
                }
                offset += read;
            }
            return buffer;
        }

        private static void Respond(Stream stream, string status, string contentType, byte[] body)
        {
            // Content-Length and Keep-Alive let the client send its next request on the same
            // connection, which Serve's loop waits for.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType
                + "\r\nContent-Length: " + body.Length + "\r\nConnection: Keep-Alive\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// IPP 应答: 版本 2.0, successful-ok, 原请求号; 打印机列表和打印机属性两种请求带上这台打印机的属性组.
        /// </summary>
        private static byte[] AnswerIpp(byte[] request)
        {
            // The operation id is the big-endian 16-bit value in bytes 2–3; for example, bytes
            // 0x40, 0x02 give 0x4002.
            int operation = (request[2] << 8) | request[3];
            MemoryStream ms = new MemoryStream();
            // Writes the version bytes, then a zero status, then copies request bytes 4–7 (the
            // request id) so the client can match the reply to its request.
            ms.Write(new byte[] { 2, 0, 0, 0 }, 0, 4);
            ms.Write(request, 4, 4);
            // Every reply carries the charset and natural-language attributes in its first group;
            // any other operation gets only this group.
            ms.WriteByte(0x01);
            WriteText(ms, 0x47, "attributes-charset", "utf-8");
            WriteText(ms, 0x48, "attributes-natural-language", "en");
            if (operation == OperationCupsGetPrinters || operation == OperationGetPrinterAttributes)
            {
                ms.WriteByte(0x04);
                WriteText(ms, 0x42, "printer-name", PrinterName);
                WriteText(ms, 0x45, "printer-uri-supported", "ipp://127.0.0.1:" + port + "/printers/" + PrinterName);
                WriteText(ms, 0x45, "device-uri", "file:///dev/null");
                WriteText(ms, 0x41, "printer-info", PrinterName);
                WriteText(ms, 0x41, "printer-make-and-model", "Report Test Printer");
                WriteInt(ms, 0x23, "printer-state", 3);
                WriteInt(ms, 0x23, "printer-type", 0x4 | 0x8 | 0x10 | 0x40);
                WriteValue(ms, 0x22, "printer-is-accepting-jobs", new byte[] { 1 });
            }
            // Closing byte after the last attribute group; no document data follows.
            ms.WriteByte(0x03);
            return ms.ToArray();
        }

        private static void WriteText(Stream stream, byte tag, string name, string value)
        {
            WriteValue(stream, tag, name, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Encodes the value as four big-endian bytes; for example, 3 becomes 00 00 00 03.
        /// </summary>
        private static void WriteInt(Stream stream, byte tag, string name, int value)
        {
            WriteValue(stream, tag, name, new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        /// <summary>
        /// Writes one attribute: the tag byte, a 2-byte big-endian name length, the ASCII name, a
        /// 2-byte value length, then the value bytes. For example, "printer-name" (12 characters)
        /// is preceded by the length bytes 00 0C.
        /// </summary>
        private static void WriteValue(Stream stream, byte tag, string name, byte[] value)
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            stream.WriteByte(tag);
            stream.WriteByte((byte)(nameBytes.Length >> 8));
            stream.WriteByte((byte)nameBytes.Length);
            stream.Write(nameBytes, 0, nameBytes.Length);
            stream.WriteByte((byte)(value.Length >> 8));
            stream.WriteByte((byte)value.Length);
            stream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// PPD returned for every .ppd request: A4 at 595 × 842 and A5 at 420 × 595 PostScript
        /// points, each with a full-page imageable area. A4 is the default, and 100 dpi is the only
        /// resolution.
        /// </summary>
        private const string Ppd =
            "*PPD-Adobe: \"4.3\"\n*FormatVersion: \"4.3\"\n*FileVersion: \"1.0\"\n*LanguageVersion: English\n"
            + "*LanguageEncoding: ISOLatin1\n*PCFileName: \"REPTEST.PPD\"\n*Manufacturer: \"Test\"\n*Product: \"(Test)\"\n"
            + "*ModelName: \"Report Test Printer\"\n*ShortNickName: \"Report Test Printer\"\n*NickName: \"Report Test Printer\"\n"
            + "*PSVersion: \"(3010.000) 0\"\n*LanguageLevel: \"3\"\n*ColorDevice: True\n*DefaultColorSpace: RGB\n"
            + "*FileSystem: False\n*Throughput: \"1\"\n*LandscapeOrientation: Plus90\n*TTRasterizer: Type42\n"
            + "*OpenUI *PageSize/Media Size: PickOne\n*OrderDependency: 10 AnySetup *PageSize\n*DefaultPageSize: A4\n"
            + "*PageSize A4/A4: \"<</PageSize[595 842]>>setpagedevice\"\n*PageSize A5/A5: \"<</PageSize[420 595]>>setpagedevice\"\n"
            + "*CloseUI: *PageSize\n*OpenUI *PageRegion: PickOne\n*OrderDependency: 10 AnySetup *PageRegion\n*DefaultPageRegion: A4\n"
            + "*PageRegion A4/A4: \"<</PageSize[595 842]>>setpagedevice\"\n*PageRegion A5/A5: \"<</PageSize[420 595]>>setpagedevice\"\n"
            + "*CloseUI: *PageRegion\n*DefaultImageableArea: A4\n*ImageableArea A4/A4: \"0 0 595 842\"\n*ImageableArea A5/A5: \"0 0 420 595\"\n"
            + "*DefaultPaperDimension: A4\n*PaperDimension A4/A4: \"595 842\"\n*PaperDimension A5/A5: \"420 595\"\n"
            + "*OpenUI *Resolution/Resolution: PickOne\n*OrderDependency: 10 AnySetup *Resolution\n*DefaultResolution: 100dpi\n"
            + "*Resolution 100dpi/100 DPI: \"\"\n*CloseUI: *Resolution\n";
    }
}
