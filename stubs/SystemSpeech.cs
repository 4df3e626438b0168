// Stand-in for Windows speech (SAPI, System.Speech.Synthesis), which Mono and these machines lack.
// It hands on to Debian's espeak-ng: its own English voices are the installed voices, Rate maps onto
// espeak-ng's speed, and the speech is played through the speaker stand-in (NAudio WaveOutEvent).
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using NAudio.Wave;

namespace System.Speech.Synthesis;

public enum VoiceGender { NotSet, Male, Female, Neutral }

public sealed class VoiceInfo
{
    internal VoiceInfo(string name, CultureInfo culture, VoiceGender gender, string espeakVoice)
    {
        Name = name; Culture = culture; Gender = gender; EspeakVoice = espeakVoice;
    }

    public string Name { get; }
    public CultureInfo Culture { get; }
    public VoiceGender Gender { get; }
    internal string EspeakVoice { get; }
}

public sealed class InstalledVoice
{
    internal InstalledVoice(VoiceInfo info) => VoiceInfo = info;
    /// <summary>
    /// Always true and read-only here, whereas SAPI lets Enabled be set.
    /// </summary>
    public bool Enabled => true;
    public VoiceInfo VoiceInfo { get; }
}

public class Prompt
{
    public Prompt(string textToSpeak) => Text = textToSpeak;
    internal string Text { get; }
}

public class SpeakStartedEventArgs : EventArgs { }

public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
{
    internal SpeakCompletedEventArgs(bool cancelled) : base(null, cancelled, null) { }
}

public sealed class SpeechSynthesizer : IDisposable
{
    private readonly object _speakLock = new();
    private CancellationTokenSource _cancel = new();
    private VoiceInfo? _voice;

    /// <summary>
    /// Any value is accepted, unlike SAPI, which throws outside -10 to 10. SpeakAsync turns 0 into
    /// espeak-ng speed 175. 10 would give 525 and is cut to 450, and -10 gives about 58 and is
    /// raised to 80.
    /// </summary>
    public int Rate { get; set; }
    public event EventHandler<SpeakStartedEventArgs>? SpeakStarted;
    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    /// <summary>espeak-ng's own English voices (the mbrola ones need voice data that is not installed).</summary>
    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
    {
        var list = new List<InstalledVoice>();
        string[] lines = Run("--voices=en", null).Split('\n');
        foreach (string line in lines.Skip(1))
        {
            string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 5 || !f[4].StartsWith("gmw/")) continue;
            CultureInfo culture;
            try { culture = CultureInfo.GetCultureInfo(string.Join("-", f[1].Split('-').Take(2))); }
            catch { culture = CultureInfo.GetCultureInfo("en"); }
            var gender = f[2].EndsWith("F") ? VoiceGender.Female : f[2].EndsWith("M") ? VoiceGender.Male : VoiceGender.NotSet;
            list.Add(new InstalledVoice(new VoiceInfo(f[3], culture, gender, f[1])));
        }
        return list.AsReadOnly();
    }

    public void SelectVoice(string name)
    {
        _voice = GetInstalledVoices().FirstOrDefault(v => v.VoiceInfo.Name == name)?.VoiceInfo
            ?? throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.");
    }

    public Prompt SpeakAsync(Prompt prompt)
    {
        CancellationToken ct = _cancel.Token;
        string voice = _voice?.EspeakVoice ?? "en-us";
        int speed = (int)Math.Max(80, Math.Min(450, 175 * Math.Pow(3, Rate / 10.0)));
        Task.Run(() =>
        {
            // Prompts are spoken one after another, as SAPI queues them.
            lock (_speakLock)
            {
                string wav = Path.GetTempFileName();
                try
                {
                    if (!ct.IsCancellationRequested)
                    {
                        Run($"-v {voice} -s {speed} -w \"{wav}\" --stdin", prompt.Text);
                        SpeakStarted?.Invoke(this, new SpeakStartedEventArgs());
                        using var reader = new WaveFileReader(wav);
                        using var wo = new WaveOutEvent();
                        wo.Init(reader);
                        wo.Play();
                        while (wo.PlaybackState == PlaybackState.Playing && !ct.IsCancellationRequested) Thread.Sleep(20);
                    }
                }
                catch { }
                finally { try { File.Delete(wav); } catch { } }
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(ct.IsCancellationRequested));
            }
        });
        return prompt;
    }

    public void SpeakAsyncCancelAll()
    {
        var old = _cancel;
        _cancel = new CancellationTokenSource();
        old.Cancel();
    }

    public void Dispose() => SpeakAsyncCancelAll();

    private static string Run(string args, string? stdin)
    {
        var psi = new ProcessStartInfo("espeak-ng", args)
        {
            UseShellExecute = false, RedirectStandardInput = stdin != null, RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        using var p = Process.Start(psi)!;
        if (stdin != null)
        {
            using (var w = new StreamWriter(p.StandardInput.BaseStream, new System.Text.UTF8Encoding(false))) w.Write(stdin);
        }
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
