/*
 * Starts socat to join two raw, non-echoing pseudo-terminals and exposes them as symbolic links in
 * a new temp folder, blocking until both links exist. The constructor cleans up and fails if socat
 * exits or the links take longer than five seconds. Dispose stops socat and removes the folder.
 */
namespace Qualero.LineGene.Tests.Communications
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// A pair of joined pseudo-terminals made by socat (pty,raw,echo=0) under a fresh temp folder:
    /// what is written to PortA is read from PortB and back. Dispose kills socat.
    /// </summary>
    internal sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _dir;

        public PtyPair()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each pair gets a folder of
            // its own.
            _dir = Path.Combine(Path.GetTempPath(), "linegene-pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            PortA = Path.Combine(_dir, "ttyA");
            PortB = Path.Combine(_dir, "ttyB");
            ProcessStartInfo start = new ProcessStartInfo("socat",
                string.Format("-d -d pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", PortA, PortB));
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            start.CreateNoWindow = true;
            _socat = Process.Start(start);
            // The handlers discard redirected output while it is drained, so a full pipe cannot
            // stall socat.
            _socat.ErrorDataReceived += (sender, e) => { };
            _socat.OutputDataReceived += (sender, e) => { };
            _socat.BeginErrorReadLine();
            _socat.BeginOutputReadLine();

            int deadline = Environment.TickCount + 5000;
            while (!(File.Exists(PortA) && File.Exists(PortB)))
            {
                if (Environment.TickCount > deadline || _socat.HasExited)
                {
                    // The caller never gets the object when the constructor throws, so cleanup has
                    // to happen here.
                    Dispose();
                    throw new InvalidOperationException("socat did not create the pseudo-terminals.");
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The program's side.
        /// </summary>
        public string PortA { get; private set; }

        /// <summary>
        /// The instrument's side.
        /// </summary>
        public string PortB { get; private set; }

        public void Dispose()
        {
            try
            {
                // Kill can still throw InvalidOperationException if socat exits after this check;
                // that exception is swallowed below.
                if (!_socat.HasExited)
                {
                    _socat.Kill();
                    _socat.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            _socat.Dispose();
            try
            {
                // The recursive delete removes the links as well; an IOException leaves the folder
                // behind rather than failing the test.
                Directory.Delete(_dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
