/*
 * Checks TtsEngine by reading what it writes to the WAV named in STORYTALK_SPEAKER_WAV; the
 * constructor deletes that file and sets the variable before each test. The tests cover speaking
 * and stopping, voice choice by index, by label and with unknown names, and routing when the
 * Kitten folder holds unloadable files. They also cover rate as Piper's speed, including under a
 * decimal-comma culture. SpokenSeconds fails when the file holds only silence and otherwise
 * returns its length.
 */
using System.Text.Json;
using NAudio.Wave;
using StoryTalkWin.Services;
using Xunit;

namespace StoryTalkWin.Tests;

public class TtsTests : TestEnv
{
    private static readonly string Speaker = Path.Combine(DataDir, "speaker.wav");

    public TtsTests()
    {
        // Deleting first means any later read sees only this test's output.
        File.Delete(Speaker);
        Environment.SetEnvironmentVariable("STORYTALK_SPEAKER_WAV", Speaker);
    }

    private static double SpokenSeconds()
    {
        using var reader = new WaveFileReader(Speaker);
        float peak = 0;
        float[]? frame;
        while ((frame = reader.ReadNextSampleFrame()) != null) peak = Math.Max(peak, Math.Abs(frame[0]));
        Assert.True(peak > 0.05f, "the speaker got only silence");
        return reader.TotalTime.TotalSeconds;
    }

    private static string[] Labels(TtsEngine tts) =>
        JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(tts.VoicesJson)!.Select(v => v["label"].GetString()!).ToArray();

    private static string TtsLog() => File.ReadAllText(Path.Combine(StoryTalkDir, "tts_log.txt"));

    [Fact]
    public void ReadAloudSpeaksToTheSpeakerAndStops()
    {
        var rig = new Rig();
        rig.Send("tts.speak", new { text = "Good morning. How are you today?" });
        // The second field names the route, here win.
        Assert.Equal("win", rig.Wait("tts_start")[1]);
        Assert.Equal("win", rig.Wait("tts_done")[1]);
        Assert.True(SpokenSeconds() > 1);

        rig.Send("tts.speak", new { text = "This sentence is long enough to be stopped before it has been read to the end." });
        rig.Wait("tts_start");
        // Waits for the second start, so the stop interrupts speech in progress rather than
        // arriving before it begins.
        Assert.True(WaitFor(() => rig.All("tts_start").Count == 2));
        rig.Send("tts.stop");
        // Stop must emit stopped right away, since this reads the events without waiting.
        Assert.Equal("stopped", rig.All("tts_done").Last()[1]);
        Thread.Sleep(500);
        // No further done arrives after the stop, so exactly two remain.
        Assert.Equal(2, rig.All("tts_done").Count);
    }

    [Fact]
    public void VoiceIsChosenByIndexOrLabelAndUnknownNamesKeepOrResetIt()
    {
        var rig = new Rig();
        string[] labels = Labels(rig.Tts);
        Assert.Equal("小蓝 · 神经女声（推荐）", labels[0]);
        Assert.Contains("English_(America)", labels);
        rig.Tts.SetVoiceName("n:2");
        Assert.Equal(labels[2], rig.Tts.CurrentVoiceName);
        rig.Tts.SetVoiceName("English_(America)");
        Assert.Equal("English_(America)", rig.Tts.CurrentVoiceName);
        rig.Tts.SetVoiceName("no such voice");
        // An unknown label and an out-of-range index both keep the current voice.
        rig.Tts.SetVoiceName("n:99");
        Assert.Equal("English_(America)", rig.Tts.CurrentVoiceName);

        rig.Prefs.Set("voice", "no such voice");
        // A saved name that matches no voice resets a new engine to the first label.
        Assert.Equal(labels[0], new TtsEngine(rig.Events, rig.Prefs, rig.Billing).CurrentVoiceName);
    }

    [Fact]
    public void RouteFollowsTheVoiceAndAKittenFolderOfPlaceholdersFallsBack()
    {
        string kitten = Path.Combine(StoryTalkDir, "models", "tts", "kitten");
        Directory.CreateDirectory(Path.Combine(kitten, "espeak-ng-data"));
        // The files have the right names but are not real model data, so loading Kitten fails.
        foreach (string f in new[] { "model.fp32.onnx", "voices.bin", "tokens.txt" }) File.WriteAllText(Path.Combine(kitten, f), "placeholder");
        var rig = new Rig();
        // The load result is awaited in the log, not assumed at construction.
        Assert.True(WaitFor(() => File.Exists(Path.Combine(StoryTalkDir, "tts_log.txt")) && TtsLog().Contains("kitten 加载失败")));
        Assert.StartsWith("本地神经语音", rig.Tts.EngineName);

        rig.Tts.Speak("   ");
        // Blank text ends at once with a done event whose fields are all empty.
        Assert.Equal(new[] { "tts_done", "", "", "" }, rig.Wait("tts_done"));

        // The Kitten voice listed first cannot be loaded: Windows speech reads it.
        rig.Tts.Speak("Kitten did not load.");
        Assert.True(WaitFor(() => rig.All("tts_done").Count == 2));
        Assert.Equal("win", rig.All("tts_done")[1][1]);
        Assert.Contains("speak sapi kittenReady=False", TtsLog());

        rig.Tts.SetVoiceName("小蓝 · 神经女声（推荐）");
        rig.Tts.Speak("Then Piper.");
        Assert.True(WaitFor(() => rig.All("tts_done").Count == 3));
        Assert.Contains("speak piper", TtsLog());
    }

    [Fact]
    public void RateSetsPipersLengthScale()
    {
        var rig = new Rig();
        rig.Send("tts.rate", new { value = 2.0 });
        rig.Tts.Speak("One two three four five six seven eight.");
        rig.Wait("tts_done");
        double fast = SpokenSeconds();
        File.Delete(Speaker);
        rig.Send("tts.rate", new { value = 0.5 });
        rig.Tts.Speak("One two three four five six seven eight.");
        Assert.True(WaitFor(() => rig.All("tts_done").Count == 2, 30000));
        // 0.5 against 2.0 is a fourfold change in speed; requiring only more than three times the
        // length leaves room for pauses and fixed overhead.
        Assert.True(SpokenSeconds() > 3 * fast);

        // Saved and read back under a locale with a decimal comma, the rate stays the same.
        File.Delete(Speaker);
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE formats 0.5 as 0,5, so a rate saved or parsed with the current culture would read
        // back as a different value and the length check would fail.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            rig.Send("tts.rate", new { value = 0.5 });
            var again = new TtsEngine(rig.Events, rig.Prefs, rig.Billing);
            again.Speak("One two three four five six seven eight.");
            Assert.True(WaitFor(() => rig.All("tts_done").Count == 3, 30000));
            Assert.True(SpokenSeconds() > 3 * fast);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}
