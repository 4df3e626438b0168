/*
 * Offline text-to-speech with three back ends: a Kitten neural engine loaded on a background task,
 * an external Piper process, and Windows SAPI as the last resort. The constructor builds one voice
 * list (Kitten, then Piper models, then English SAPI voices), caches it as JSON and resolves the
 * stored rate and voice against it. Speak picks a back end from the selected voice name and what
 * is available. Kitten and Piper stream 16-bit mono PCM into an NAudio buffer on a worker task. A
 * shared generation counter lets Stop or a newer Speak abandon older playback, and silent or
 * failed neural output falls back to SAPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace StoryTalkWin.Services
{
    /// <summary>本机语音合成。完全离线。
    /// 发声优先级：
    ///   1. Kitten 离线神经音色（sherpa-onnx，APP 同款；用户模型目录或程序目录 tts/kitten）
    ///   2. Piper 模型（tts/voices/*.onnx）→ stdin 喂词、--output-raw 经 NAudio 播
    ///   3. Windows 语音（兜底）
    /// 三者都经 TtsMeter 计量，都上报 tts_start / tts_done。</summary>
    public sealed class TtsEngine
    {
        private readonly EventsBus _events;
        private readonly PrefsStore _prefs;
        private readonly TtsMeter _meter;
        private readonly SpeechSynthesizer _synth = new SpeechSynthesizer();
        /// <summary>
        /// Voice entries as dictionaries with keys name, label, sid, engine, locale, gender,
        /// quality and network; SetVoiceName, ResolveVoiceId and CurrentVoiceName all look voices
        /// up by these keys.
        /// </summary>
        private readonly List<Dictionary<string, object>> _voices = new();
        /// <summary>
        /// Cached serialization of _voices; it stays "[]" if serialization throws.
        /// </summary>
        private string _voicesJson = "[]";

        private const string PiperPrefix = "piper:";
        private const string KittenPrefix = "kitten:";
        /// <summary>
        /// Keyed by the second dash-separated part of a Piper model file name, e.g. "lessac" from
        /// "en_US-lessac-medium".
        /// </summary>
        private static readonly Dictionary<string, (string Label, string Gender)> PiperLabels = new()
        {
            ["lessac"] = ("小蓝 · 神经女声（推荐）", "female"),
            ["ryan"] = ("瑞恩 · 神经男声", "male"),
            ["amy"] = ("艾米 · 神经女声", "female"),
            ["joe"] = ("乔 · 神经男声", "male"),
        };
        /// <summary>
        /// Maps each "piper:&lt;stem&gt;" voice name to its .onnx path; filled only by
        /// DiscoverPiper.
        /// </summary>
        private readonly Dictionary<string, string> _piperModels = new();
        private string PiperDir => Path.Combine(AppContext.BaseDirectory, "tts");
        private string PiperExe => Path.Combine(PiperDir, "piper.exe");
        private bool PiperAvailable => _piperModels.Count > 0 && File.Exists(PiperExe);

        // Kitten（sherpa-onnx 引擎）— 首选离线音色；用户模型目录完整时优先，否则用程序目录 tts/kitten。
        private static string UserKittenDir => Path.Combine(VoicePack.ModelsDir, "tts", "kitten");
        /// <summary>
        /// A Kitten directory counts only when all four assets are present; a partial user copy is
        /// ignored in favour of the program directory.
        /// </summary>
        private static bool KittenOk(string dir) =>
            Directory.Exists(dir)
            && File.Exists(Path.Combine(dir, "model.fp32.onnx"))
            && File.Exists(Path.Combine(dir, "voices.bin"))
            && File.Exists(Path.Combine(dir, "tokens.txt"))
            && Directory.Exists(Path.Combine(dir, "espeak-ng-data"));
        private string KittenDir { get { string u = UserKittenDir; return KittenOk(u) ? u : Path.Combine(PiperDir, "kitten"); } }
        private bool KittenListed => KittenOk(KittenDir);
        /// <summary>
        /// Volatile because LoadKitten assigns it on a pool thread while Speak and the playback
        /// tasks read it on others.
        /// </summary>
        private volatile SherpaKittenEngine? _kitten;
        private bool KittenReady => _kitten != null;

        private float _rate = 1.0f, _pitch = 1.0f;
        private string _voiceName = "";
        /// <summary>
        /// Generation counter bumped by Speak and Stop; every background playback captures it and
        /// stops emitting or playing once it differs.
        /// </summary>
        private int _gen;
        /// <summary>
        /// Set only by Stop so the SAPI start event of a cancelled utterance is not reported;
        /// cleared by the cancelled completion or the next Speak.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Guards _pipeProc and _pipeWo, which the current stream task and StopPiperPlayback both
        /// touch.
        /// </summary>
        private readonly object _pipeLock = new();
        private Process? _pipeProc;
        private WaveOutEvent? _pipeWo;
        private bool _ready;

        /// <summary>
        /// Raised after the Kitten engine finishes loading and after ReloadOffline, so listeners
        /// can re-read VoicesJson and EngineName.
        /// </summary>
        public System.Action? OnChanged;

        public TtsEngine(EventsBus events, PrefsStore prefs, BillingClient billing)
        {
            _events = events; _prefs = prefs; _meter = new TtsMeter(billing);
            _voices = BuildVoices();
            try { _voicesJson = JsonSerializer.Serialize(_voices); } catch { }
            // Parsed with the invariant culture so "1.5" reads the same under any locale; an
            // unparsable or non-positive value becomes 1.0.
            _rate = float.TryParse(prefs.Get("rate", "1.0"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r) ? r : 1.0f;
            if (_rate <= 0) _rate = 1f;
            _pitch = float.TryParse(prefs.Get("pitch", "1.0"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float p) ? p : 1.0f;
            if (_pitch <= 0) _pitch = 1f;
            // Must run after _voices is built, because resolution looks the stored value up in
            // that list.
            _voiceName = ResolveVoiceId(prefs.Raw("voice")) ?? "";
            _synth.SpeakStarted += (_, _) =>
            {
                if (_stopRequested) return;
                _meter.OnStart(); _events.Emit("tts_start", "win");
            };
            _synth.SpeakCompleted += (_, e) =>
            {
                // A cancelled utterance is closed in the meter. Stop has already reported it, and a
                // newer Speak reports its own end. The flag is cleared for the next Speak.
                if (e.Cancelled) { _meter.OnDone(); _stopRequested = false; }
                else { _meter.OnDone(); _events.Emit("tts_done", "win"); }
            };
            _ready = true;
            // At this point Kitten is not yet loaded, so EngineName reports Piper or Windows
            // speech; LoadKitten reports again once Kitten is ready.
            _events.Emit("tts_ready", "1", EngineName);

            // Kitten 引擎在后台加载，就绪后再上报一次 tts_ready。
            if (KittenListed)
                _ = Task.Run(LoadKitten);
        }

        /// <summary>
        /// Runs on a pool thread. On success, the Kitten path becomes usable for the next Speak. On
        /// failure _kitten stays null, and Speak keeps routing to Piper or SAPI.
        /// </summary>
        private void LoadKitten()
        {
            try
            {
                _kitten = SherpaKittenEngine.Create(
                    Path.Combine(KittenDir, "model.fp32.onnx"),
                    Path.Combine(KittenDir, "voices.bin"),
                    Path.Combine(KittenDir, "tokens.txt"),
                    Path.Combine(KittenDir, "espeak-ng-data"),
                    2, 1f);
                // Listeners are told before tts_ready is emitted, so EngineName now reports the
                // Kitten engine and its voice count.
                OnChanged?.Invoke();
                _events.Emit("tts_ready", "1", EngineName);
            }
            catch (Exception ex) { LogEvent($"kitten 加载失败：{ex.Message}（piper/SAPI 兜底）"); }
        }

        /// <summary>重新发现本地音色（优先 kitten，其次 piper / SAPI），无需重启 app。</summary>
        public void ReloadOffline()
        {
            // The old engine is disposed and cleared first, so Speak cannot pick Kitten while the
            // list is rebuilt; it comes back only after the new background load.
            try { _kitten?.Dispose(); } catch { }
            _kitten = null;
            _voices.Clear();
            // Must be cleared before BuildVoices, because DiscoverPiper skips any name already
            // present and would otherwise list no Piper voices.
            _piperModels.Clear();
            _voices.AddRange(BuildVoices());      // 注：BuildVoices 会优先 kitten
            try { _voicesJson = JsonSerializer.Serialize(_voices); } catch { }
            // The stored preference is re-resolved because indexes and names in the new list may
            // differ from the old one.
            _voiceName = ResolveVoiceId(_prefs.Raw("voice")) ?? "";
            OnChanged?.Invoke();                  // 让 UI 拿到新列表
            _events.Emit("tts_ready", "1", EngineName);
            if (KittenListed) _ = Task.Run(LoadKitten);
        }

        /// <summary>Kitten 共 4 音色（按 APP 排序，非全集 sid 0..7）；
        /// tuple 字段 JSON 序列化为空对象——标签/性别必须写进字典。</summary>
        private static readonly (int Sid, string Name, string Gender)[] KittenVoices =
        {
            (7, "Kiki", "female"),   // 默认
            (4, "Hugo", "male"),
            (3, "Luna", "female"),
            (0, "Jasper", "male"),
        };

        /// <summary>
        /// Lists the four Kitten voices as soon as the assets exist on disk, before the engine has
        /// loaded, under names "kitten:&lt;sid&gt;".
        /// </summary>
        private List<Dictionary<string, object>> DiscoverKitten()
        {
            var list = new List<Dictionary<string, object>>();
            if (!KittenListed) return list;
            foreach (var (sid, name, gender) in KittenVoices)
                list.Add(new Dictionary<string, object>
                {
                    ["name"] = KittenPrefix + sid,
                    ["label"] = $"{name} · APP同款{(gender == "female" ? "女" : "男")}声",
                    ["sid"] = sid,
                    ["engine"] = "neural",
                    ["locale"] = "en-US",
                    ["gender"] = gender,
                    ["quality"] = 4,
                    ["network"] = false,
                });
            return list;
        }

        /// <summary>
        /// Plays one utterance through Kitten on a worker task, stopping any previous stream first;
        /// the caller has already bumped _gen.
        /// </summary>
        private void SpeakKitten(string text, int sid)
        {
            int gen = _gen;
            StopPiperPlayback();
            _ = Task.Run(() =>
            {
                WaveOutEvent? wo = null;
                BufferedWaveProvider? buf = null;
                bool started = false;
                try
                {
                    var tts = _kitten;
                    // The engine can be null here if ReloadOffline ran after Speak chose this
                    // path; the text then goes to SAPI.
                    if (tts == null) { SpeakSapi(text); return; }
                    int sampleRate = tts.SampleRate;
                    // 16-bit mono PCM: 2 bytes per frame, so a 24000 Hz model gives 48000 bytes
                    // per second.
                    var fmt = WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, sampleRate, 1, sampleRate * 2, 2, 16);
                    // ReadFully makes the player output silence while the buffer is empty, instead
                    // of ending between generated chunks.
                    buf = new BufferedWaveProvider(fmt) { BufferDuration = TimeSpan.FromSeconds(60), ReadFully = true };
                    wo = new WaveOutEvent();
                    lock (_pipeLock) _pipeWo = wo;
                    wo.Init(buf);
                    // The shared rate is clamped to 0.5–2.0 for Kitten, e.g. a rate of 3 becomes
                    // 2.0.
                    float speed = Math.Max(0.5f, Math.Min(2.0f, _rate));
                    // The callback receives each generated chunk of float samples; once the
                    // utterance is superseded it returns false and queues nothing more.
                    long total = tts.Generate(text, sid, speed, samples =>
                    {
                        if (gen != _gen) return false;
                        // float[-1,1] → 16-bit PCM LE
                        byte[] outBuf = new byte[samples.Length * 2];
                        for (int i = 0, o = 0; i < samples.Length; i++)
                        {
                            float f = samples[i];
                            // Samples are clipped to [-1, 1] and scaled by 32767, then written low
                            // byte first: 0.5 gives 16383, stored as 0xFF, 0x3F.
                            if (f > 1f) f = 1f; else if (f < -1f) f = -1f;
                            short s = (short)(f * 32767f);
                            outBuf[o++] = (byte)s;
                            outBuf[o++] = (byte)(s >>> 8);
                        }
                        // The meter, the start event and playback begin with the first chunk, so
                        // sound starts before the whole sentence is generated.
                        if (!started)
                        {
                            started = true;
                            _meter.OnStart(); _events.Emit("tts_start", "win");
                            wo.Play();
                        }
                        buf.AddSamples(outBuf, 0, outBuf.Length);
                        return true;
                    });
                    while (gen == _gen && buf.BufferedBytes > 0) Thread.Sleep(40);
                    try { wo.Stop(); } catch { }
                    Thread.Sleep(150);
                    // A superseded utterance ends here without tts_done; Stop or the newer Speak
                    // reports its own end.
                    if (gen != _gen) return;
                    // Zero samples means the meter was never started, so SAPI can speak the text
                    // and report start and done itself.
                    if (total == 0)
                    {
                        // 生成零样本——先日志（speak 行已含 text），再兜底。
                        LogEvent("kitten NO-OUTPUT（text 见上一行 speak）→ 回退 SAPI");
                        SpeakSapi(text); return;
                    }
                    LogEvent($"kitten ok samples={total} ≈{(double)total / tts.SampleRate:F1}s");
                    _meter.OnDone(); _events.Emit("tts_done", "win");
                }
                catch { if (gen == _gen) SpeakSapi(text); }
                finally
                {
                    // The shared reference is cleared only if it is still this player, since a
                    // newer Speak may already have set its own.
                    lock (_pipeLock) { if (_pipeWo == wo) _pipeWo = null; }
                    try { wo?.Dispose(); } catch { }
                }
            });
        }

        public bool IsReady => _ready;
        /// <summary>
        /// Always true; every path here is local.
        /// </summary>
        public bool UsingOffline => true;
        public string VoicesJson => _voicesJson;
        public string Describe => EngineName;
        /// <summary>
        /// The count is the whole combined list, so with Kitten ready it also includes Piper and
        /// SAPI entries.
        /// </summary>
        public string EngineName
        {
            get
            {
                if (KittenReady)
                    return "离线神经语音 · " + _voices.Count + " 个音色（APP同款）";
                if (PiperAvailable)
                    return "本地神经语音 · " + _voices.Count + " 个音色";
                return "Windows 语音 · " + _voices.Count + " 个音色";
            }
        }
        public string CurrentVoiceName
        {
            get
            {
                var target = _voices.FirstOrDefault(v => (string)v["name"] == _voiceName);
                // Falls back to the first voice's label when the selected name is not in the list,
                // and to "" when the list is empty.
                return (string)(target != null ? target["label"] : (_voices.Count > 0 ? _voices[0]["label"] : ""));
            }
        }

        /// <summary>
        /// Entry point for one utterance: it invalidates any running playback and routes the text
        /// to Kitten, Piper or SAPI.
        /// </summary>
        public void Speak(string text)
        {
            string t = (text ?? "").Trim();
            // Blank text is answered with tts_done at once and does not change _gen, so playback
            // already running goes on.
            if (t.Length == 0) { _events.Emit("tts_done"); return; }
            _gen++; _stopRequested = false;
            // 本机发声优先级：Kitten(离线神经，APP 同款) > Piper > SAPI(兜底)。
            // Kitten 声音名为 "kitten:NN"（4 音色之一）；Piper 为 "piper:<key>"。
            int kittenSid = -1;
            // Only names with the Kitten prefix produce a sid; all other names leave kittenSid at
            // -1.
            if (_voiceName.StartsWith(KittenPrefix))
                int.TryParse(_voiceName.Substring(KittenPrefix.Length), out kittenSid);

            // Kitten takes any voice name that is not an installed Windows voice whenever Piper is
            // unavailable. A kitten voice chosen before the background load finishes falls through
            // to SAPI.
            if (KittenReady && (kittenSid >= 0 || (!PiperAvailable && SelectVoice() == null)))
            {
                // 未选或选了未知 sid 时用默认音色（列表首位）。
                int sid = kittenSid >= 0 ? kittenSid : KittenVoices[0].Sid;
                // A sid not among the four listed falls back to the first entry, e.g. "kitten:5"
                // plays sid 7.
                LogRoute($"kitten sid={(KittenVoices.Any(v => v.Sid == sid) ? sid : KittenVoices[0].Sid)}", t);
                SpeakKitten(t, KittenVoices.Any(v => v.Sid == sid) ? sid : KittenVoices[0].Sid);
                return;
            }
            // Piper takes an empty selection or a Piper name; a Kitten name whose engine is not
            // loaded yet reaches the SAPI branch instead.
            if (PiperAvailable && (_voiceName.Length == 0 || _voiceName.StartsWith(PiperPrefix)))
            {
                // An unknown Piper name uses the first registered model.
                string modelPath = _voiceName.StartsWith(PiperPrefix) && _piperModels.TryGetValue(_voiceName, out var m)
                    ? m : _piperModels.Values.First();
                LogRoute($"piper ready={KittenReady}", t);
                SpeakPiper(t, modelPath);
            }
            else
            {
                LogRoute($"sapi kittenReady={KittenReady} piper={PiperAvailable}", t);
                // A SAPI call with a Kitten or Piper name finds no installed voice of that name
                // and uses SAPI's own English fallback.
                SpeakSapi(t);
            }
        }

        // text 为「当前一段要念的字」——日志留这段开头，便于排查。
        private static void LogRoute(string route, string text)
        {
            try
            {
                // The log lives in LocalApplicationData\StoryTalk\tts_log.txt and is deleted once
                // it passes 256,000 bytes, then started afresh.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk");
                string file = Path.Combine(dir, "tts_log.txt");
                Directory.CreateDirectory(dir);
                if (File.Exists(file) && new FileInfo(file).Length > 256_000) File.Delete(file);
                // Only the first 48 characters are logged, with line breaks flattened, while
                // chars= reports the full length.
                string t = (text ?? "").Replace('\n', ' ');
                if (t.Length > 48) t = t.Substring(0, 48);
                File.AppendAllText(file, $"{DateTime.Now:MM-dd HH:mm:ss}  speak {route} chars={(text ?? "").Length} \"{t}\"{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Writes a free-form line to the same file with the same size limit. Logging failures are
        /// swallowed so speech never fails because of the log.
        /// </summary>
        private static void LogEvent(string line)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk");
                string file = Path.Combine(dir, "tts_log.txt");
                Directory.CreateDirectory(dir);
                if (File.Exists(file) && new FileInfo(file).Length > 256_000) File.Delete(file);
                File.AppendAllText(file, $"{DateTime.Now:MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
            catch { }
        }

        private void SpeakSapi(string t)
        {
            // Cancelling pending speech raises a cancelled SpeakCompleted, which closes the
            // previous meter interval before the new prompt starts.
            _synth.SpeakAsyncCancelAll();
            try
            {
                // Maps the rate onto SAPI's -10..10 scale as (rate − 1) × 5: 1.0 → 0, 1.5 → 2.5 →
                // 2 (round half to even), 4.0 → 15 → 10.
                _synth.Rate = (int)Math.Round(Math.Max(-10, Math.Min(10, (_rate - 1) * 5)));
                var voice = SelectVoice();
                if (voice != null) _synth.SelectVoice(voice.VoiceInfo.Name);
                else
                {
                    try
                    {
                        // Without a matching selection, the first enabled English voice is used,
                        // preferring names containing Natural or Online, then en-US cultures.
                        var any = _synth.GetInstalledVoices()
                            .Where(v => v.Enabled && v.VoiceInfo?.Culture != null &&
                                        v.VoiceInfo.Culture.TwoLetterISOLanguageName == "en")
                            .OrderBy(v => (v.VoiceInfo.Name.Contains("Natural") || v.VoiceInfo.Name.Contains("Online")) ? 0 : 1)
                            .ThenBy(v => v.VoiceInfo.Culture.Name.StartsWith("en-US") ? 0 : 1)
                            .FirstOrDefault();
                        // If no English voice exists, the synthesizer keeps whatever voice it had.
                        if (any != null) _synth.SelectVoice(any.VoiceInfo.Name);
                    }
                    catch { }
                }
                // Returns at once; the SpeakStarted and SpeakCompleted handlers set up in the
                // constructor do the metering and events.
                _synth.SpeakAsync(new Prompt(t));
            }
            catch (Exception ex) { LogEvent($"sapi 异常：{ex.Message}"); _events.Emit("tts_error", "", "TTS 启动失败"); }
        }

        /// <summary>
        /// Plays one utterance by piping text into piper.exe and streaming its raw PCM output; _gen
        /// has already been bumped by Speak.
        /// </summary>
        private void SpeakPiper(string text, string modelPath)
        {
            int gen = _gen;
            StopPiperPlayback();
            _ = Task.Run(() =>
            {
                Process? p = null;
                WaveOutEvent? wo = null;
                BufferedWaveProvider? buf = null;
                try
                {
                    // Piper's length scale is the inverse of the rate, clamped to 0.4–2.5: rate 2
                    // gives 0.50, rate 0.2 gives 2.50.
                    double length = Math.Max(0.4, Math.Min(2.5, 1.0 / Math.Max(0.4, _rate)));
                    var psi = new ProcessStartInfo
                    {
                        FileName = PiperExe,
                        WorkingDirectory = PiperDir,
                        Arguments = $"--model \"{modelPath}\" --length-scale {length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} --output-raw",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    p = Process.Start(psi)!;
                    // Registered under the lock so Stop or a newer Speak can kill this process.
                    lock (_pipeLock) { _pipeProc = p; }
                    string errTail = "";
                    // Keeps only the most recent stderr line, for the no-output log entry.
                    p.ErrorDataReceived += (_, e) => { if (e.Data != null) Interlocked.Exchange(ref errTail, e.Data); };
                    p.BeginErrorReadLine();
                    // Line breaks are flattened so the text goes in as one line. Closing stdin
                    // ends the input, which lets piper finish and exit; the wait loop needs that
                    // exit. Piper reads UTF-8, whatever the console's code page.
                    try { byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text.Replace('\r', ' ').Replace('\n', ' ')); p.StandardInput.BaseStream.Write(utf8, 0, utf8.Length); p.StandardInput.Close(); }
                    catch { }

                    int sampleRate = SampleRateFor(modelPath);
                    var fmt = WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, sampleRate, 1, sampleRate * 2, 2, 16);
                    // The same 16-bit mono format as Kitten, at the model's own sample rate;
                    // ReadFully keeps the device fed with silence between reads.
                    buf = new BufferedWaveProvider(fmt) { BufferDuration = TimeSpan.FromSeconds(60), DiscardOnBufferOverflow = false, ReadFully = true };
                    wo = new WaveOutEvent();
                    lock (_pipeLock) { _pipeWo = wo; }
                    wo.Init(buf);
                    bool firstChunk = false;
                    Process pp = p;
                    // Reads stdout in 16 KB blocks on its own task, so the loop below can watch
                    // for supersession while reading blocks.
                    var stdoutTask = Task.Run(() =>
                    {
                        var st = pp.StandardOutput.BaseStream;
                        var rb = new byte[16384];
                        try
                        {
                            int n;
                            while ((n = st.Read(rb, 0, rb.Length)) > 0)
                            {
                                if (gen != _gen) return;
                                // The first block of audio starts the meter, the start event and
                                // playback.
                                if (!firstChunk)
                                {
                                    firstChunk = true;
                                    _meter.OnStart(); _events.Emit("tts_start", "win");
                                    wo!.Play();
                                }
                                buf!.AddSamples(rb, 0, n);
                            }
                        }
                        catch { }
                    });
                    // Polls every 40 ms. It finishes only when the process has exited, stdout is
                    // fully read and the buffer has drained. If superseded, it stops the player,
                    // kills the process tree and returns without tts_done.
                    while (true)
                    {
                        if (gen != _gen)
                        {
                            try { wo.Stop(); } catch { }
                            try { if (!p.HasExited) p.Kill(true); } catch { }
                            return;
                        }
                        if (p.HasExited && stdoutTask.IsCompleted && buf.BufferedBytes == 0) break;
                        Thread.Sleep(40);
                    }
                    try { wo.Stop(); } catch { }
                    Thread.Sleep(150);
                    if (gen != _gen) return;
                    // No block was ever read, so the meter never started; the exit code and last
                    // stderr line are logged and SAPI speaks the text.
                    if (!firstChunk)
                    {
                        // 零音频：诊断落日志后 SAPI 兜底这段。
                        LogEvent($"piper NO-OUTPUT exit={p.ExitCode} stderr={errTail} → 回退 SAPI");
                        SpeakSapi(text);
                        return;
                    }
                    _meter.OnDone();
                    _events.Emit("tts_done", "win");
                }
                catch { if (gen == _gen) SpeakSapi(text); }
                finally
                {
                    // Each shared reference is cleared only if it still belongs to this utterance,
                    // so a newer one is left alone.
                    lock (_pipeLock)
                    {
                        if (_pipeWo == wo) _pipeWo = null;
                        if (_pipeProc == p) _pipeProc = null;
                    }
                    try { wo?.Dispose(); } catch { }
                    try { p?.Dispose(); } catch { }
                }
            });
        }

        // 取 sample_rate（默认 22050）。读 ONNX 同名 .json。
        private static int SampleRateFor(string modelPath)
        {
            // Reads "<model>.onnx.json" and takes audio.sample_rate; a missing file, missing key
            // or bad JSON gives 22050.
            try
            {
                var json = File.ReadAllText(modelPath + ".json");
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.GetProperty("audio").GetProperty("sample_rate").GetInt32();
            }
            catch { return 22050; }
        }

        /// <summary>
        /// Deletes f if it exists, ignoring null and any IO error.
        /// </summary>
        private static void TryDelete(string? f) { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>停止当前流播。仅停 NAudio + 杀进程，不动 _gen。</summary>
        private void StopPiperPlayback()
        {
            // Stops whichever stream player is registered, Kitten's or Piper's, and kills a
            // running Piper process with its child tree. It leaves _gen alone, so callers must
            // bump it for the worker tasks to give up.
            lock (_pipeLock)
            {
                try { _pipeWo?.Stop(); } catch { }
                try { if (_pipeProc != null && !_pipeProc.HasExited) _pipeProc.Kill(true); } catch { }
                _pipeWo = null; _pipeProc = null;
            }
        }

        // ─── 音色 ───
        private List<Dictionary<string, object>> DiscoverPiper()
        {
            // Returns nothing unless both piper.exe and tts/voices exist; models are taken in
            // ordinal file-name order so the list order is stable.
            var list = new List<Dictionary<string, object>>();
            try
            {
                if (!File.Exists(PiperExe)) return list;
                string dir = Path.Combine(PiperDir, "voices");
                if (!Directory.Exists(dir)) return list;
                foreach (string onnx in Directory.GetFiles(dir, "*.onnx").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string stem = Path.GetFileNameWithoutExtension(onnx);
                    string name = PiperPrefix + stem;
                    // Names already registered are skipped, which is why ReloadOffline clears
                    // _piperModels first.
                    if (_piperModels.ContainsKey(name)) continue;
                    // "en_US-lessac-medium" gives locale "en-US" and key "lessac"; a stem without
                    // a dash uses the whole stem for both.
                    string[] parts = stem.Split('-');
                    string locale = parts.Length >= 1 ? parts[0].Replace('_', '-') : "en-US";
                    string key = parts.Length >= 2 ? parts[1] : stem;
                    string label, gender;
                    // A key missing from PiperLabels gets the key itself plus a generic label and
                    // an empty gender.
                    if (!PiperLabels.TryGetValue(key, out var meta))
                    {
                        gender = ""; label = key + " · 神经音色";
                    }
                    else (label, gender) = meta;
                    _piperModels[name] = onnx;
                    list.Add(new Dictionary<string, object>
                    {
                        ["name"] = name, ["label"] = label, ["sid"] = list.Count,
                        ["engine"] = "neural", ["locale"] = locale, ["gender"] = gender,
                        ["quality"] = 3, ["network"] = false,
                    });
                }
            }
            catch { }
            return list;
        }

        private List<Dictionary<string, object>> BuildVoices()
        {
            // Order matters: Kitten first, then Piper, then SAPI, so entry 0 is the default voice
            // for DefaultVoiceId.
            var list = DiscoverKitten();                 // 离线神经 · APP 同款（首位）
            list.AddRange(DiscoverPiper());              // 离线神经 · Piper 模型
            // Windows 语音做兜底：只留 en，按地区 / 性别 / 名称排序后
            List<InstalledVoice> all;
            try
            {
                // A separate synthesizer only lists voices, so enumeration does not touch the
                // instance used for speaking.
                using var s = new SpeechSynthesizer();
                all = s.GetInstalledVoices().Where(v => v.Enabled && v.VoiceInfo != null && v.VoiceInfo.Culture != null &&
                    v.VoiceInfo.Culture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase)).ToList();
            }
            catch { all = new List<InstalledVoice>(); }
            // SAPI voices are sorted en-US, then en-GB, then other English, then female before
            // male before unknown, then by name.
            var sapiVoices = all.OrderBy(v => LocaleRank(v)).ThenBy(v => GenderRank(v)).ThenBy(v => v.VoiceInfo.Name, StringComparer.Ordinal).ToList();
            list.AddRange(sapiVoices.Select(v => new Dictionary<string, object>
            {
                ["name"] = v.VoiceInfo.Name, ["label"] = v.VoiceInfo.Name, ["sid"] = 0,
                ["engine"] = "neural", ["locale"] = v.VoiceInfo.Culture?.Name ?? "en-US",
                ["gender"] = GenderName(v), ["quality"] = QualityRank(v), ["network"] = false,
            }));
            // Every sid is rewritten to the entry's index, which is what the "n:<index>" selectors
            // in SetVoiceName and ResolveVoiceId count on.
            for (int i = 0; i < list.Count; i++) list[i]["sid"] = i;
            return list;
        }

        private static int LocaleRank(InstalledVoice v) => v.VoiceInfo.Culture?.Name switch
        {
            string c when c.StartsWith("en-US", StringComparison.OrdinalIgnoreCase) => 0,
            string c when c.StartsWith("en-GB", StringComparison.OrdinalIgnoreCase) => 1,
            _ => 2,
        };
        /// <summary>
        /// Female ranks first (0), then male (1), then any other gender (2).
        /// </summary>
        private static int GenderRank(InstalledVoice v) => v.VoiceInfo.Gender == VoiceGender.Male ? 1 : (v.VoiceInfo.Gender == VoiceGender.Female ? 0 : 2);
        private static string GenderName(InstalledVoice v) => v.VoiceInfo.Gender == VoiceGender.Male ? "male" : (v.VoiceInfo.Gender == VoiceGender.Female ? "female" : "");
        /// <summary>
        /// Names containing Natural or Online score 2, all others 0.
        /// </summary>
        private static int QualityRank(InstalledVoice v) => (v.VoiceInfo.Name ?? "").Contains("Natural") || (v.VoiceInfo.Name ?? "").Contains("Online") ? 2 : 0;
        /// <summary>
        /// Returns the installed SAPI voice whose name equals the selection exactly. An empty or
        /// Piper name returns null, as does any lookup error. Speak uses this to tell whether a
        /// name is a Windows voice.
        /// </summary>
        private InstalledVoice? SelectVoice()
        {
            try
            {
                if (_voiceName.Length > 0 && !_voiceName.StartsWith(PiperPrefix))
                    return _synth.GetInstalledVoices().FirstOrDefault(v => v.VoiceInfo.Name == _voiceName);
            }
            catch { }
            return null;
        }

        public void Stop()
        {
            // Bumping _gen makes the stream tasks quit without tts_done, and the flag hides the
            // start event of a cancelled SAPI utterance; this method reports tts_done "stopped"
            // itself.
            _gen++; _stopRequested = true;
            StopPiperPlayback();                          // 也停掉流式播放
            _synth.SpeakAsyncCancelAll();
            _events.Emit("tts_done", "stopped");
        }
        /// 退出前冲刷未提交的离线字符计量（见 TtsMeter.FlushSynchronously）
        public void FlushBilling() => _meter.FlushSynchronously();
        public void SetAuthToken(string? token) => _meter.SetToken(token);
        /// <summary>
        /// Non-positive values become 1.0; the new rate applies from the next Speak.
        /// </summary>
        public void SetRate(float v) => _rate = v <= 0 ? 1.0f : v;
        public void SetPitch(float v) => _pitch = v <= 0 ? 1.0f : v;
        /// <summary>
        /// Empty or "auto" selects the default; "n:2" selects entry 2, and an out-of-range or
        /// unparsable index leaves the selection unchanged. Any other value matches a label or a
        /// name, and no match also leaves it unchanged.
        /// </summary>
        public void SetVoiceName(string? name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0 || n == "auto") { _voiceName = DefaultVoiceId(); return; }
            if (n.StartsWith("n:"))
            {
                if (int.TryParse(n.Substring(2), out int idx) && idx >= 0 && idx < _voices.Count) _voiceName = (string)_voices[idx]["name"];
                return;
            }
            var f = _voices.FirstOrDefault(v => (string)v["label"] == n || (string)v["name"] == n);
            if (f != null) _voiceName = (string)f["name"];
        }
        /// <summary>
        /// Intentionally empty; there is no other engine to switch to.
        /// </summary>
        public void SetEngine(string? id) { /* Windows 单机离线 */ }

        private string DefaultVoiceId()
        {
            // 默认 = 列表第 0 项（Kitten 时为 Kiki；Piper/SAPI 时为它们的第 0 项）
            return _voices.Count > 0 ? (string)_voices[0]["name"] : "";
        }
        /// <summary>
        /// Resolves a stored preference the same way SetVoiceName does, except that anything
        /// unresolved falls back to the default voice instead of keeping the current one.
        /// </summary>
        private string ResolveVoiceId(string? stored)
        {
            string s = (stored ?? "").Trim();
            if (s.StartsWith("n:"))
            {
                if (int.TryParse(s.Substring(2), out int idx) && idx >= 0 && idx < _voices.Count) return (string)_voices[idx]["name"];
                return DefaultVoiceId();
            }
            if (s.Length > 0 && s != "auto")
            {
                // 兼容老数据直接写 voice name / 中文 label
                var f = _voices.FirstOrDefault(v => (string)v["name"] == s || (string)v["label"] == s);
                if (f != null) return (string)f["name"];
            }
            return DefaultVoiceId();
        }
    }
}
