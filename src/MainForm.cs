/*
 * Builds the main window around a WebView2 control and wires the speech, language-model and
 * billing services to the page through the bridge and the event bus. The constructor creates the
 * services and attaches both bus and bridge to the control, then leaves real startup to the Load
 * event. BootAsync prepares recognition, creates the WebView2 environment in the per-user data
 * folder, and installs the shim and message handlers. Only after that does it start the local
 * server, whose ready callback navigates to the start page. Any startup failure shows a message
 * box and exits.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using StoryTalkWin.Services;

namespace StoryTalkWin;

/// <summary>
/// 窗口由 WebView2 整个占据，界面来自内置的 www/index.html。
/// </summary>
public sealed class MainForm : Form
{
    private readonly WebView2 _web = new WebView2();
    private readonly PrefsStore _prefs = new PrefsStore();
    private readonly EventsBus _events = new EventsBus();
    private readonly TtsEngine _tts;
    private readonly LlmClient _llm;
    private readonly SttEngine _stt;
    private readonly VoicePack _voicePack;
    private readonly WinBridge _bridge;
    private readonly BillingClient _billing = new BillingClient();
    private LocalOriginServer? _server;
    public MainForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "轻松口语 v" + (System.Reflection.Assembly.GetEntryAssembly()!.GetName().Version?.ToString(3) ?? "");
        MinimumSize = new Size(380, 640);
        ClientSize = new Size(500, 940);
        StartPosition = FormStartPosition.CenterScreen;

        _tts = new TtsEngine(_events, _prefs, _billing);
        _llm = new LlmClient(_events, _prefs);
        _stt = new SttEngine(_events, _prefs, _billing, a => BeginInvoke(a));
        // Voice pack progress is forwarded to the bridge, with the state turned into its name by
        // VoicePack.NameOf.
        _voicePack = new VoicePack(_prefs, (st, got, total, err) => _bridge.VoicePackChanged(VoicePack.NameOf(st), got, total, err), a => BeginInvoke(a));
        _bridge = new WinBridge(_prefs, _events, _tts, _llm, _stt, _voicePack, LoadMockKey());
        _bridge.OnExit = RequestExit;
        _bridge.OnMicRequest = RequestMic;
        // When the voice pack reports ready, recognition is prepared again and the offline voice
        // is reloaded.
        _bridge.OnVoicePackReady = () => { _stt.Prepare(); _tts.ReloadOffline(); };

        Controls.Add(_web);
        _web.Dock = DockStyle.Fill;
        _events.Attach(_web);
        _bridge.Attach(_web);

        Load += async (_, _) => await BootAsync();
        FormClosing += (_, e) =>
        {
            // 退出前把计费记录提交完，最多等 3 秒
            Task.Run(() =>
            {
                // Errors are swallowed so closing is never stopped by an exception; Wait(3000)
                // limits the delay but does not cancel the flush.
                try { _tts.FlushBilling(); } catch { }
            }).Wait(3000);
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 只收缩、移动窗口，使其不超出当前屏幕的工作区。
        try
        {
            var wa = Screen.FromControl(this).WorkingArea;
            // Height is clamped first so the Top adjustment can fit the whole window; for example,
            // Height 980 on a 900-tall work area starting at 0 becomes 900, and Top becomes max(0,
            // 900-900) = 0.
            if (Height > wa.Height) Height = wa.Height;
            if (Top + Height > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
            if (Left + Width > wa.Right) Left = Math.Max(wa.Left, wa.Right - Width);
        }
        catch { }
    }

    private async Task BootAsync()
    {
        _stt.Prepare();
        string www = Path.Combine(AppContext.BaseDirectory, "www");
        if (!File.Exists(Path.Combine(www, "index.html"))) { Fatal("找不到内置前端资源 www\\，请重新构建程序包"); return; }

        try
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk", "WebView2");
            // 旧构建把 UserDataFolder 放在可执行文件目录下；首次启动时迁到用户数据目录。
            string legacyDir = Path.Combine(AppContext.BaseDirectory, "StoryTalkWin.exe.WebView2");
            // The move is tried only when the new folder does not exist yet; if it fails, the
            // error is ignored and an empty folder is created instead.
            if (!Directory.Exists(dataDir) && Directory.Exists(legacyDir))
            {
                try { Directory.Move(legacyDir, dataDir); } catch { }
            }
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            Fatal("WebView2 运行时未安装。\n\n请安装「Microsoft Edge WebView2 运行时」后重试。\n（https://developer.microsoft.com/microsoft-edge/webview2/）\n\n" + ex.Message);
            return;
        }

        CoreWebView2 core = _web.CoreWebView2;
        // 注入脚本：在页面脚本运行之前执行
        await core.AddScriptToExecuteOnDocumentCreatedAsync(_bridge.ShimJs());
        core.WebMessageReceived += (_, e) => _bridge.Dispatch(e.WebMessageAsJson);
        core.NewWindowRequested += (s, e) => { e.Handled = true; try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { } };
        core.DocumentTitleChanged += (_, _) => { };
        core.NavigationCompleted += (_, _) => _bridge.PushMirror();

        _server = new LocalOriginServer(www);
        _server.OnReady = () => BeginInvoke(new Action(() =>
        {
            // The Unix-seconds query string makes each launch request a different URL.
            try { _web.CoreWebView2.Navigate(LocalOriginServer.StartUrl + "?t=" + DateTimeOffset.Now.ToUnixTimeSeconds()); }
            catch (Exception ex) { Fatal("页面加载失败：" + ex.Message); }
        }));
        _server.OnFailure = (msg) => Fatal(msg);
        _server.Start();
    }

    /// <summary>发一条事件通知页面麦克风可用。</summary>
    private void RequestMic() => _events.Emit("mic_granted");

    private void RequestExit()
    {
        if (MessageBox.Show(this, "未完成的练习不会保存。", "退出轻松口语？", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            Application.Exit();
    }

    /// <summary>
    /// Called from BootAsync and from the server's failure callback; it blocks on the message box
    /// and then asks the message loop to end.
    /// </summary>
    private static void Fatal(string msg)
    {
        MessageBox.Show(msg, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Application.Exit();
    }

    private static string LoadMockKey()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "mock_key.txt");
            // A missing or unreadable file yields an empty key, which is passed to the bridge as
            // is.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch { return ""; }
    }
}
