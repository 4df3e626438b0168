/*
 * Declares the whisper.cpp native entry points and the structures passed to them by value. The
 * static constructor runs before the first call through this class. When the CPU reports AVX2 and
 * a whisper-avx2 folder holds whisper.dll, it loads that folder's DLLs by full path so that later
 * imports by name resolve to them. Otherwise the normal library search finds whisper, and
 * UsingAvx2 shows which case applied. Struct field order and marshalling must match the native
 * definitions exactly, because the structs are copied field by field into native memory.
 */
using System.Runtime.InteropServices;

namespace StoryTalkWin;

/// <summary>whisper.cpp 的 P/Invoke 声明。CPU 支持 AVX2 且随包带有 whisper-avx2 版本时，
/// 先按完整路径预载这些 DLL，之后的 "whisper" 导入解析到已加载的模块。</summary>
public static class WhisperInterop
{
    private const string Lib = "whisper";
    private const uint PF_AVX2_INSTRUCTIONS_AVAILABLE = 40;
    /// <summary>
    /// This flag makes Windows look for each DLL's own dependencies in that DLL's folder first.
    /// </summary>
    private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 8;

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

    [DllImport("kernel32")]
    private static extern bool IsProcessorFeaturePresent(uint feature);

    /// <summary>
    /// The model path is marshalled as UTF-8, so paths with non-ASCII characters reach native code
    /// unchanged.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr whisper_init_from_file_with_params([MarshalAs(UnmanagedType.LPUTF8Str)] string path_model, WhisperContextParams cparams);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern WhisperContextParams whisper_context_default_params();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern WhisperFullParams whisper_full_default_params(WhisperSamplingStrategy strategy);

    /// <summary>
    /// samples is a raw pointer to n_samples floats, so the caller must keep that buffer fixed for
    /// the whole call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int whisper_full(IntPtr ctx, WhisperFullParams pparams, float* samples, int n_samples);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int whisper_full_n_segments(IntPtr ctx);

    /// <summary>
    /// Returns a raw pointer to native text rather than a string, so the caller does the
    /// conversion.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr whisper_full_get_segment_text(IntPtr ctx, int i_segment);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void whisper_free(IntPtr ctx);

    static WhisperInterop()
    {
        PreloadBestWhisper();
    }

    public static bool UsingAvx2 { get; private set; }

