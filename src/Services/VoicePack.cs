/*
 * Downloads a zipped model pack over HTTP to a temp file, extracts it into a staging folder under
 * local app data, checks file sizes against an optional manifest.json, and then copies each entry
 * into the models folder. Start runs this pipeline on a background task. Every state change goes
 * through Set, which stores the fields and sends the onUpdate callback through the toUi delegate.
 * Whether the pack is installed comes only from IsInstalled inspecting the models folder, at
 * construction and in RefreshFromDisk. Cancel signals the token given to the download, and a
 * failure or cancellation deletes the temp zip and the staging folder.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace StoryTalkWin.Services;

/// <summary>
/// 语音包管理器。
///
/// 下载 `voice-pack-v1.zip`，解包到 <c>%LOCALAPPDATA%\StoryTalk\models-staging</c>，
/// 按 manifest 核对文件大小后合并进 <c>models</c>，安装完成后才删 zip。
///
/// 「是否已装」的唯一真相源**就是磁盘上的模型文件**，不看任何标记。
///
/// 不变量：
/// - staging 不污染 models，失败时只清理 staging
/// - 取消只是取消下载并丢弃半成品；已进入安装阶段的解包照常跑完。
/// </summary>
public sealed class VoicePack
{
    // ── 对外状态 ──

    public enum PackState { Idle, Downloading, Installing, Ready, Error }

    /// <summary>
    /// Used when the voice_pack_url preference is empty after trimming.
    /// </summary>
    public const string DefaultUrl = "https://files.example/download/voice-pack-v1.zip";
    /// <summary>
    /// Used as the total when the response has no Content-Length, as the base of the disk-space
    /// precheck, and as the total reported in the Error and Idle states.
    /// </summary>
    public const long ExpectedBytes = 601_132_052; // 兜底；实际以 Content-Length 为准

    /// <summary>
    /// One shared client with no overall timeout, so a download can only be stopped through the
    /// cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        // 不要对文件下载设 HttpClient.Timeout（大文件会被误杀）。
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly PrefsStore _prefs;
    /// <summary>
    /// Receives the state, the bytes received, the total bytes and the error text, in that order.
    /// </summary>
    private readonly Action<PackState, long, long, string> _onUpdate;
    private readonly Action<Action> _toUi;

    private CancellationTokenSource? _cts;
    private PackState _state = PackState.Idle;
    private long _got;
    private long _total = ExpectedBytes;
    private string _err = "";

    public VoicePack(PrefsStore prefs, Action<PackState, long, long, string> onUpdate, Action<Action>? toUi)
    {
        _prefs = prefs;
        _onUpdate = onUpdate;
        _toUi = toUi ?? (a => a());
        // The starting state comes only from the disk, so a new instance is either Ready or Idle.
        _state = IsInstalled() ? PackState.Ready : PackState.Idle;
    }

    /// <summary>装在 LocalApplicationData 下（免 admin）。</summary>
    private static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk");

    public static string ModelsDir => Path.Combine(DataDir, "models");
    private static string StagingDir => Path.Combine(DataDir, "models-staging");

    public string StateName => NameOf(_state);

    /// <summary>
    /// Idle, and any value not listed, map to "idle".
    /// </summary>
    public static string NameOf(PackState s) => s switch
    {
        PackState.Downloading => "downloading",
        PackState.Installing => "installing",
        PackState.Ready => "ready",
        PackState.Error => "error",
        _ => "idle",
    };

    /// <summary>进度快照，给 webview 镜像态用。</summary>
    public Dictionary<string, object> Mirror() => new()
    {
        ["state"] = StateName, ["got"] = _got, ["total"] = _total, ["err"] = _err,
    };

    // ── 磁盘判定：唯一真相源 ──

    /// <summary>
    /// 磁盘上是否「确实有」本地识别模型：已知模型文件之一存在，或 models 下有 >10MB 的 *.bin。
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            var dir = ModelsDir;
            if (!Directory.Exists(dir)) return false;
            foreach (var name in new[]
                     {
                         "ggml-medium.en-q5_0.bin", "ggml-medium.en.bin", "ggml-small.en.bin", "ggml-base.en.bin",
                         "ggml-tiny.en.bin", "ggml-small.bin", "ggml-base.bin", "ggml-tiny.bin",
                     })
            {
                if (File.Exists(Path.Combine(dir, name))) return true;
            }

            // 兜底：任何一个 > 10MB 的 bin 都算
            foreach (var f in Directory.GetFiles(dir, "*.bin"))
            {
                var info = new FileInfo(f);
                // The threshold is 10,485,760 bytes; a 5 MB .bin file does not count, and GetFiles
                // without a SearchOption looks only at the top folder.
                if (info.Length > 10L * 1024 * 1024) return true;
            }
        }
        catch
        {
            // 读盘异常当作没装（避免误判为已装导致漏下载）。
        }
        return false;
    }

    /// <summary>拿磁盘真相刷新 _state（下载中/装中留给 Start()，不动）。</summary>
    public void RefreshFromDisk()
    {
        // An in-progress download or install is not overwritten by a disk check.
        if (_state == PackState.Downloading || _state == PackState.Installing) return;
        _state = IsInstalled() ? PackState.Ready : PackState.Idle;
    }

    // ── 下载 / 校验 / 解包 ──

    /// <summary>开始后台下载。地址优先读偏好 voice_pack_url，回落 DefaultUrl。幂等，下载中重复调用直接返回。</summary>
    public void Start()
    {
        // Only Idle and Error can start a download, so Error allows a retry while Ready blocks a
        // reinstall.
        if (_state == PackState.Downloading || _state == PackState.Installing || _state == PackState.Ready) return;

        // A null preference value is treated like an empty one.
        var raw = (_prefs.Get("voice_pack_url", "") ?? "").Trim();
        if (raw.Length == 0) raw = DefaultUrl;
        // Only absolute http or https addresses pass; a relative path or an ftp address goes
        // straight to Error without any download.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Set(PackState.Error, 0, ExpectedBytes, "语音包地址无效：" + raw);
            return;
        }

        // 601,132,052 × 3 = 1,803,396,156 bytes must be free, covering the zip, the extracted copy
        // and the copy in models.
        var needBytes = ExpectedBytes * 3; // zip + 解包到 staging + 拷进 models
        try
        {
            var drv = new DriveInfo(Path.GetPathRoot(DataDir) ?? "C:\\");
            var free = drv.AvailableFreeSpace;
            // A reported free space of 0 skips the check instead of failing it.
            if (free > 0 && free < needBytes)
            {
                Set(PackState.Error, 0, ExpectedBytes, "磁盘空间不足（还差约 " + Human(needBytes - free) + "），清理后再试");
                return;
            }
        }
        catch { /* 取不到就跳过预检 */ }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _got = 0;
        _total = ExpectedBytes;
        Set(PackState.Downloading, 0, _total, "");

        // 后台 Task 的异常全部包 try/catch 并经 Set 路由回 UI 线程。
        _ = Task.Run(async () =>
        {
            // A unique temp name, so leftover zips from earlier runs do not collide.
            var zip = Path.Combine(Path.GetTempPath(), "voice-pack-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                await DownloadAsync(uri, zip, token).ConfigureAwait(false);
                await InstallAsync(zip).ConfigureAwait(false);
                TryDelete(zip);
                // The received count is set to the total, so the mirror shows 100% when Ready.
                _got = _total;
                Set(PackState.Ready, _got, _total, "");
            }
            catch (OperationCanceledException)
            {
                // Cancellation cleans up like a failure but returns to Idle with no error text.
                TryDelete(zip);
                TryDeleteDir(StagingDir);
                _got = 0;
                Set(PackState.Idle, 0, ExpectedBytes, "");
            }
            catch (Exception e)
            {
                TryDelete(zip);
                TryDeleteDir(StagingDir);
                _got = 0;
                Set(PackState.Error, 0, ExpectedBytes, e.Message);
            }
        });
    }

    public void Cancel()
    {
        // Outside Downloading and Installing this does nothing.
        if (_state != PackState.Downloading && _state != PackState.Installing) return;
        try { _cts?.Cancel(); } catch { /* ignore */ }
    }

    /// <summary>
    /// 边收边落盘下载，~300ms 节拍回调。
    /// 循环结束后对实写字节数 vs Content-Length 做核对（防止「没下满但解包成功」的假象）。
    /// </summary>
    private async Task DownloadAsync(Uri uri, string dest, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.TryAddWithoutValidation("User-Agent", "StoryTalkWin/voice-pack");
        using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"语音包下载失败：服务器返回 {(int)resp.StatusCode}");

        // _total is updated here, so Mirror and the final Ready state use the server's size.
        var total = resp.Content.Headers.ContentLength ?? ExpectedBytes;
        _total = total;
        using Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using FileStream dst = new(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        var buf = new byte[64 * 1024];
        long got = 0;
        // Environment.TickCount is in milliseconds and is used only for the difference measured
        // below.
        long lastMs = Environment.TickCount;
        while (true)
        {
            var n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false);
            if (n <= 0) break;
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            got += n;
            _got = got;
            // ~300ms 节拍回调（不每包打一次，撑爆主线程）
            var now = Environment.TickCount;
            // Example: with chunks arriving every 50 ms, about one callback goes out per six
            // chunks; the got >= total test makes sure the last chunk is always reported.
            if (now - lastMs >= 300 || got >= total)
            {
                lastMs = now;
                // Copied into a local so the queued callback reports the count at this moment, not
                // a later one.
                long g = got;
                _toUi(() => _onUpdate(PackState.Downloading, g, total, ""));
            }
        }

        // 按实写字节与 Content-Length 对齐校验（服务器可能提前断流）
        if (total > 0 && got < total)
            throw new Exception($"下载不完整（{Human(got)} / {Human(total)}）");
    }

    /// <summary>解包进 models-staging → 按 manifest 核对文件大小 → 逐文件 copy 合并进 models。</summary>
    private async Task InstallAsync(string zip)
    {
        // Called from the background task; Set sends the callback through _toUi.
        Set(PackState.Installing, _got, _total, "");
        await Task.Run(() =>
        {
            // Leftover staging is removed first, because this ExtractToDirectory overload throws
            // when a file already exists.
            TryDeleteDir(StagingDir);
            Directory.CreateDirectory(StagingDir);

            ZipFile.ExtractToDirectory(zip, StagingDir);

            // 用 manifest.json 的 files 清单逐项按相对路径与期望字节核对。
            // 每一个 manifest 条目都必须真存在且大小一致，缺任何一个都拒装。
            var manifestPath = Path.Combine(StagingDir, "manifest.json");
            if (File.Exists(manifestPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                if (doc.RootElement.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in files.EnumerateArray())
                    {
                        // Entries without both path and bytes are skipped, not rejected.
                        if (!entry.TryGetProperty("path", out var pEl) ||
                            !entry.TryGetProperty("bytes", out var bEl)) continue;
                        var rel = pEl.GetString() ?? "";
                        long expect = bEl.GetInt64();
                        // manifest 用 "/"，本机换成 DirectorySeparatorChar 再拼路径。
                        var local = Path.Combine(StagingDir, rel.Replace('/', Path.DirectorySeparatorChar));
                        // A throw here reaches the catch in Start, which deletes staging and sets
                        // Error; models is untouched because copying has not started.
                        if (!File.Exists(local)) throw new Exception("语音包不完整（缺 " + rel + "）");
                        long actual = new FileInfo(local).Length;
                        if (actual != expect)
                            throw new Exception($"语音包不完整（{rel} 应为 {expect} 字节，实际 {actual}）");
                    }
                }
                // 如果 manifest.files 不是数组（格式异常），跳过核对。
            }
            // manifest.json 不存在则跳过核对（兜底包可能不带 manifest）。

            Directory.CreateDirectory(ModelsDir);
            // 逐文件按相对路径合并——绝不能整目录移动替换。
            foreach (var sub in Directory.GetFileSystemEntries(StagingDir))
            {
                // Only top-level entries are walked here; subfolders are merged recursively.
                var name = Path.GetFileName(sub);
                // The manifest is used only for checking and is not copied into models.
                if (name == "manifest.json") continue;
                var target = Path.Combine(ModelsDir, name);
                // Files with the same name in models are overwritten, and files that exist only in
                // models are kept.
                if (Directory.Exists(sub))
                    MergeDir(sub, target);
                else
                    File.Copy(sub, target, overwrite: true);
            }
            // Staging is deleted only after every copy succeeds; a copy failure throws and leaves
            // cleanup to the catch in Start.
            TryDeleteDir(StagingDir);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Recursively creates dst and copies every file, overwriting files with the same name and
    /// leaving other files in dst untouched.
    /// </summary>
    private static void MergeDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var entry in Directory.GetFileSystemEntries(src))
        {
            var target = Path.Combine(dst, Path.GetFileName(entry));
            if (Directory.Exists(entry))
                MergeDir(entry, target);
            else
                File.Copy(entry, target, overwrite: true);
        }
    }

    // ── 内部工具 ──

    private void Set(PackState st, long got, long total, string err)
    {
        // A null error becomes "", and the values are copied into locals so the queued callback
        // sees this exact snapshot.
        _state = st; _got = got; _total = total; _err = err ?? "";
        long g = got, t = total;
        string e = _err;
        _toUi(() => _onUpdate(st, g, t, e));
    }

    /// <summary>
    /// Errors while deleting are ignored, so cleanup never replaces the original failure.
    /// </summary>
    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { /* ignore */ } }
    private static void TryDeleteDir(string p) { try { if (Directory.Exists(p)) Directory.Delete(p, recursive: true); } catch { /* ignore */ } }
    /// <summary>
    /// Example: 1,536 MB is shown as "1.5GB" and 500 MB as "500MB"; sizes below 1024 MB are rounded
    /// to whole megabytes.
    /// </summary>
    private static string Human(long n)
    {
        double mb = n / 1024.0 / 1024.0;
        if (mb >= 1024) return (mb / 1024.0).ToString("0.0") + "GB";
        return mb.ToString("0") + "MB";
    }
}
