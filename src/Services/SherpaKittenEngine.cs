/*
 * Wraps one native sherpa-onnx offline TTS handle for the Kitten model. Create checks the four
 * paths, fills the config from temporary UTF-8 buffers and obtains the handle; Generate then
 * synthesizes text with a chosen speaker id, passing each native chunk to the caller's handler as
 * a copied float array. _useLock serializes Generate and Dispose so the handle cannot be freed
 * during synthesis, and a handler that returns false stops generation early.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace StoryTalkWin.Services;

/// sherpa-onnx OfflineTts 的 Kitten（KittenTTS nano）后端封装，支持多个命名音色。
/// 整个会话复用一个实例；按句合成。
internal sealed class SherpaKittenEngine : IDisposable
{
    /// 逐分片回调：传出本次合成的 float 采样；返回 false 表示停止（打断）。
    public delegate bool ChunkHandler(float[] samples);

    /// <summary>
    /// IntPtr.Zero means not created or already disposed; IsReady reads exactly this.
    /// </summary>
    private IntPtr _tts;
    private readonly object _useLock = new object();

    public int SampleRate { get; private set; }
    public int NumSpeakers { get; private set; }  // 模型音色数（供校验）

    public bool IsReady => _tts != IntPtr.Zero;

    /// 创建引擎。缺文件/初始化失败抛异常（上层翻译成人话降级）
    public static SherpaKittenEngine Create(
        string modelPath,
        string voicesPath,
        string tokensPath,
        string dataDir,
        int numThreads = 2,
        float lengthScale = 1.0f)
    {
        // Missing files fail here with a readable IOException instead of inside native code.
        if (!File.Exists(modelPath)) throw new IOException("缺模型：" + modelPath);
        if (!File.Exists(voicesPath)) throw new IOException("缺音色表：" + voicesPath);
        if (!File.Exists(tokensPath)) throw new IOException("缺词表：" + tokensPath);
        if (!Directory.Exists(dataDir)) throw new IOException("缺 espeak 数据：" + dataDir);

        // These buffers are freed when Create returns, so they only need to live through the
        // native create call.
        using var hModel = new Utf8Ptr(modelPath);
        using var hVoices = new Utf8Ptr(voicesPath);
        using var hTokens = new Utf8Ptr(tokensPath);
        using var hData = new Utf8Ptr(dataDir);
        using var hProvider = new Utf8Ptr("cpu");

        var cfg = new SherpaOnnx.OfflineTtsConfig();
        cfg.Model.Kitten.Model = hModel.Ptr;
        cfg.Model.Kitten.Voices = hVoices.Ptr;
        cfg.Model.Kitten.Tokens = hTokens.Ptr;
        cfg.Model.Kitten.DataDir = hData.Ptr;
        cfg.Model.Kitten.LengthScale = lengthScale;
        cfg.Model.NumThreads = numThreads;
        cfg.Model.Debug = 0;
        cfg.Model.Provider = hProvider.Ptr;
        cfg.MaxNumSentences = 1;
        cfg.RuleFsts = IntPtr.Zero;
        cfg.RuleFars = IntPtr.Zero;

        // A zero handle means the native side rejected the config or model.
        var tts = SherpaOnnx.SherpaOnnxCreateOfflineTts(ref cfg);
        if (tts == IntPtr.Zero) throw new IOException("sherpa-onnx 初始化失败（配置或模型无效）");

        return new SherpaKittenEngine
        {
            _tts = tts,
            SampleRate = SherpaOnnx.SherpaOnnxOfflineTtsSampleRate(tts),
            NumSpeakers = SherpaOnnx.SherpaOnnxOfflineTtsNumSpeakers(tts),
        };
    }

    /// 合成一整句并按分片回调送出 float 采样。回调返回 false 即停止（打断）。
    /// 返回值：本次产出的总采样数（用于按采样率估算时长）。
    public long Generate(string text, int sid, float speed, ChunkHandler onChunk)
    {
        if (_tts == IntPtr.Zero) throw new ObjectDisposedException(nameof(SherpaKittenEngine));

        // Only speed, speaker and silence scale are set; the reference-audio and other fields stay
        // zero.
        var g = new SherpaOnnx.GenerationConfig
        {
            Speed = speed <= 0f ? 1.0f : speed,
            Sid = sid,
            SilenceScale = 0f,  // 0 = 用实例初始值
        };

        long total = 0;
        // Held in a local that is written again after the native call, which keeps the delegate
        // reachable while native code may still invoke it.
        SherpaOnnx.ProgressCallback cb = null!;
        try
        {
            cb = (p, n, progress, arg) =>
            {
                var samples = SherpaOnnx.CopySamples(p, n);
                // Empty chunks are skipped without calling the handler and without stopping.
                if (samples.Length == 0) return 1;
                // Counted before the handler runs, so a chunk that triggers a stop is still in the
                // total.
                total += samples.Length;
                return onChunk(samples) ? 1 : 0;  // 非 0 = 继续，0 = 停止
            };

            // The lock keeps Dispose from freeing the engine while it generates.
            lock (_useLock)
            {
                // Checked again under the lock because Dispose may have run between the first
                // check and acquiring it.
                if (_tts == IntPtr.Zero) throw new ObjectDisposedException(nameof(SherpaKittenEngine));
                var audio = SherpaOnnx.SherpaOnnxOfflineTtsGenerateWithConfig(
                    _tts, text ?? "", ref g, cb, IntPtr.Zero);
                // Samples have already gone out through the callback, so the returned audio object
                // is only freed.
                if (audio != IntPtr.Zero) SherpaOnnx.SherpaOnnxDestroyOfflineTtsGeneratedAudio(audio);
            }
        }
        finally
        {
            cb = null!;
        }
        // Total over SampleRate gives the duration: 48000 samples at 24000 Hz is 2 seconds.
        return total;
    }

    public void Dispose()
    {
        // The field is cleared first, so a second Dispose does nothing. A running Generate
        // finishes first.
        lock (_useLock)
        {
            var tts = _tts;
            _tts = IntPtr.Zero;
            if (tts != IntPtr.Zero) SherpaOnnx.SherpaOnnxDestroyOfflineTts(tts);
        }
    }
}

/// 一次传给 P/Invoke 的 UTF-8 字符串指针（用完立刻释放）
internal sealed class Utf8Ptr : IDisposable
{
    public IntPtr Ptr { get; private set; }

    public Utf8Ptr(string s)
    {
        // The trailing NUL makes the buffer a C string; null input becomes an empty string.
        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes((s ?? "") + "\0");
        Ptr = Marshal.AllocCoTaskMem(utf8.Length);
        Marshal.Copy(utf8, 0, Ptr, utf8.Length);
    }

    public void Dispose()
    {
        // Zeroing the pointer makes a second Dispose do nothing.
        if (Ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(Ptr);
        Ptr = IntPtr.Zero;
    }
}
