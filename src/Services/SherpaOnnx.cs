/*
 * Declares the P/Invoke surface of the sherpa-onnx C library that SherpaKittenEngine uses: create,
 * query, generate and destroy calls for an offline TTS handle, plus the config structs passed by
 * reference. The structs are sequential, so their field order and sizes must mirror the native
 * layout exactly. ModelConfig embeds every backend's config even though only Kitten is filled,
 * because each embedded struct shifts the fields after it and sets the overall size. Fields left
 * unset stay zero, which reaches native code as null pointers and zero numbers.
 */
using System;
using System.Runtime.InteropServices;

namespace StoryTalkWin.Services;

/// sherpa-onnx 的 C API P/Invoke 绑定（对应官方 C API，公布在
/// https://k2-fsa.github.io/sherpa/onnx/tts/api/c-api.html）。只声明本应用要用到的最小子集：
/// OfflineTts 的创建/生成/销毁，以及 Kitten（音色 NPC）的配置结构。
internal static class SherpaOnnx
{
    /// <summary>
    /// Resolved by name on the first call to any import here; if the library cannot be loaded, that
    /// call throws.
    /// </summary>
    private const string Lib = "sherpa-onnx-c-api.dll";

    /// <summary>
    /// Cdecl matches the native function pointer; samples points to n floats that are valid only
    /// during the call, and a nonzero return continues generation while 0 stops it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ProgressCallback(IntPtr samples, int n, float progress, IntPtr arg);

