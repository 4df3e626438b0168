/*
 * Builds the same engines and WinBridge as MainForm, all sharing one PrefsStore, EventsBus and
 * BillingClient. Emitted copies the bus's private pending list while holding the bus's own lock,
 * then parses each queued script call back into its string arguments. All filters those events by
 * type, and Wait polls until one of a type appears.
 */
using System.Reflection;
using System.Text.Json;
using StoryTalkWin.Services;
using Xunit;

namespace StoryTalkWin.Tests;

/// <summary>The engines and the bridge joined as MainForm joins them, without the window: events stay
/// queued in EventsBus (the page never says ready), where the tests read them.</summary>
public sealed class Rig
{
    public readonly PrefsStore Prefs = new();
    public readonly EventsBus Events = new();
    public readonly BillingClient Billing = new();
    public readonly TtsEngine Tts;
    public readonly LlmClient Llm;
    public readonly SttEngine Stt;
    public readonly VoicePack Pack;
    public readonly WinBridge Bridge;
    public volatile bool PackReady;

    public Rig(string mockKey = "")
    {
        Tts = new TtsEngine(Events, Prefs, Billing);
        Llm = new LlmClient(Events, Prefs);
        // The a => a() delegates run each handed action at once on the calling thread.
        Stt = new SttEngine(Events, Prefs, Billing, a => a());
        // Bridge is read when the callback runs, not here, so it can be assigned on the next line
        // as long as no pack state is reported during construction.
        Pack = new VoicePack(Prefs, (st, got, total, err) => Bridge!.VoicePackChanged(VoicePack.NameOf(st), got, total, err), a => a());
        Bridge = new WinBridge(Prefs, Events, Tts, Llm, Stt, Pack, mockKey);
        // On a ready pack, the handler prepares STT and reloads offline TTS voices before setting
        // PackReady, so a test that sees PackReady can check both engines.
        Bridge.OnVoicePackReady = () => { Stt.Prepare(); Tts.ReloadOffline(); PackReady = true; };
    }

    public void Send(string cmd, object? args = null) =>
        Bridge.Dispatch(JsonSerializer.Serialize(new { cmd, args = args ?? new { } }));

    /// <summary>Every event emitted so far as [type, a, b, c].</summary>
    public List<string[]> Emitted()
    {
        var f = typeof(EventsBus).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var l = typeof(EventsBus).GetField("_lock", BindingFlags.NonPublic | BindingFlags.Instance)!;
        List<string> js;
        lock (l.GetValue(Events)!) js = new List<string>((List<string>)f.GetValue(Events)!);
        return js.Select(s =>
        {
            // 10 is the length of "__ST_emit(". The text up to ")}catch" is the comma-separated
            // JSON argument list, which is wrapped in brackets so it parses as a string array.
            int from = s.IndexOf("__ST_emit(") + 10, to = s.LastIndexOf(")}catch");
            return JsonSerializer.Deserialize<string[]>("[" + s.Substring(from, to - from) + "]")!;
        }).ToList();
    }

    public List<string[]> All(string type) => Emitted().Where(e => e[0] == type).ToList();

    public string[] Wait(string type, int ms = 20000)
    {
        string[]? found = null;
        // The failure message lists every event seen, showing what arrived instead.
        Assert.True(TestEnv.WaitFor(() => (found = Emitted().FirstOrDefault(e => e[0] == type)) != null, ms), "no " + type + " event in " + string.Join(" ", Emitted().Select(e => string.Join("|", e))));
        return found!;
    }
}
