using Microsoft.Web.WebView2.WinForms;

namespace StoryTalkWin;

/// <summary>
/// C# → 页面 的事件总线。页面侧将其挂到 window.__ST_emit。
///
/// 页面的 __ST_emit 挂好之前发出的事件不能丢，所以先进缓冲队列。
/// MarkPageReady 时排空队列；未就绪阶段的事件进队列；已就绪阶段直接 ExecuteScriptAsync。
/// </summary>
public sealed class EventsBus
{
    private readonly object _lock = new();
    private readonly List<string> _pending = new();
    private WebView2? _web;
    private bool _pageReady;

    public const string TtsReady = "tts_ready";
    public const string TtsStart = "tts_start";
    public const string TtsDone = "tts_done";
    public const string TtsError = "tts_error";

    public void Attach(WebView2 web)
    {
        lock (_lock) _web = web;
    }

    public void Emit(string type, string a = "", string b = "", string c = "")
    {
        // Arguments pass through Js.Q, and the try/catch keeps a missing or throwing __ST_emit
        // from becoming a page script error.
        string js = "try{window.__ST_emit(" + Js.Q(type) + "," + Js.Q(a) + "," + Js.Q(b) + "," + Js.Q(c) + ")}catch(e){}";
        bool ready;
        lock (_lock)
        {
            ready = _pageReady;
            // Queued scripts keep their emit order, and MarkPageReady sends them in that order.
            // Checked and queued under one lock, so a drain cannot run in between.
            if (!ready) _pending.Add(js);
        }
        if (!ready) return;
        Push(js);
    }

    public void MarkPageReady()
    {
        List<string> drain;
        lock (_lock)
        {
            _pageReady = true;
            drain = new List<string>(_pending);
            _pending.Clear();
        }
        foreach (string js in drain)
            Push(js);
    }

    private void Push(string js)
    {
        WebView2? w;
        lock (_lock) w = _web;
        if (w == null) return;
        try
        {
            var ctl = (Control)w;
            // ExecuteScriptAsync has to run on the UI thread, so calls from other threads are
            // marshalled with BeginInvoke.
            if (ctl.IsHandleCreated && !ctl.InvokeRequired)
                w.CoreWebView2?.ExecuteScriptAsync(js);
            else if (ctl.IsHandleCreated)
                ctl.BeginInvoke(new Action(() => { try { w.CoreWebView2?.ExecuteScriptAsync(js); } catch { } }));
            // handle 未创建时丢弃
        }
        catch { }
    }
}
