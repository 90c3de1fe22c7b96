/*
 * Lets a second launch that carries a file path on its command line hand that path to an instance
 * already running, and then quit. The new process writes the path to open_file.txt beside its
 * entry assembly. It then sends WM_COPYDATA to the other instance's main window with a marker in
 * dwData and no payload. The running instance, once Registry has hooked its window procedure,
 * reads that file, deletes it and passes the text to the open callback. The file is the only data
 * shared between the two processes, so it must be written before the message is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using Qualero.LineGene.Services;
using System.IO;

namespace Qualero.LineGene.View.UI.Common {
    public class FileAssociationHelper {
        /// <summary>
        /// Win32 message id used to signal the other process.
        /// </summary>
        const int WM_COPYDATA = 0x004A; //接收其他进程发送数据的消息

        /// <summary>
        /// Sequential layout that matches the Win32 COPYDATASTRUCT field order. Here only dwData
        /// carries meaning; cbData is 0 and lpData is null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct {
            public Int32 dwData;
            public Int32 cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        /// <summary>
        /// SendMessage is synchronous. The sender waits until the target window procedure has
        /// handled the message.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(
        IntPtr hWnd, // 信息发往的窗口的句柄
        int msg, // 消息体
        int wParam, // 其他参数
        ref CopyDataStruct lParam // 其他参数
       );

        /// <summary>
        /// Set by Registry and called from WndProc with the path text read from the hand-off file.
        /// </summary>
        System.Action<string> openDocumentCallback;
        /// <summary>
        /// The window must already have an HWND, because PresentationSource.FromVisual returns null
        /// before that and AddHook would then throw.
        /// </summary>
        public void Registry(Window window, System.Action<string> openDocumentCallback) {
            AppHelper.Logger.Debug("Registry");
            this.openDocumentCallback = openDocumentCallback;
            var source = PresentationSource.FromVisual(window) as HwndSource;
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Only WM_COPYDATA carrying the marker value is handled; other messages are left
        /// unhandled. The file is read with Encoding.Default to match the writer, and it is deleted
        /// before the callback runs. If the file is missing, ReadAllText throws inside the hook.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == WM_COPYDATA) {
                CopyDataStruct mystr = (CopyDataStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));//接收其他进程传过来的数据
                if (mystr.dwData == 20130920) {
                    string filePath = GetOpenFilePath();
                    string txt = File.ReadAllText(filePath, Encoding.Default);
                    File.Delete(filePath);
                    openDocumentCallback(txt);
                    handled = true;
                }
            }
            return hwnd;
        }
        /// <summary>
        /// Both processes derive the same path from their own entry assembly location, so they meet
        /// at the same file only when launched from the same directory.
        /// </summary>
        static string GetOpenFilePath() {
            string exePath = System.Reflection.Assembly.GetEntryAssembly().Location;
            return Path.Combine(Path.GetDirectoryName(exePath), "open_file.txt");
        }
        /// <summary>
        /// Scans processes with the current process name, newest start time first, skipping the
        /// current process id.
        /// </summary>
        public static System.Diagnostics.Process FindPrevInstance() {
            AppHelper.Logger.Debug("FindPrevInstance called.");
            var cur = System.Diagnostics.Process.GetCurrentProcess();
            var all = System.Diagnostics.Process.GetProcessesByName(cur.ProcessName);
            string moduleFileName = System.Reflection.Assembly.GetEntryAssembly().Location.Replace("/", @"\");
            AppHelper.Logger.Debug("moduleFileName=" + moduleFileName);
            foreach (var process in all.OrderByDescending(x => x.StartTime)) {
                if (process.Id != cur.Id) {
                    if (moduleFileName == cur.MainModule.FileName) {
                        return process;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Accepts only exactly one argument after the executable path, and only when it names an
        /// existing file. In that case it returns the file's full path, otherwise null.
        /// </summary>
        public static string GetFilePathFromCommandLine() {
            var args = Environment.GetCommandLineArgs();
            if (args.Length != 2)
                return null;
            var fi = new FileInfo(args[1]);
            if (fi.Exists) {
                return fi.FullName;
            }
            return null;
        }
        //return false if app should be shutdown
        public static bool ProcessBeforeStartup() {
            AppHelper.Logger.Debug("ProcessBeforeStartup called.");
            string filePath = GetFilePathFromCommandLine();
            AppHelper.Logger.Debug("filePath=" + filePath);
            if (filePath == null)
                return true;
            var prevProcess = FileAssociationHelper.FindPrevInstance();
            if (prevProcess == null) {
                AppHelper.Logger.Debug("not found prev instance");
                return true;
            }
            string openFilePath = GetOpenFilePath();
            // The path is written before SendMessage because the receiver reads the file as soon
            // as it handles the message.
            File.WriteAllText(openFilePath, filePath, Encoding.Default);
            CopyDataStruct mystr;
            mystr.lpData = null;
            mystr.dwData = 20130920;
            mystr.cbData = 0;
            var res = SendMessage(prevProcess.MainWindowHandle, WM_COPYDATA, 0, ref mystr);
            return false;
        }

        //return false if app should be shutdown
        public static bool ProcessBeforeStartupForPad() {
            AppHelper.Logger.Debug("ProcessBeforeStartup called.");
            string filePath = GetFilePathFromCommandLine();
            AppHelper.Logger.Debug("filePath=" + filePath);
            if (filePath == null)
                return true;
            var prevProcessList = FindPrevInstances();
            System.Diagnostics.Process runningExptProcess = null;
            MetroCommand command = MetroCommandHelper.ParseMetroCommand(filePath);
            if (command == null)
            {
                return true;
            }
            if (command.Command == "SEE")
            {
                int processId = 0;
                var entityInfo = CommunicateWithMetroUIHelper.GetRunningExperInfo();
                string strPId = string.Empty;
                if (entityInfo != null && entityInfo.Count() == 2)
                {
                    strPId = entityInfo[0];
                }
                if (!string.IsNullOrEmpty(strPId) && int.TryParse(strPId, out processId))
                {
                    runningExptProcess = prevProcessList.Find(x => x.Id == processId);
                }
            }
            
            if (runningExptProcess == null)
            {
                if (prevProcessList.Count <= 5)
                {
                    AppHelper.Logger.Debug("not found prev instance");
                    return true;
                }
                runningExptProcess = prevProcessList.OrderBy(x => x.StartTime).ElementAt(0);
            }
            string openFilePath = GetOpenFilePath();
            File.WriteAllText(openFilePath, filePath, Encoding.Default);
            CopyDataStruct mystr;
            mystr.lpData = null;
            mystr.dwData = 20130920;
            mystr.cbData = 0;
            var res = SendMessage(runningExptProcess.MainWindowHandle, WM_COPYDATA, 0, ref mystr);
            return false;
        }
        /// <summary>
        /// Returns the processes that share the current process name. ProcessBeforeStartupForPad
        /// counts this list and searches it by id.
        /// </summary>
        public static List<System.Diagnostics.Process> FindPrevInstances()
        {
            AppHelper.Logger.Debug("FindPrevInstance called.");
            var cur = System.Diagnostics.Process.GetCurrentProcess();
            var all = System.Diagnostics.Process.GetProcessesByName(cur.ProcessName);
            string moduleFileName = System.Reflection.Assembly.GetEntryAssembly().Location.Replace("/", @"\");
            AppHelper.Logger.Debug("moduleFileName=" + moduleFileName);
            var result = all.ToList();
            result.Remove(cur);
            return result;
        }
    }
}
