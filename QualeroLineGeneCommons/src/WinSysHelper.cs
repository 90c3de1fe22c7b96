/*
 * Keeps Windows from going to sleep while the program runs and lets it sleep again later. Both
 * methods call SetThreadExecutionState only when the platform is Win32NT and do nothing on other
 * systems.
 */
namespace Qualero.LineGene.Commons
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// 运行中阻止系统休眠 (Windows 的执行状态); 其他系统上不做什么.
    /// </summary>
    public static class WinSysHelper
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        public static void DisableSystemSleep()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        public static void RestoreSystemSleepState()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
