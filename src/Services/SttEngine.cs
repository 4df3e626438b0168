/*
 * Records speech from input device 0, transcribes it locally with whisper.cpp, and reports the
 * outcome as events. SttEngine runs on the caller's thread: Start opens capture through
 * WhisperRecognizer and arms a 30-second timer, and Stop, from the caller or the timer, asks the
 * recognizer to finish. The recognizer collects 16 kHz mono samples under a lock, boosts quiet
 * audio, trims silence, and decodes on a thread-pool task against a model context kept between
 * rounds. Its OnReady, OnFinal and OnError callbacks come back through the marshalling delegate to
 * emit stt_ready, stt_final or stt_error for the current request id. A round counter makes
 * cancelled or restarted presses drop late results, and delivered results are logged and billed
 * once by captured seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

namespace StoryTalkWin.Services
{
    /// <summary>
    /// 语音输入（speech_start/stop），本机 Whisper（whisper.cpp + ggml 模型）识别。
    /// IsDoubaoReady 恒 true，SetEngine 忽略。
    /// </summary>
    public sealed class SttEngine
    {
        /// <summary>
        /// Caps one press: the timer interval is 30000 ms, and the sample list starts with room for
        /// 16000 × 30 = 480000 samples.
        /// </summary>
        private const int MaxRecordSeconds = 30;

        private readonly BillingClient _billing;
        private readonly EventsBus _events;
        private readonly PrefsStore _prefs;
        private readonly System.Windows.Forms.Timer _maxHoldTimer;
        /// <summary>
        /// Recognizer callbacks arrive on capture or thread-pool threads and go through this
        /// delegate before they touch _active, the timer or the events bus.
        /// </summary>
        private readonly Action<Action> _marshalToUi;

        private WhisperRecognizer _rec;

        private bool _debug;
        /// <summary>
        /// True from a successful Start until Deliver, FinishRound or the next Start clears it.
        /// Deliver and FinishRound check it, so only the first outcome of a round is reported.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Keeps a round from being billed twice. Start resets it.
        /// </summary>
        private bool _billed;
        private string _reqId = "";
        /// <summary>
        /// A new value for every Start: "win_" plus a GUID as 32 hex digits. It is passed to
        /// billing as the consumption id.
        /// </summary>
        private string _consumeId = "";
        /// <summary>
        /// The device currently playing the last capture. PlayLast replaces it, and StopPlay stops
        /// and disposes it.
        /// </summary>
        private WaveOutEvent _playOut;

        public Action OnChanged;

        public SttEngine(EventsBus events, PrefsStore prefs, BillingClient billing, Action<Action> marshalToUi)
        {
            _events = events;
            _prefs = prefs;
            _billing = billing;
            _marshalToUi = marshalToUi;

            // An empty name makes ResolveModel fall back to its built-in order.
            _rec = new WhisperRecognizer { PrefModelName = prefs.Get("whisper_model", "") };
            _maxHoldTimer = new System.Windows.Forms.Timer { Interval = MaxRecordSeconds * 1000 };
            // Hitting the cap acts like a release. The real release that follows reaches Finish
            // again, which returns early because capture is already closed.
            _maxHoldTimer.Tick += (_, _) => Stop();

            _rec.OnReady = () =>
            {
                _marshalToUi(() =>
                {
                    // A ready signal that lands after the round was cancelled or failed is
                    // dropped.
                    if (_active) _events.Emit("stt_ready", _reqId, "", "");
                });
            };
            _rec.OnFinal = text =>
            {
                _marshalToUi(() => Deliver(text));
            };
            _rec.OnError = (code, msg) =>
            {
                // Capture failures, too-short or silent recordings and decode errors all end the
                // round here.
                _marshalToUi(() => FinishRound(code, msg));
            };
        }

        public bool IsAvailable => WhisperRecognizer.IsAvailable;

        public bool IsDoubaoReady => true;

        /// <summary>语音输入只有一条识别路（Whisper），传进来的引擎名忽略。</summary>
        public void SetEngine(string id) { }

        /// <summary>把 token 交给语音计费。没有 token 就不计费。</summary>
        public void SetDoubaoToken(string token)
        {
            _billing.SetToken(token);
        }

        public void SetDebug(bool on)
        {
            _debug = on;
        }

        public void Prepare()
        {
            // Only starts loading the model context in the background. Capture is not opened.
            _rec.Prepare();
        }

        // -------------------- 开说 / 说完 / 回放 --------------------

        public void Start(string requestId)
        {
            // 上一轮还没结束就来了新的（按一下、松开再按）——直接重来。
            if (_active)
            {
                // Cancel bumps the recognizer's round, so a decode still running for the previous
                // press discards its result.
                _rec.Cancel();
                _active = false;
                _maxHoldTimer.Stop();
            }

            _reqId = requestId;
            _active = true;
            _billed = false;
            // Fresh for each press, so each round bills under its own id.
            _consumeId = "win_" + Guid.NewGuid().ToString("N");

            string startCode = null;
            string startMsg = null;
            try
            {
                // RecogStartError carries MISSING-model or microphone codes. Any other exception
                // is mapped to START_FAILED. Either way the round is closed here and stt_error is
                // sent directly, without FinishRound, so nothing is logged and the timer is never
                // started.
                _rec.Start();
            }
            catch (RecogStartError e)
            {
                startCode = e.Code;
                startMsg = e.Message;
            }
            catch (Exception e)
            {
                startCode = "START_FAILED";
                startMsg = e.Message;
            }
            if (startCode != null)
            {
                _active = false;
                _events.Emit("stt_error", _reqId, startCode, startMsg ?? "");
                return;
            }

            // Armed only after capture opened successfully.
            _maxHoldTimer.Start();
        }

        public void Stop()
        {
            // Does nothing when no round is active. The result arrives later through OnFinal or
            // OnError.
            if (!_active) return;
            _maxHoldTimer.Stop();
            _rec.Finish();
        }

        public void PlayLast()
        {
            StopPlay();
            // LastCapture holds the raw samples from the last Finish, before gain and trimming. It
            // is set even for captures rejected as too short.
            float[] pcm = _rec.LastCapture;
            if (pcm == null || pcm.Length == 0) return;
            // Each float takes 4 bytes, so one second of 16000 samples becomes 64000 bytes.
            var bytes = new byte[pcm.Length * 4];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            var wo = new WaveOutEvent();
            // The bytes are read as 16 kHz mono IEEE float and converted to 16-bit samples for
            // output.
            wo.Init(new WaveFloatTo16Provider(new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(16000, 1))));
            _playOut = wo;
            wo.Play();
        }

        public void StopPlay()
        {
            var wo = _playOut;
            _playOut = null;
            // The field is cleared before stopping, so a repeated call finds null and does
            // nothing. Errors from a device that is already gone are ignored.
            try { wo?.Stop(); wo?.Dispose(); } catch { }
        }

        // -------------------- 出结果 --------------------

        private void Deliver(string text)
        {
            // Drops a result that arrives after the round was cancelled, restarted or ended by an
            // error.
            if (!_active) return;
            _active = false;
            _maxHoldTimer.Stop();

            // Rounds to the nearest second, with ties going to even: 2.6 s gives 3, 2.5 s gives 2,
            // 0.4 s gives 0 and is not billed. CapturedSeconds is the untrimmed capture length.
            int secs = (int)Math.Round(_rec.CapturedSeconds);
            if (_debug)
            {
                // Only in debug mode. It sends the gain and trim diagnostics without the
                // recognized text.
                _events.Emit("stt_debug", "win_final",
                    "secs=" + secs + " chars=" + text.Length
                    + " peak=" + _rec.LastPeak.ToString("F3") + " gain=" + _rec.LastGain.ToString("F1")
                    + " floor=" + _rec.LastFloor.ToString("F4")
                    + " cut=" + _rec.LastHeadCut.ToString("F2") + "/" + _rec.LastTailCut.ToString("F2"), "");
            }

            // The file log always gets the diagnostics, including the model file name and the full
            // recognized text.
            AppendSttLog("final secs=" + secs + " avx2=" + WhisperInterop.UsingAvx2
                + " model=" + Path.GetFileName(_rec.LastModelPath ?? "?")
                + " peak=" + _rec.LastPeak.ToString("F3")
                + " gain=" + _rec.LastGain.ToString("F1")
                + " floor=" + _rec.LastFloor.ToString("F4")
                + " cut=" + _rec.LastHeadCut.ToString("F2") + "/" + _rec.LastTailCut.ToString("F2")
                + " \"" + text + "\"");
            // The result is emitted before billing, even when the text is empty.
            _events.Emit("stt_final", _reqId, text, "");
            ReportSeconds(secs);
        }

        private void FinishRound(string code, string msg)
        {
            if (!_active) return;
            _active = false;
            _maxHoldTimer.Stop();
            // Bumps the round and closes capture if it is still open, for example after the device
            // reported a recording error.
            _rec.Cancel();
            AppendSttLog("error code=" + code + " msg=" + msg);
            _events.Emit("stt_error", _reqId, code, msg ?? "");
        }

        /// <summary>诊断日志：%LOCALAPPDATA%\StoryTalk\stt_log.txt，超 500KB 开新档。</summary>
        private static void AppendSttLog(string line)
        {
            try
            {
                // Same StoryTalk folder under LocalApplicationData that holds the models
                // directory.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk");
                string path = Path.Combine(dir, "stt_log.txt");
                Directory.CreateDirectory(dir);
                // Once the file passes 512000 bytes it is deleted and the log starts over, without
                // rotation.
                if (File.Exists(path) && new FileInfo(path).Length > 512000) File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        private void ReportSeconds(int secs)
        {
            // Needs an unbilled round, an id and at least one rounded second. Without a token,
            // nothing is reported.
            if (_billed || _consumeId.Length == 0 || secs < 1) return;
            if (!_billing.HasToken) return;
            // Set before the call, so a failed report is not retried for this round. ReportAsync
            // is called without awaiting anything.
            _billed = true;
            _billing.ReportAsync("asr", secs, _consumeId, 2, 15000);
        }

        /// <summary>启动阶段就能确认的错误（没麦克风、没装模型），抛出去在调用点发 stt_error。</summary>
        public sealed class RecogStartError : Exception
        {
            /// <summary>
            /// Becomes the code argument of the stt_error event.
            /// </summary>
            public string Code { get; }

            public RecogStartError(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        // ==================== Whisper 识别器 ====================

        private sealed class WhisperRecognizer
        {
            /// <summary>少于这个时长视为没说话（whisper.cpp 会把极短音幻觉成 you，也可能返回空）。</summary>
            private const double MinRecordSeconds = 0.3;

            /// <summary>
            /// 16 kHz mono, as whisper.cpp expects. 0.3 s here is 4800 samples.
            /// </summary>
            private const int SampleRate = 16000;

            /// <summary>
            /// Searched first. The models folder beside the executable comes second.
            /// </summary>
            private static readonly string ModelsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StoryTalk", "models");

            /// <summary>偏好的模型文件名。改了下一次识别用新的。</summary>
            public string PrefModelName = "";

            public Action OnReady;
            public Action<string> OnFinal;
            public Action<string, string> OnError;

            // 模型上下文与它绑定的加载路径；两轮之间不释放，换了模型才重新加载。
            private readonly object _ctxLock = new object();
            private IntPtr _ctx = IntPtr.Zero;
            private string _loadedPath;

            private WaveInEvent _waveIn;
            /// <summary>
            /// Filled by the capture thread and read or cleared by Finish, Start and Cancel, always
            /// under _samplesLock.
            /// </summary>
            private readonly List<float> _samples = new List<float>(SampleRate * MaxRecordSeconds);
            private readonly object _samplesLock = new object();
            /// <summary>
            /// Start and Cancel bump it. Finish snapshots it, and Transcribe compares the snapshot
            /// at each checkpoint to spot a superseded round.
            /// </summary>
            private int _round;
            /// <summary>
            /// Set only by Finish and reset by Start. Read through a lock because Deliver reads it
            /// on another thread.
            /// </summary>
            private double _capturedSeconds;

            public double CapturedSeconds
            {
                get { lock (_samplesLock) return _capturedSeconds; }
            }

            private static IEnumerable<string> CandidateDirs()
            {
                yield return ModelsDir;
                yield return Path.Combine(AppContext.BaseDirectory, "models");
            }

            /// <summary>
            /// Ignores the preferred name. True when any model file can be found.
            /// </summary>
            public static bool IsAvailable => ResolveModel("") != null;

            /// <summary>
            /// Three passes. Example: the preferred ggml-base.en.bin is missing, the first
            /// directory has ggml-small.bin and the second has ggml-tiny.en.bin. Tiny.en is
            /// returned, because the name order is checked before the directory order.
            /// </summary>
            private static string ResolveModel(string pref)
            {
                var dirs = CandidateDirs();
                // 偏好的那个优先。
                if (!string.IsNullOrEmpty(pref))
                    foreach (var dir in dirs)
                    {
                        var explicitPath = Path.Combine(dir, pref);
                        if (File.Exists(explicitPath)) return explicitPath;
                    }
                // 没选过或选的文件丢了：按优先级取第一个存在的。
                foreach (var name in new[] { "ggml-medium.en-q5_0.bin", "ggml-medium.en.bin", "ggml-small.en.bin", "ggml-base.en.bin", "ggml-tiny.en.bin", "ggml-small.bin", "ggml-base.bin", "ggml-tiny.bin" })
                    foreach (var dir in dirs)
                    {
                        var path = Path.Combine(dir, name);
                        if (File.Exists(path)) return path;
                    }
                // 再不行就取目录里任意一个 .bin。
                foreach (var dir in dirs)
                    if (Directory.Exists(dir))
                    {
                        // Array.Find returns the first match in the order GetFiles lists them, or
                        // null when the directory has none.
                        var any = Array.Find(Directory.GetFiles(dir, "*.bin"),
                            f => f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase));
                        if (any != null) return any;
                    }
                return null;
            }

            /// <summary>按下时预加载模型，免得松手后再等加载。</summary>
            public void Prepare()
            {
                var modelPath = ResolveModel(PrefModelName);
                if (modelPath == null) return;
                // Fire-and-forget. Because EnsureContext locks, a decode that starts meanwhile
                // waits for this load rather than loading the model twice.
                Task.Run(() => EnsureContext(modelPath));
            }

            public void Start()
            {
                // The round is bumped before the samples are cleared, so a pending decode of the
                // previous press is discarded. Both happen even when the model check below throws.
                Interlocked.Increment(ref _round);
                lock (_samplesLock)
                {
                    _capturedSeconds = 0;
                    _samples.Clear();
                }

                // File.Exists returns false for a null path, so no resolvable model leads to the
                // error.
                if (!File.Exists(ResolveModel(PrefModelName)))
                    throw new RecogStartError("NO_ENGINE_RESPONSE",
                        "语音模型未安装：请先安装「轻松口语 模型包」（或把 ggml 模型放到 " + ModelsDir + "）");

                // 100 ms buffers of 16-bit mono at 16 kHz, so each DataAvailable carries about
                // 1600 samples (3200 bytes).
                var waveIn = new WaveInEvent
                {
                    DeviceNumber = 0,
                    WaveFormat = new WaveFormat(SampleRate, 16, 1),
                    BufferMilliseconds = 100,
                };
                waveIn.DataAvailable += OnDataAvailable;
                // A stop that carries an exception, such as a lost device, is reported as
                // START_FAILED. Normal stops have none.
                waveIn.RecordingStopped += (_, e) =>
                {
                    if (e.Exception != null)
                        OnError?.Invoke("START_FAILED", e.Exception.Message);
                };
                _waveIn = waveIn;
                try
                {
                    waveIn.StartRecording();
                }
                catch (Exception e)
                {
                    waveIn.Dispose();
                    _waveIn = null;
                    throw new RecogStartError("START_FAILED", "麦克风打开失败：" + e.Message);
                }
                // Called synchronously, before Start returns to SttEngine.
                OnReady?.Invoke();
            }

            /// <summary>
            /// Runs on the capture thread. Each sample is divided by 32768, so -32768 becomes -1.0
            /// and 16384 becomes 0.5.
            /// </summary>
            private void OnDataAvailable(object sender, WaveInEventArgs e)
            {
                // 16-bit PCM → float32（whisper 需要 f32 样本数组）
                int sampleCount = e.BytesRecorded / 2;
                var floats = new float[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    short sample = BitConverter.ToInt16(e.Buffer, i * 2);
                    floats[i] = sample / 32768f;
                }
                lock (_samplesLock)
                {
                    _samples.AddRange(floats);
                }
            }

            public void Finish()
            {
                float[] pcm;
                lock (_samplesLock)
                {
                    // Capture already stopped (the 30 s cap, then the release): this round is
                    // being decoded.
                    if (_waveIn == null) return;
                    StopCapture();
                    // For example, 8000 samples is 0.5 s, enough to decode. 4000 samples is 0.25
                    // s, which is rejected below.
                    double seconds = _samples.Count / (double)SampleRate;
                    _capturedSeconds = seconds;
                    // A separate copy taken before gain and trimming, so playback hears what was
                    // recorded.
                    LastCapture = _samples.ToArray();
                    if (seconds < MinRecordSeconds)
                    {
                        // whisper.cpp 对极短音可能幻觉出 "you" 或返回空，
                        // 统一报 NO_MATCH 让用户重试。
                        _samples.Clear();
                        // Invoked while the lock is held, on the thread that called Finish.
                        OnError?.Invoke("NO_MATCH", "");
                        return;
                    }
                    pcm = _samples.ToArray();
                    _samples.Clear();
                }

                // 收音电平太低时给有限增益。
                float peak = 0;
                foreach (var v in pcm) { float a = Math.Abs(v); if (a > peak) peak = a; }
                LastPeak = peak;
                // A peak under 0.0005 is about 16 in 16-bit units: effectively no signal.
                if (peak < 0.0005f)
                {
                    // 连底噪都没有：静音设备/麦克风没开。
                    LastGain = 1;
                    OnError?.Invoke("NO_MATCH", "麦克风没有收到声音：请检查麦克风是否被静音、输入设备是否选对");
                    return;
                }
                // Measured on the raw samples, before any gain.
                var floor = NoiseFloor(pcm);
                LastFloor = floor;
                if (peak > 0.0005f && peak < 0.15f)
                {
                    // Gain never exceeds 0.7/peak, so the boosted peak stays at 0.7 or below. Peak
                    // 0.05 gives min(14, 8) = 8. Peak 0.1 gives 7, but with a floor of 0.01 it is
                    // capped to max(1, 5) = 5. Peaks of 0.15 and above are left alone.
                    var gain = Math.Min(0.7f / peak, 8f);
                    // 底噪高时限制增益，免得把噪声一起拉上去。
                    if (floor > 0.004f) gain = Math.Min(gain, Math.Max(1f, 0.05f / floor));
                    LastGain = gain;
                    for (int i = 0; i < pcm.Length; i++)
                        pcm[i] *= gain;
                }
                else
                {
                    LastGain = 1;
                }

                // 砍掉首尾静音。
                var (trimmed, head, tail) = TrimSilence(pcm);
                if (trimmed != null) pcm = trimmed;
                LastHeadCut = head / (double)SampleRate;
                LastTailCut = tail / (double)SampleRate;

                // Snapshotted after the gain and trimming work. Any Start or Cancel after this
                // point makes Transcribe drop its result.
                var myRound = Volatile.Read(ref _round);
                Task.Run(() =>
                {
                    try { Thread.CurrentThread.Priority = ThreadPriority.Normal; } catch { }
                    Transcribe(pcm, myRound);
                });
            }

            public double LastPeak { get; private set; }
            /// <summary>上一轮收到的原始录音（16 kHz 单声道），供回放。</summary>
            public float[] LastCapture { get; private set; }
            public double LastGain { get; private set; }
            public string LastModelPath { get; private set; }

            /// <summary>背景噪声基线：整段绝对幅度的 5% 分位。</summary>
            public double LastFloor { get; private set; }

            /// <summary>
            /// Returns 0 for recordings under 1600 samples (0.1 s), which also turns off the
            /// floor-based gain cap. For 80000 samples, stride is 11, giving 7273 magnitudes, and
            /// index 7273/20 = 363 is returned.
            /// </summary>
            private static float NoiseFloor(float[] pcm)
            {
                if (pcm.Length < 1600) return 0; // 短录音做不了统计
                // 抽样约 8000 个点，免得整段排序。
                var stride = pcm.Length / 8000 + 1;
                var mags = new List<float>(pcm.Length / stride + 1);
                for (int i = 0; i < pcm.Length; i += stride) mags.Add(Math.Abs(pcm[i]));
                mags.Sort();
                var idx = Math.Min(mags.Count - 1, mags.Count / 20);
                return mags[Math.Max(0, idx)];
            }

            /// <summary>实际切掉的头/尾时长（秒），诊断用。</summary>
            public double LastHeadCut { get; private set; }

            public double LastTailCut { get; private set; }

            /// <summary>砍掉首尾静音（两头各留 300ms 余量），返回 trimmed 数组与实际切掉的头/尾样本量。没什么可砍时
            /// 两个切掉量都是 0；切后剩不到 300ms 时 trimmed=null。阈值取录音峰值的 2.5%（至少 0.003）。</summary>
            private static (float[] trimmed, int head, int tail) TrimSilence(float[] pcm)
            {
                if (pcm.Length == 0) return (null, 0, 0);
                float peak = 0;
                foreach (var v in pcm) { var a = Math.Abs(v); if (a > peak) peak = a; }
                var thr = Math.Max(peak * 0.025f, 0.003f);
                // Example: 48000 samples with sound only from 20000 to 30000. Then s = 20000 and e
                // = 30000, from = 15200 and to = 34800. That keeps 19600 samples, with head 15200
                // (0.95 s) and tail 13200 (0.825 s).
                int s = 0, e = pcm.Length;
                while (s < e && Math.Abs(pcm[s]) < thr) s++;
                while (e > s && Math.Abs(pcm[e - 1]) < thr) e--;
                if (s == 0 && e == pcm.Length) return (pcm, 0, 0);
                // 首尾各留 300ms 余量。
                var from = Math.Max(0, s - 4800);
                var to = Math.Min(pcm.Length, e + 4800);
                if (to - from < 4800) return (null, 0, 0); // 剩不到 300ms，不裁
                var trimmed = new float[to - from];
                Array.Copy(pcm, from, trimmed, 0, to - from);
                return (trimmed, from, pcm.Length - to);
            }

            public void Cancel()
            {
                // Bumps the round so an in-flight decode discards its result, then drops the
                // capture.
                Interlocked.Increment(ref _round);
                lock (_samplesLock)
                {
                    StopCapture();
                    _samples.Clear();
                }
            }

            /// <summary>
            /// Both callers hold _samplesLock. The handler is detached before stopping, so no more
            /// samples are appended. Errors while stopping are ignored.
            /// </summary>
            private void StopCapture()
            {
                var waveIn = _waveIn;
                _waveIn = null;
                if (waveIn == null) return;
                try
                {
                    waveIn.DataAvailable -= OnDataAvailable;
                    waveIn.StopRecording();
                    waveIn.Dispose();
                }
                catch { }
            }

            /// <summary>
            /// Returns the cached context when the path matches. Otherwise it frees the old one and
            /// loads the new path. If loading fails it returns IntPtr.Zero, and the next call tries
            /// again.
            /// </summary>
            private IntPtr EnsureContext(string path)
            {
                lock (_ctxLock)
                {
                    if (_ctx != IntPtr.Zero && _loadedPath == path) return _ctx;
                    if (_ctx != IntPtr.Zero)
                    {
                        WhisperInterop.whisper_free(_ctx);
                        _ctx = IntPtr.Zero;
                    }
                    var cparams = WhisperInterop.whisper_context_default_params();
                    cparams.UseGpu = false; // 只用 CPU
                    // Flash attention is enabled in the context parameters.
                    cparams.FlashAttn = true;
                    var ctx = WhisperInterop.whisper_init_from_file_with_params(path, cparams);
                    if (ctx != IntPtr.Zero)
                    {
                        _ctx = ctx;
                        _loadedPath = path;
                    }
                    return _ctx;
                }
            }

            private unsafe void Transcribe(float[] pcm, int myRound)
            {
                // Stale rounds end here, and again after the load and the decode, without calling
                // OnFinal or OnError, so a cancelled or restarted press never reports a late result.
                if (Volatile.Read(ref _round) != myRound) return;
                if (pcm.Length == 0) return;

                // Resolved again because PrefModelName may have changed since Prepare. A different
                // path makes EnsureContext swap models here.
                var modelPath = ResolveModel(PrefModelName);
                if (modelPath == null)
                {
                    OnError?.Invoke("NO_ENGINE_RESPONSE",
                        "语音模型未安装：请先安装「轻松口语 模型包」（或把 ggml 模型放到 " + ModelsDir + "）");
                    return;
                }

                var ctx = EnsureContext(modelPath);
                if (Volatile.Read(ref _round) != myRound) return;
                if (ctx == IntPtr.Zero)
                {
                    OnError?.Invoke("NO_ENGINE_RESPONSE", "语音模型加载失败（文件损坏或版本不符）");
                    return;
                }
                // Set only after a successful load. Deliver reads it for the log.
                LastModelPath = modelPath;

                var p = WhisperInterop.whisper_full_default_params(WhisperInterop.WhisperSamplingStrategy.Greedy);
                // Clamped to 2–6 threads: 1 core gives 2, 4 gives 4, 16 gives 6.
                p.NThreads = Math.Max(2, Math.Min(6, Environment.ProcessorCount));
                p.NoTimestamps = true;
                // No prompt from earlier text, no timestamps and no console output. Language is
                // fixed to English below, without translation, and non-speech tokens are
                // suppressed.
                p.NoContext = true;
                p.PrintProgress = false;
                p.PrintRealtime = false;
                p.PrintSpecial = false;
                p.Translate = false;
                p.SuppressNst = true;

                // 有 silero VAD 模型就只解码有人声的部分。
                IntPtr vadModelPtr = IntPtr.Zero;
                // A VAD model is used only if one is found. VAD pads each speech region by 300 ms
                // and splits on silences of 200 ms or more.
                var vadPath = ResolveVadModel();
                if (vadPath != null)
                {
                    p.Vad = true;
                    // The parameter struct holds raw ANSI string pointers. They are allocated in
                    // unmanaged memory and freed in the finally block once whisper_full returns.
                    vadModelPtr = Marshal.StringToHGlobalAnsi(vadPath);
                    p.VadModelPath = vadModelPtr;
                    p.VadParams.SpeechPadMs = 300;
                    p.VadParams.MinSilenceDurationMs = 200;
                }

                var langPtr = Marshal.StringToHGlobalAnsi("en");
                p.Language = langPtr;

                int rc;
                try
                {
                    // whisper_full runs under the same lock EnsureContext takes, so loading or
                    // freeing a context waits for the decode to finish.
                    lock (_ctxLock) // 防止上下文失效操作竞争（ctx 不是线程安全的）
                    {
                        // Pins the sample array so the native decoder gets a stable pointer.
                        fixed (float* pin = pcm)
                        {
                            rc = WhisperInterop.whisper_full(ctx, p, pin, pcm.Length);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(langPtr);
                    if (vadModelPtr != IntPtr.Zero) Marshal.FreeHGlobal(vadModelPtr);
                }
                // Checked after the free, so the strings are released even when the result is
                // dropped.
                if (Volatile.Read(ref _round) != myRound) return;

                if (rc != 0)
                {
                    // Any nonzero return is reported with its code, and no text is read.
                    OnError?.Invoke("ASR_FAILED", "识别失败（whisper rc=" + rc + "）");
                    return;
                }

                var sb = new StringBuilder();
                // Each segment pointer is read as a NUL-terminated byte string.
                int nSegs = WhisperInterop.whisper_full_n_segments(ctx);
                for (int i = 0; i < nSegs; i++)
                {
                    var textPtr = WhisperInterop.whisper_full_get_segment_text(ctx, i);
                    if (textPtr != IntPtr.Zero)
                    {
                        // Segment texts are joined without a separator; only the whole result is
                        // trimmed.
                        // whisper.cpp's text is UTF-8, whatever the ANSI code page.
                        byte* s = (byte*)textPtr; int n = 0; while (s[n] != 0) n++;
                        sb.Append(Encoding.UTF8.GetString(s, n));
                    }
                }

                // An empty result is still passed to OnFinal, and Deliver emits it as stt_final.
                var text = sb.ToString().Trim();
                OnFinal?.Invoke(text);
            }

            /// <summary>
            /// silero VAD 模型：模型目录里任意一个 ggml-silero*.bin；没有就不做 VAD。
            /// </summary>
            private static string ResolveVadModel()
            {
                foreach (var dir in CandidateDirs())
                {
                    if (!Directory.Exists(dir)) continue;
                    var vadPath = Array.Find(Directory.GetFiles(dir, "ggml-silero*.bin"), _ => true);
                    if (vadPath != null) return vadPath;
                }
                return null;
            }
        }
    }
}
