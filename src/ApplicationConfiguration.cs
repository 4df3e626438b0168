/*
 * Enables visual styles and GDI text rendering as defaults; the second call throws once any window
 * exists.
 */
namespace StoryTalkWin;

/// <summary>Program.Main 启动窗口前的 WinForms 全局设置。</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
