/*
 * Reads and writes a terminal device through libc calls, in place of the serial port class.
 * TryOpen opens the path read-write without making it the controlling terminal and rejects
 * anything isatty does not confirm. Every read, write and flush first calls Acquire, which counts
 * the caller in and hands out the descriptor, then calls Release in a finally block. Close only
 * marks the object closed, and the descriptor is closed by whichever of Close or the last Release
 * leaves the count at zero. Writes are serialized by a separate lock; reads are not.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// 直接用 libc 读写的终端设备 (Linux). 只在 SerialPort 打不开伪终端时使用;
    /// 不改终端设置, 所以伪终端要由创建者设为 raw (如 socat 的 pty,raw,echo=0).
    /// </summary>
    internal sealed class PseudoTerminal
    {
        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 0x1;
        private const short POLLERR = 0x8;
        private const short POLLHUP = 0x10;
        private const short POLLNVAL = 0x20;
        private const int EINTR = 4;
        private const int EAGAIN = 11;
        private const int TCIFLUSH = 0;

        /// <summary>
        /// Mirrors the C struct pollfd layout, so the field order and sizes must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);

        [DllImport("libc")]
        private static extern int isatty(int fd);

        [DllImport("libc")]
        private static extern int tcflush(int fd, int queue);

        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        private readonly string _path;
        /// <summary>
        /// _fd becomes -1 once closed; _users counts calls currently between Acquire and Release;
        /// both are guarded by _lock together with _closed.
        /// </summary>
        private int _fd;
        private int _users;
        private bool _closed;

        private PseudoTerminal(int fd, string path)
        {
            _fd = fd;
            _path = path;
        }

        /// <summary>
        /// 打开终端设备; 打不开或不是终端时返回 null.
        /// </summary>
        public static PseudoTerminal TryOpen(string path)
        {
            int fd;
            try
            {
                // The catch turns a failure of the native call itself into a null result instead
                // of an exception.
                fd = open(path, O_RDWR | O_NOCTTY);
            }
            catch (Exception)
            {
                return null;
            }
            if (fd < 0) return null;
            // A descriptor that opened but is not a terminal is closed before returning null, so
            // it does not leak.
            if (isatty(fd) != 1)
            {
                close(fd);
                return null;
            }
            return new PseudoTerminal(fd, path);
        }

        public int Read(byte[] buffer, int offset, int count, int timeoutMillseconds)
        {
            int fd = Acquire();
            try
            {
                PollFd[] fds = new PollFd[] { new PollFd { fd = fd, events = POLLIN } };
                int ready = poll(fds, 1, timeoutMillseconds);
                if (ready < 0)
                {
                    // An interrupted poll is reported as 0 bytes, the same as a timeout.
                    if (Marshal.GetLastWin32Error() == EINTR) return 0;
                    throw new IOException("poll failed on " + _path);
                }
                if (ready == 0) return 0;
                // Error or hang-up flags only fail the read when no input is flagged, so bytes
                // still buffered are read before the hang-up is reported.
                if ((fds[0].revents & POLLIN) == 0 && (fds[0].revents & (POLLERR | POLLHUP | POLLNVAL)) != 0)
                    throw new IOException("Terminal hung up: " + _path);

                // read fills from the start of an array, so with a non-zero offset it reads into a
                // scratch array of count bytes and copies into place; e.g. offset 4, count 10 and
                // 6 bytes read puts them in buffer[4..9].
                byte[] chunk = offset == 0 ? buffer : new byte[count];
                long n = read(fd, chunk, new IntPtr(count)).ToInt64();
                if (n < 0)
                {
                    int errno = Marshal.GetLastWin32Error();
                    if (errno == EINTR || errno == EAGAIN) return 0;
                    throw new IOException(string.Format("read failed on {0} (errno {1})", _path, errno));
                }
                // A zero-byte read after poll reported input means end of file on the device,
                // treated as a broken link.
                if (n == 0) throw new IOException("End of stream on " + _path);
                if (chunk != buffer) Array.Copy(chunk, 0, buffer, offset, (int)n);
                return (int)n;
            }
            finally
            {
                Release();
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_writeLock)
            {
                int fd = Acquire();
                try
                {
                    int done = 0;
                    while (done < count)
                    {
                        // write also starts at index 0, so each pass copies the unsent remainder;
                        // for count 100 and a first write of 60, the next pass copies and sends
                        // the last 40 bytes.
                        byte[] rest = new byte[count - done];
                        Array.Copy(buffer, offset + done, rest, 0, rest.Length);
                        long n = write(fd, rest, new IntPtr(rest.Length)).ToInt64();
                        if (n < 0)
                        {
                            int errno = Marshal.GetLastWin32Error();
                            // Interrupted or would-block writes retry at once with the same
                            // remainder.
                            if (errno == EINTR || errno == EAGAIN) continue;
                            throw new IOException(string.Format("write failed on {0} (errno {1})", _path, errno));
                        }
                        done += (int)n;
                    }
                }
                finally
                {
                    Release();
                }
            }
        }

        public void DiscardInput()
        {
            int fd = Acquire();
            try
            {
                tcflush(fd, TCIFLUSH);
            }
            finally
            {
                Release();
            }
        }

        /// <summary>
        /// 关闭; 正在读写的调用结束后才真正关闭文件描述符, 免得描述符号被重用后读错文件.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                if (_closed) return;
                _closed = true;
                // With calls still in progress, closing the descriptor is left to the last
                // Release.
                if (_users == 0) CloseDescriptor();
            }
        }

        private int Acquire()
        {
            lock (_lock)
            {
                // Once closed, new callers fail here, so the count can only fall after Close.
                if (_closed) throw new IOException("Terminal is closed: " + _path);
                _users++;
                return _fd;
            }
        }

        private void Release()
        {
            lock (_lock)
            {
                _users--;
                if (_closed && _users == 0) CloseDescriptor();
            }
        }

        private void CloseDescriptor()
        {
            // -1 marks a descriptor that has already been closed.
            if (_fd >= 0)
            {
                close(_fd);
                _fd = -1;
            }
        }
    }
}
