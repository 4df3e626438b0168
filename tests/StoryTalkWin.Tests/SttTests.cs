/*
 * Feeds SttEngine a generated tone through STORYTALK_MIC_WAV and a model file that is not in ggml
 * format, so a full hold-to-talk round ends in the model load error instead of text. The other
 * tests check three cases. A missing model fails at start. Rounds that are too short or silent
 * give NO_MATCH. stt.playLast writes the last recording to the WAV named by STORYTALK_SPEAKER_WAV.
 */
using NAudio.Wave;
using Xunit;

namespace StoryTalkWin.Tests;

public class SttTests : TestEnv
{
    private static string ModelsDir => Path.Combine(StoryTalkDir, "models");

    private static void PlaceholderModel()
    {
        Directory.CreateDirectory(ModelsDir);
        // The file has the model's name but not its format, so start succeeds and the failure
        // comes only at loading.
        File.WriteAllText(Path.Combine(ModelsDir, "ggml-tiny.en.bin"), "not a ggml model");
    }

    /// <summary>A 440 Hz tone at 16 kHz mono as the microphone's input.</summary>
    private static void ToneMicrophone(double seconds, float amplitude = 0.3f)
    {
        string wav = Path.Combine(DataDir, "mic.wav");
        using (var w = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1)))
            for (int i = 0; i < seconds * 16000; i++)
                w.WriteSample(amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 16000));
        // TestEnv clears this variable before each test, so only tests that call this helper get
        // the tone.
        Environment.SetEnvironmentVariable("STORYTALK_MIC_WAV", wav);
    }

    [Fact]
    public void HoldToTalkRoundReachesWhisperAndEndsInItsLoadError()
    {
        PlaceholderModel();
        ToneMicrophone(2);
        var rig = new Rig();
        rig.Send("stt.start", new { reqId = "r1" });
        Assert.Equal(new[] { "stt_ready", "r1", "", "" }, rig.Wait("stt_ready"));
        // 1.2 s of tone clears the 0.3 s minimum, so the round reaches decoding.
        Thread.Sleep(1200);
        // The 30 s cap's Stop, then the key's release while the clip is decoded.
        rig.Send("stt.stop");
        // A second stop arriving while the clip is decoded must not prevent the load error checked
        // below.
        rig.Send("stt.stop");
        Assert.Equal(new[] { "stt_error", "r1", "NO_ENGINE_RESPONSE", "语音模型加载失败（文件损坏或版本不符）" }, rig.Wait("stt_error"));
        Assert.Contains("error code=NO_ENGINE_RESPONSE msg=语音模型加载失败", File.ReadAllText(Path.Combine(StoryTalkDir, "stt_log.txt")));
    }

    [Fact]
    public void NoModelFailsAtStart()
    {
        var rig = new Rig();
        rig.Stt.Start("r1");
        var e = rig.Wait("stt_error", 1000);
        Assert.Equal("NO_ENGINE_RESPONSE", e[2]);
        Assert.StartsWith("语音模型未安装", e[3]);
        // A failed start must not also announce readiness.
        Assert.Empty(rig.All("stt_ready"));
    }

    [Fact]
    public void ShortOrSilentRoundsGiveNoMatch()
    {
        PlaceholderModel();
        var rig = new Rig();
        // Released at once: under 0.3 s of audio.
        ToneMicrophone(2);
        rig.Stt.Start("short");
        rig.Stt.Stop();
        Assert.Equal(new[] { "stt_error", "short", "NO_MATCH", "" }, rig.Wait("stt_error"));
        // A microphone that hears nothing.
        Environment.SetEnvironmentVariable("STORYTALK_MIC_WAV", null);
        rig.Stt.Start("silent");
        Thread.Sleep(800);
        rig.Stt.Stop();
        Assert.True(WaitFor(() => rig.All("stt_error").Count == 2));
        var e = rig.All("stt_error")[1];
        Assert.Equal("silent", e[1]);
        Assert.Equal("NO_MATCH", e[2]);
        Assert.StartsWith("麦克风没有收到声音", e[3]);
    }

    [Fact]
    public void ReplayPlaysTheLastRecordingToTheSpeaker()
    {
        PlaceholderModel();
        ToneMicrophone(3);
        string speaker = Path.Combine(DataDir, "speaker.wav");
        File.Delete(speaker);
        Environment.SetEnvironmentVariable("STORYTALK_SPEAKER_WAV", speaker);
        var rig = new Rig();
        rig.Stt.Start("r1");
        Thread.Sleep(1000);
        rig.Stt.Stop();
        rig.Wait("stt_error");
        rig.Send("stt.playLast");
        Thread.Sleep(1500);
        using var reader = new WaveFileReader(speaker);
        Assert.Equal(16000, reader.WaveFormat.SampleRate);
        // The recording (about 1 s of the tone) is played back whole, at its level.
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.8, 1.3);
        float peak = 0;
        float[]? frame;
        while ((frame = reader.ReadNextSampleFrame()) != null) peak = Math.Max(peak, Math.Abs(frame[0]));
        // A peak near the tone's 0.3 amplitude shows the playback is not rescaled.
        Assert.InRange(peak, 0.25f, 0.35f);
    }
}