    // ---------- Kitten（KittenTTS nano） ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct KittenModelConfig
    {
        public IntPtr Model;      // nano int8 模型
        public IntPtr Voices;     // voices.bin：音色表
        public IntPtr Tokens;     // token 表
        public IntPtr DataDir;    // espeak-ng-data
        public float LengthScale; // 1.0
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ModelConfig
    {
        /// <summary>
        /// First member of ModelConfig, so its size sets where NumThreads, Debug and Provider sit.
        /// </summary>
        public VitsModelConfig Vits;
        public int NumThreads;
        public int Debug;
        public IntPtr Provider;   // 固定 "cpu"
        public MatchaModelConfig Matcha;
        public KokoroModelConfig Kokoro;
        public KittenModelConfig Kitten;
        public ZipvoiceModelConfig Zipvoice;
        public PocketModelConfig Pocket;
        public SupertonicModelConfig Supertonic;
    }

    // ---------- OfflineTts（离线整段合成） ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct OfflineTtsConfig
    {
        /// <summary>
        /// Embedded by value, so ModelConfig's full size decides where RuleFsts and the later
        /// fields fall.
        /// </summary>
        public ModelConfig Model;
        public IntPtr RuleFsts;
        public int MaxNumSentences;
        public IntPtr RuleFars;
        /// <summary>
        /// Create never sets this, so it is passed as 0.
        /// </summary>
        public float SilenceScale;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GenerationConfig
    {
        public float SilenceScale;  // 0 = 用实例初始值
        public float Speed;         // 0 或 1 → 1.0
        public int Sid;             // 多音色模型的音色编号（0 起）
        /// <summary>
        /// SherpaKittenEngine.Generate leaves this and every field below it at zero.
        /// </summary>
        public IntPtr ReferenceAudio;
        public int ReferenceAudioLen;
        public int ReferenceSampleRate;
        public IntPtr ReferenceText;
        public int NumSteps;
        public IntPtr Extra;
    }

    // ---------- Kokoro / Matcha 配置（与 c-api.h 字节级一致；本应用只用 Kitten） ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct KokoroModelConfig
    {
        /// <summary>
        /// Unused here but kept because it precedes Kitten in ModelConfig; adding, removing or
        /// reordering a field would shift Kitten's offset.
        /// </summary>
        public IntPtr Model;      // kokoro .onnx
        public IntPtr Voices;     // voices.bin
        public IntPtr Tokens;     // tokens.txt
        public IntPtr DataDir;    // espeak-ng-data（espeak 模式）
        public float LengthScale;
        public IntPtr DictDir;     // jieba 词典（espeak + 多语种时）
        public IntPtr Lexicon;     // lexicon.txt（type 为 auto/phoneme）
        public IntPtr Lang;        // 语言码（如 "zh"）
    }

    // ---------- Matcha ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct MatchaModelConfig
    {
        /// <summary>
        /// Also precedes Kitten in ModelConfig, so its exact layout decides where Kitten's fields
        /// start.
        /// </summary>
        public IntPtr AcousticModel; // model-steps-*.onnx
        public IntPtr Vocoder;       // vocoder .onnx
        public IntPtr Lexicon;       // lexicon.txt
        public IntPtr Tokens;        // tokens.txt
        public IntPtr DataDir;       // espeak-ng-data
        public float NoiseScale;     // 0.667
        public float LengthScale;    // 1
        public IntPtr DictDir;       // jieba 词典
    }

    // ---------- Pocket ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct PocketModelConfig
    {
        /// <summary>
        /// Placed after Kitten in ModelConfig, so it does not move Kitten's fields but still counts
        /// toward ModelConfig's size and hence toward the offsets in OfflineTtsConfig.
        /// </summary>
        public IntPtr LmFlow;
        public IntPtr LmMain;
        public IntPtr Encoder;
        public IntPtr Decoder;
        public IntPtr TextConditioner;
        public IntPtr VocabJson;
        public IntPtr TokenScoresJson;
        public int VoiceEmbeddingCacheCapacity;
    }

    // ---------- Supertonic ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct SupertonicModelConfig
    {
        /// <summary>
        /// Last member of ModelConfig; with Zipvoice and Pocket it fixes the struct's total size.
        /// </summary>
        public IntPtr DurationPredictor;
        public IntPtr TextEncoder;
        public IntPtr VectorEstimator;
        public IntPtr Vocoder;
        public IntPtr TtsJson;
        public IntPtr UnicodeIndexer;
        public IntPtr VoiceStyle;
    }

    // ---------- VITS ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct VitsModelConfig
    {
        public IntPtr Model;       // *.onnx 模型文件
        public IntPtr Lexicon;     // 词典文件（可空）
        public IntPtr Tokens;      // tokens.txt
        public IntPtr DataDir;     // espeak-ng-data 目录（espeak 模式）
        public float NoiseScale;   // 0.667
        public float NoiseScaleW;  // 0.8
        public float LengthScale;  // 1.0
        public IntPtr DictDir;     // jieba 词典目录
    }

    // ---------- Zipvoice ----------

    [StructLayout(LayoutKind.Sequential)]
    internal struct ZipvoiceModelConfig
    {
        /// <summary>
        /// Sits after Kitten in ModelConfig and only affects the struct's total size.
        /// </summary>
        public IntPtr Tokens;        // tokens.txt
        public IntPtr Encoder;       // model.onnx
        public IntPtr Decoder;       // decoder.onnx
        public IntPtr Vocoder;       // vocos bin
        public IntPtr DataDir;       // espeak-ng-data
        public IntPtr Lexicon;       // lexicon.txt
        public float FeatScale;      // 0.1
        public float TShift;         // 0.5
        public float TargetRms;      // 0.1
        public float GuidanceScale;  // 1
    }

    /// <summary>
    /// Returns IntPtr.Zero on failure; a valid handle must later be released with
    /// SherpaOnnxDestroyOfflineTts.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr SherpaOnnxCreateOfflineTts(ref OfflineTtsConfig config);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SherpaOnnxDestroyOfflineTts(IntPtr tts);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SherpaOnnxOfflineTtsSampleRate(IntPtr tts);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SherpaOnnxOfflineTtsNumSpeakers(IntPtr tts);

    /// <summary>
    /// The text is marshaled as a UTF-8 C string; the callback receives chunks during this call,
    /// and any returned audio pointer must be freed with SherpaOnnxDestroyOfflineTtsGeneratedAudio.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr SherpaOnnxOfflineTtsGenerateWithConfig(
        IntPtr tts,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
        ref GenerationConfig config,
        ProgressCallback callback,
        IntPtr arg);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(IntPtr audio);

    /// 把原生分片指针拷成托管 float[]（回调里 samples 只在调用期间有效，必须当场拷走）
    internal static float[] CopySamples(IntPtr p, int n)
    {
        // A null pointer or a non-positive count yields an empty array, which Generate skips.
        if (p == IntPtr.Zero || n <= 0) return Array.Empty<float>();
        var a = new float[n];
        Marshal.Copy(p, a, 0, n);
        return a;
    }
}