    private static void PreloadBestWhisper()
    {
        try
        {
            // Without AVX2 nothing is loaded and UsingAvx2 stays false, so the default whisper.dll
            // is resolved on the first call.
            if (!IsProcessorFeaturePresent(PF_AVX2_INSTRUCTIONS_AVAILABLE)) return;
            string dir = Path.Combine(AppContext.BaseDirectory, "whisper-avx2");
            if (!File.Exists(Path.Combine(dir, "whisper.dll"))) return;
            // 依赖顺序：先 ggml 各部分，最后 whisper 本体
            foreach (string dll in new[] { "ggml-base.dll", "ggml-cpu.dll", "ggml.dll", "whisper.dll" })
            {
                // A failed load ends the method early and leaves UsingAvx2 false; DLLs already
                // loaded stay loaded.
                if (LoadLibraryEx(Path.Combine(dir, dll), IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero) return;
            }
            UsingAvx2 = true;
        }
        catch
        {
            UsingAvx2 = false;
        }
    }

    /// <summary>
    /// Fields map in order onto the native context-parameter struct; bools are marshalled as one
    /// byte to match the size of a C bool.
    /// </summary>
    public struct WhisperContextParams
    {
        [MarshalAs(UnmanagedType.I1)] public bool UseGpu;
        [MarshalAs(UnmanagedType.I1)] public bool FlashAttn;
        public int GpuDevice;
        [MarshalAs(UnmanagedType.I1)] public bool DtwTokenTimestamps;
        public int DtwAheadsPreset;
        public int DtwNTop;
        public UIntPtr DtwAheadsNHeads;
        public IntPtr DtwAheadsHeads;
        public UIntPtr DtwMemSize;
    }

    /// <summary>
    /// Mirrors the native full-parameter struct field for field, including the nested VAD struct at
    /// its end; pointer fields are kept as IntPtr so managed code controls their memory.
    /// </summary>
    public struct WhisperFullParams
    {
        public WhisperSamplingStrategy Strategy;
        public int NThreads;
        public int NMaxTextCtx;
        public int OffsetMs;
        public int DurationMs;
        [MarshalAs(UnmanagedType.I1)] public bool Translate;
        [MarshalAs(UnmanagedType.I1)] public bool NoContext;
        [MarshalAs(UnmanagedType.I1)] public bool NoTimestamps;
        [MarshalAs(UnmanagedType.I1)] public bool SingleSegment;
        [MarshalAs(UnmanagedType.I1)] public bool PrintSpecial;
        [MarshalAs(UnmanagedType.I1)] public bool PrintProgress;
        [MarshalAs(UnmanagedType.I1)] public bool PrintRealtime;
        [MarshalAs(UnmanagedType.I1)] public bool PrintTimestamps;
        [MarshalAs(UnmanagedType.I1)] public bool TokenTimestamps;
        public float TholdPt;
        public float TholdPtsum;
        public int MaxLen;
        [MarshalAs(UnmanagedType.I1)] public bool SplitOnWord;
        public int MaxTokens;
        [MarshalAs(UnmanagedType.I1)] public bool DebugMode;
        public int AudioCtx;
        [MarshalAs(UnmanagedType.I1)] public bool TdrzEnable;
        public IntPtr SuppressRegex;
        public IntPtr InitialPrompt;
        [MarshalAs(UnmanagedType.I1)] public bool CarryInitialPrompt;
        public IntPtr PromptTokens;
        public int PromptNTokens;
        public IntPtr Language;
        [MarshalAs(UnmanagedType.I1)] public bool DetectLanguage;
        [MarshalAs(UnmanagedType.I1)] public bool SuppressBlank;
        [MarshalAs(UnmanagedType.I1)] public bool SuppressNst;
        public float Temperature;
        public float MaxInitialTs;
        public float LengthPenalty;
        public float TemperatureInc;
        public float EntropyThold;
        public float LogprobThold;
        public float NoSpeechThold;
        public int GreedyBestOf;
        public int BeamSearchBeamSize;
        public float BeamSearchPatience;
        public IntPtr NewSegmentCallback;
        public IntPtr NewSegmentCallbackUserData;
        public IntPtr ProgressCallback;
        public IntPtr ProgressCallbackUserData;
        public IntPtr EncoderBeginCallback;
        public IntPtr EncoderBeginCallbackUserData;
        public IntPtr AbortCallback;
        public IntPtr AbortCallbackUserData;
        public IntPtr LogitsFilterCallback;
        public IntPtr LogitsFilterCallbackUserData;
        public IntPtr GrammarRules;
        public UIntPtr NGrammarRules;
        public UIntPtr IStartRule;
        public float GrammarPenalty;
        [MarshalAs(UnmanagedType.I1)] public bool Vad;
        public IntPtr VadModelPath;
        public WhisperVadParams VadParams;
    }

    /// <summary>
    /// Declared with an int base so it has the same 4-byte size as the native enum field inside the
    /// struct.
    /// </summary>
    public enum WhisperSamplingStrategy : int
    {
        Greedy = 0,
        BeamSearch = 1,
    }

    /// <summary>
    /// Embedded by value at the end of WhisperFullParams, so its layout must match the native VAD
    /// struct exactly.
    /// </summary>
    public struct WhisperVadParams
    {
        public float Threshold;
        public int MinSpeechDurationMs;
        public int MinSilenceDurationMs;
        public float MaxSpeechDurationS;
        public int SpeechPadMs;
        public float SamplesOverlap;
    }
}
