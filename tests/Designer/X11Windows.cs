/*
 * Walks the window tree of the default X display depth first from the root window and collects the
 * name of each window that has one, so tests can see windows opened by another process. Each call
 * opens the display and closes it again in finally, even when the walk throws.
 */
namespace Qualero.LineGene.Tests.Designer
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// 读 X 显示 (Xvfb) 上全部窗口的标题, 用来看另一个进程的窗口.
    /// </summary>
    internal static class X11Windows
    {
        private const string LibX11 = "libX11.so.6";

        [DllImport(LibX11)]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport(LibX11)]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport(LibX11)]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport(LibX11)]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);

        [DllImport(LibX11)]
        private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);

        [DllImport(LibX11)]
        private static extern int XFree(IntPtr data);

        public static List<string> GetTitles()
        {
            // IntPtr.Zero tells XOpenDisplay to use the DISPLAY environment variable; it returns
            // zero when no display can be opened.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero)
            {
                throw new InvalidOperationException("No X display (run the tests under xvfb-run).");
            }
            try
            {
                List<string> titles = new List<string>();
                Collect(display, XDefaultRootWindow(display), titles);
                return titles;
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        private static void Collect(IntPtr display, IntPtr window, List<string> titles)
        {
            IntPtr name;
            // A nonzero status means success, but a window without a name still yields a null
            // pointer; the string is copied before XFree releases it.
            if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero)
            {
                titles.Add(Marshal.PtrToStringAnsi(name));
                XFree(name);
            }
            IntPtr root, parent, children;
            int count;
            // A zero status stops the descent below this window.
            if (XQueryTree(display, window, out root, out parent, out children, out count) == 0)
            {
                return;
            }
            // The children array is copied into managed memory before it is freed, and it is freed
            // only when there is at least one child.
            IntPtr[] list = new IntPtr[count];
            if (count > 0)
            {
                Marshal.Copy(children, list, 0, count);
                XFree(children);
            }
            foreach (IntPtr child in list)
            {
                // Titles come in pre-order: a parent's name precedes those of its descendants, and
                // recursion depth equals the depth of the window tree.
                Collect(display, child, titles);
            }
        }
    }
}
