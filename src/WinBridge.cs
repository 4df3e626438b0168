/*
 * Connects the hosted page to the speech, recognition, chat, voice-pack and preference services,
 * and sends state back through the events bus. ShimJs gives the page window.ST, which posts {cmd,
 * args} over WebView2's message channel. Dispatch parses each raw message once and switches on cmd
 * to call a service. PushMirror sends the page's whole view state as one "mirror" event after
 * "ready", "setKey" or "setModel", and also whenever the TTS engine reports a change. Attach
 * supplies the WebView2 that OnUi uses to move those TTS-triggered pushes onto the UI thread.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using StoryTalkWin.Services;

namespace StoryTalkWin;

/// <summary>
/// 页面 → C# 的命令桥。页面经 window.ST.send(cmd, args) 投递 {cmd, args}，
/// Dispatch 按 cmd 调到各引擎；PushMirror 把页面要显示的状态整包推过去（事件 mirror）。
/// </summary>
public sealed class WinBridge
{
    private readonly PrefsStore _prefs;
    private readonly EventsBus _events;
    private readonly TtsEngine _tts;
    private readonly LlmClient _llm;
    private readonly SttEngine _stt;
    private readonly VoicePack _voicePack;
    /// <summary>
    /// Set by Attach. While it is null or has no handle yet, OnUi runs work on the calling thread.
    /// </summary>
    private WebView2? _web;
    // args 缺失或不是对象时，按空对象读。
    private static readonly JsonElement NoArgs = JsonDocument.Parse("{}").RootElement;

    /// <summary>
    /// Host hooks: OnExit runs for "exit", OnMicRequest for "mic", and OnVoicePackReady when
    /// VoicePackChanged gets state "ready". A hook that is not set is skipped.
    /// </summary>
    public Action? OnExit;
    public Action? OnMicRequest;
    public Action? OnVoicePackReady;

    public WinBridge(PrefsStore prefs, EventsBus events, TtsEngine tts, LlmClient llm, SttEngine stt, VoicePack voicePack, string mockKey)
    {
        _prefs = prefs; _events = events; _tts = tts; _llm = llm; _stt = stt; _voicePack = voicePack;
        // mock_key.txt 代替登录用户的 Key：偏好里没有 Key 时才用它。
        if (_prefs.ApiKey.Length == 0 && (mockKey ?? "").Trim().Length > 0) _prefs.Set("apiKey", mockKey!.Trim());
        // Kitten 加载完或音色重载后列表变了，重推一次镜像。
        _tts.OnChanged = () => OnUi(PushMirror);
    }

    public void Attach(WebView2 web) => _web = web;

    /// <summary>注入脚本：页面脚本运行之前给出 window.ST。</summary>
    public string ShimJs() =>
        "window.ST={send:function(cmd,args){window.chrome.webview.postMessage({cmd:cmd,args:args||{}});}};";

    /// <summary>
    /// The catch also drops a message that has no cmd or whose cmd is not a string, because
    /// GetProperty and GetString throw in those cases. A cmd the switch does not list does nothing.
    /// </summary>
    public void Dispatch(string webMessageAsJson)
    {
        string cmd;
        JsonElement a;
        try
        {
            using var doc = JsonDocument.Parse(webMessageAsJson ?? "");
            cmd = doc.RootElement.GetProperty("cmd").GetString() ?? "";
            // args is cloned because doc is disposed when the try block ends. A missing or
            // non-object args, such as 5, becomes NoArgs, so Str then gives "" and Num gives 0.
            a = doc.RootElement.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Object ? args.Clone() : NoArgs;
        }
        catch { return; } // 格式不对的消息直接丢弃

        switch (cmd)
        {
            case "ready": _events.MarkPageReady(); PushMirror(); break;
            case "tts.speak": _tts.Speak(Str(a, "text")); break;
            case "tts.stop": _tts.Stop(); break;
            case "tts.voice": _tts.SetVoiceName(Str(a, "name")); _prefs.Set("voice", Str(a, "name")); break;
            // A missing value sets the rate to 0 and stores "0". Invariant culture stores 1.5 as
            // "1.5" even under a comma-decimal locale.
            case "tts.rate": _tts.SetRate(Num(a, "value")); _prefs.Set("rate", Num(a, "value").ToString(CultureInfo.InvariantCulture)); break;
            case "tts.pitch": _tts.SetPitch(Num(a, "value")); _prefs.Set("pitch", Num(a, "value").ToString(CultureInfo.InvariantCulture)); break;
            case "tts.engine": _tts.SetEngine(Str(a, "id")); break;
            // The same token goes to both the TTS and the STT engine.
            case "token": _tts.SetAuthToken(Str(a, "token")); _stt.SetDoubaoToken(Str(a, "token")); break;
            case "stt.start": _stt.Start(Str(a, "reqId")); break;
            case "stt.stop": _stt.Stop(); break;
            case "stt.playLast": _stt.PlayLast(); break;
            case "stt.stopPlay": _stt.StopPlay(); break;
            case "stt.engine": _stt.SetEngine(Str(a, "id")); break;
            // Only a JSON true turns debug on. false, the string "true", or a missing on all turn
            // it off.
            case "stt.debug": _stt.SetDebug(a.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True); break;
            // messages is passed on as raw JSON text whatever its kind, and as "" when it is
            // missing.
            case "llm.chatStream": _llm.ChatStream(Str(a, "reqId"), Raw(a, "messages")); break;
            case "llm.chatOnce": _llm.ChatOnce(Str(a, "reqId"), Raw(a, "messages")); break;
            case "llm.test": _llm.TestConnection(Str(a, "reqId"), Str(a, "key"), Str(a, "model")); break;
            case "llm.abort": _llm.Abort(Str(a, "reqId")); break;
            case "setKey": _prefs.Set("apiKey", Str(a, "value").Trim()); PushMirror(); break;
            case "setModel": _prefs.Set("model", Str(a, "value").Trim()); PushMirror(); break;
            case "pack.start": _voicePack.Start(); break;
            case "pack.cancel": _voicePack.Cancel(); break;
            case "mic": OnMicRequest?.Invoke(); break;
            case "exit": OnExit?.Invoke(); break;
        }
    }

    /// <summary>把页面要显示的状态整包推过去：音色、引擎、识别、语音包、偏好（Key 打码）。</summary>
    public void PushMirror()
    {
        _voicePack.RefreshFromDisk();
        var prefs = _prefs.Snapshot();
        // The entry is replaced only when the snapshot has an apiKey, and then with Js.MaskKey of
        // the stored key, not its raw value.
        if (prefs.ContainsKey("apiKey")) prefs["apiKey"] = Js.MaskKey(_prefs.ApiKey);
        // VoicesJson is parsed and cloned so the voices are serialized as JSON rather than as an
        // escaped string, and so the data outlives the disposed document.
        using var voices = JsonDocument.Parse(_tts.VoicesJson);
        var mirror = new Dictionary<string, object>
        {
            ["voices"] = voices.RootElement.Clone(),
            ["engine"] = _tts.EngineName,
            ["voice"] = _tts.CurrentVoiceName,
            ["ttsReady"] = _tts.IsReady,
            ["sttAvailable"] = _stt.IsAvailable,
            ["pack"] = _voicePack.Mirror(),
            ["prefs"] = prefs,
        };
        _events.Emit("mirror", JsonSerializer.Serialize(mirror));
    }

    /// <summary>
    /// got and total go out as one string, so 300 and 1000 give "300/1000". A null err is sent as
    /// "".
    /// </summary>
    public void VoicePackChanged(string state, long got, long total, string err)
    {
        _events.Emit("voice_pack", state, got + "/" + total, err ?? "");
        if (state == "ready") OnVoicePackReady?.Invoke();
    }

    /// <summary>
    /// With a handle, BeginInvoke queues a on the UI thread and returns without waiting. Without
    /// one, a runs at once on the calling thread.
    /// </summary>
    private void OnUi(Action a)
    {
        var w = _web;
        if (w != null && w.IsHandleCreated) w.BeginInvoke(a);
        else a();
    }

    /// <summary>
    /// A value that is not a string, such as 3, reads as "".
    /// </summary>
    private static string Str(JsonElement a, string name) =>
        a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing or non-numeric value reads as 0f.
    /// </summary>
    private static float Num(JsonElement a, string name) =>
        a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;

    private static string Raw(JsonElement a, string name) => a.TryGetProperty(name, out var v) ? v.GetRawText() : "";
}
