// Stand-ins for NAudio's winmm sound devices, which need Windows' winmm.dll and a sound card.
// WaveInEvent (microphone) reads 16-bit mono PCM from the WAV file named by STORYTALK_MIC_WAV
// (silence when unset or past its end); WaveOutEvent (speaker) appends what it plays to the WAV
// file named by STORYTALK_SPEAKER_WAV (discarded when unset). Both run at the pace of real time.
using System.Diagnostics;
using System.Text;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    private volatile bool _recording;

    /// <summary>
    /// DeviceNumber is stored but ignored here, whereas NAudio opens the input device it names.
    /// </summary>
    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_recording) throw new InvalidOperationException("Already recording");
        _recording = true;
        new Thread(Capture) { IsBackground = true }.Start();
    }

    public void StopRecording() => _recording = false;

    public void Dispose() => _recording = false;

    private void Capture()
    {
        Exception? error = null;
        try
        {
            string? path = Environment.GetEnvironmentVariable("STORYTALK_MIC_WAV");
            using var reader = string.IsNullOrEmpty(path) ? null : new WaveFileReader(path);
            int bytes = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
            var clock = Stopwatch.StartNew();
            for (long n = 1; _recording; n++)
            {
                long wait = n * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                if (!_recording) break;
                var buf = new byte[bytes];
                if (reader != null) reader.Read(buf, 0, bytes);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buf, bytes));
            }
        }
        catch (Exception e) { error = e; }
        _recording = false;
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}

public class WaveOutEvent : IDisposable
{
    private static readonly object SpeakerLock = new();
    private IWaveProvider? _source;
    private volatile bool _playing;
    private Thread? _thread;

    public PlaybackState PlaybackState => _playing ? PlaybackState.Playing : PlaybackState.Stopped;

    public void Init(IWaveProvider provider) => _source = provider;

    public void Play()
    {
        if (_playing || _source == null) return;
        _playing = true;
        _thread = new Thread(Render) { IsBackground = true };
        _thread.Start();
    }

    public void Stop()
    {
        _playing = false;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(1000);
    }

    public void Dispose() => Stop();

    private void Render()
    {
        try
        {
            var fmt = _source!.WaveFormat;
            int bytes = fmt.AverageBytesPerSecond / 10;
            bytes -= bytes % fmt.BlockAlign;
            var buf = new byte[bytes];
            var clock = Stopwatch.StartNew();
            long played = 0;
            while (_playing)
            {
                int n = _source.Read(buf, 0, bytes);
                // When the source runs dry, the thread just ends. No PlaybackStopped event is
                // raised, unlike NAudio's WaveOutEvent.
                if (n <= 0) break;
                Append(fmt, buf, n);
                played += n;
                long wait = played * 1000 / fmt.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
        catch { }
        _playing = false;
    }

    private static void Append(WaveFormat fmt, byte[] buf, int n)
    {
        string? path = Environment.GetEnvironmentVariable("STORYTALK_SPEAKER_WAV");
        if (string.IsNullOrEmpty(path)) return;
        lock (SpeakerLock)
        {
            using var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            var w = new BinaryWriter(fs);
            if (fs.Length < 44)
            {
                fs.SetLength(0);
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)fmt.Channels); w.Write(fmt.SampleRate);
                w.Write(fmt.AverageBytesPerSecond); w.Write((short)fmt.BlockAlign); w.Write((short)fmt.BitsPerSample);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(0);
            }
            fs.Seek(0, SeekOrigin.End);
            w.Write(buf, 0, n);
            fs.Seek(4, SeekOrigin.Begin); w.Write((int)fs.Length - 8);
            fs.Seek(40, SeekOrigin.Begin); w.Write((int)fs.Length - 44);
            w.Flush();
        }
    }
}
