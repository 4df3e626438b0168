/*
 * Drives WinBridge through Rig to check three things. Preferences chosen in the page are saved to
 * prefs.json, are picked up again by a fresh TtsEngine, and reach the mirror event with the key
 * masked. A voice pack is fetched over loopback, checked against its manifest and unpacked into
 * the models folder. ServePack builds the zip in memory and answers a single request, so each test
 * that uses it downloads exactly once.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using StoryTalkWin.Services;
using Xunit;

namespace StoryTalkWin.Tests;

public class BridgeTests : TestEnv
{
    private static string PrefsFile => Path.Combine(StoryTalkDir, "prefs.json");
    private static string ModelsDir => Path.Combine(StoryTalkDir, "models");

    [Fact]
    public void PreferencesChosenInThePageAreSavedAndChosenAgain()
    {
        Directory.CreateDirectory(StoryTalkDir);
        // The stale rbook_pos entry is seeded so the next assertion can show that loading prefs
        // drops it.
        File.WriteAllText(PrefsFile, "{\"rbook_pos\":\"12\",\"model\":\"deepseek-chat\"}");
        var rig = new Rig("sk-mock-user-key-1234");
        Assert.DoesNotContain("rbook", File.ReadAllText(PrefsFile));
        Assert.Equal("sk-mock-user-key-1234", rig.Prefs.ApiKey);

        rig.Send("tts.voice", new { name = "n:2" });
        rig.Send("tts.rate", new { value = 1.5 });
        rig.Send("setModel", new { value = "deepseek-reasoner" });
        // A line that is not JSON is dispatched before the save check, so it must neither throw
        // nor undo the values already saved.
        rig.Bridge.Dispatch("not json");
        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsFile))!;
        Assert.Equal("n:2", saved["voice"]);
        Assert.Equal("1.5", saved["rate"]);
        Assert.Equal("deepseek-reasoner", saved["model"]);

        string chosen = rig.Tts.CurrentVoiceName;
        // A new engine reading the same prefs file must land on the voice the page picked.
        var again = new TtsEngine(new EventsBus(), new PrefsStore(), new BillingClient());
        Assert.Equal(chosen, again.CurrentVoiceName);

        // The mirror carries the saved prefs with the key masked.
        rig.Bridge.PushMirror();
        using var mirror = JsonDocument.Parse(rig.All("mirror").Last()[1]);
        // Masking keeps the first five and last four characters around an ellipsis:
        // sk-mock-user-key-1234 becomes sk-mo…1234.
        Assert.Equal("sk-mo…1234", mirror.RootElement.GetProperty("prefs").GetProperty("apiKey").GetString());
        Assert.Equal(chosen, mirror.RootElement.GetProperty("voice").GetString());
    }

    /// <summary>Serves one zip on loopback and names it in voice_pack_url.</summary>
    private static HttpListener ServePack(Rig rig, int manifestBytes)
    {
        byte[] model = Encoding.ASCII.GetBytes(new string('m', 300_000));
        var ms = new MemoryStream();
        // The archive is created with leaveOpen true, so ms is still readable after disposing the
        // zip writes its central directory.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data, 0, data.Length); }
            Add("ggml-tiny.en.bin", model);
            Add("extra/notes.txt", Encoding.ASCII.GetBytes("notes"));
            // manifestBytes becomes the expected size of the model entry: 300_000 matches the
            // 300,000-byte entry, and any other number makes the size check fail.
            Add("manifest.json", Encoding.ASCII.GetBytes("{\"files\":[{\"path\":\"ggml-tiny.en.bin\",\"bytes\":" + manifestBytes + "},{\"path\":\"extra/notes.txt\",\"bytes\":5}]}"));
        }
        byte[] body = ms.ToArray();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18788/");
        listener.Start();
        // Only one GetContextAsync is awaited, so the listener serves a single download and then
        // stops answering.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        });
        rig.Prefs.Set("voice_pack_url", "http://127.0.0.1:18788/voice-pack-v1.zip");
        return listener;
    }

    [Fact]
    public void VoicePackDownloadsAndInstallsIntoModels()
    {
        var rig = new Rig();
        using var server = ServePack(rig, 300_000);
        rig.Send("pack.start");
        Assert.True(WaitFor(() => rig.PackReady, 30000), "OnVoicePackReady never fired");
        var states = rig.All("voice_pack").Select(e => e[1]).Distinct().ToList();
        // Distinct keeps first-seen order, so this requires the states to arrive in exactly this
        // order with no other state among them.
        Assert.Equal(new[] { "downloading", "installing", "ready" }, states);
        Assert.Equal(300_000, new FileInfo(Path.Combine(ModelsDir, "ggml-tiny.en.bin")).Length);
        Assert.Equal("notes", File.ReadAllText(Path.Combine(ModelsDir, "extra", "notes.txt")));
        // manifest.json is used for checking and is not installed with the pack.
        Assert.False(File.Exists(Path.Combine(ModelsDir, "manifest.json")));
        Assert.True(rig.Stt.IsAvailable);
        // TTS reloaded its offline voices and kept the Piper voice first.
        Assert.Equal("小蓝 · 神经女声（推荐）", rig.Tts.CurrentVoiceName);
    }

    [Fact]
    public void VoicePackWithAWrongSizeEndsInErrorAndLeavesModelsAlone()
    {
        var rig = new Rig();
        using var server = ServePack(rig, 123);
        rig.Send("pack.start");
        Assert.True(WaitFor(() => rig.All("voice_pack").Any(e => e[1] == "error"), 30000));
        Assert.Contains("语音包不完整（ggml-tiny.en.bin 应为 123 字节，实际 300000）", rig.All("voice_pack").Last()[3]);
        Assert.False(rig.PackReady);
        // A size mismatch must leave the models folder missing or empty, so no partial install
        // remains.
        Assert.False(Directory.Exists(ModelsDir) && Directory.GetFileSystemEntries(ModelsDir).Length > 0);
    }
}
