/*
 * Runs the app as a single instance: the process that creates the named mutex runs MainForm, and
 * any later one tries to bring the running window forward and then exits.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace StoryTalkWin;

internal static class Program
{
    private const string MutexName = @"StoryTalkWin.SingleInstance.8443";
    private const string ProcName = "StoryTalkWin";

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

    [STAThread]
    private static void Main()
    {
        // The mutex is held through using for the whole of Main, so the name stays owned until the
        // window closes.
        using var mutex = new Mutex(true, MutexName, out bool firstInstance);
        if (!firstInstance) { ActivateExisting(); return; }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

    /// <summary>再开一个只会撞上已占用的端口（弹"打不开"的报错框很难理解），
    /// 所以静默切到第一个实例并退出。切不到（极少数）就给一段说清楚的话。</summary>
    private static void ActivateExisting()
    {
        try
        {
            // Among processes with this name, the current one is skipped, and so is any without a
            // main window; the first match that has one is restored and focused.
            foreach (Process p in Process.GetProcessesByName(ProcName))
            {
                using (p)
                {
                    if (p.Id == Environment.ProcessId) continue;
                    IntPtr h = p.MainWindowHandle;
                    if (h == IntPtr.Zero) continue; // 该进程还没有主窗口
                    if (IsIconic(h)) ShowWindow(h, 9);         // 先取消最小化
                    SetForegroundWindow(h);
                    return;
                }
            }
        }
        catch { }
        MessageBox.Show(
            "轻松口语已经在运行了，请勿重复打开。\n\n"
            + "如果找不到它的窗口，请按 Ctrl+Shift+Esc 打开任务管理器，\n"
            + "找到并结束「StoryTalkWin」进程，再重新打开。",
            "轻松口语", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
