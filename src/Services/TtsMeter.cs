/*
 * Accumulates text-to-speech playback time and reports it in batches through BillingClient.
 * OnStart restarts a shared stopwatch. OnDone stops it, rounds to whole seconds, adds them to a
 * pending total and starts an asynchronous report once 60 seconds have built up.
 * FlushSynchronously reports whatever remains with a short blocking call. All state changes happen
 * under one lock, and each flush swaps in a new consume id.
 */
using System.Diagnostics;

namespace StoryTalkWin.Services;

/// <summary>
/// 朗读计费：停止/耗尽才按秒计费、低于 1 秒不记、≥60s 才上报。
/// </summary>
public sealed class TtsMeter
{
    private readonly BillingClient _billing;
    private readonly object _lock = new();

    private Stopwatch? _sw;
    private int _pendingSeconds;
    private string _consumeId = NewConsumeId();

    /// <summary>满此秒数才上报。</summary>
    private static readonly int FlushThresholdSeconds = 60;

    public TtsMeter(BillingClient billing)
    {
        _billing = billing;
    }

    private static string NewConsumeId() => "win_tts_" + Guid.NewGuid().ToString("N");

    public void SetToken(string t) => _billing.SetToken(t);

    /// <summary>播报开始：计时起点。</summary>
    public void OnStart()
    {
        lock (_lock)
        {
            _sw ??= new Stopwatch();
            _sw.Restart();
        }
    }

    /// <summary>播报结束：停计时器，累加秒数，够阈值才异步上报。</summary>
    public void OnDone()
    {
        lock (_lock)
        {
            if (_sw is null || !_sw.IsRunning) return;
            _sw.Stop();
            // Math.Round uses banker's rounding, so 0.5 s becomes 0 and is dropped below, while
            // 1.6 s becomes 2.
            var seconds = (int)Math.Round(_sw.Elapsed.TotalSeconds);
            _sw = null;

            if (seconds < 1) return; // 不足 1 秒不记录（含取消的播报）
            _pendingSeconds += seconds;
            // Example: 45 pending seconds plus a 20-second session make 65, which is reported at
            // once and resets the total to 0.
            if (_pendingSeconds < FlushThresholdSeconds) return;

            var toBill = _pendingSeconds;
            _pendingSeconds = 0;
            // The current id goes with this batch, and a fresh one replaces it, so the next batch
            // does not reuse it.
            var cid = _consumeId;
            _consumeId = NewConsumeId();
            // 只起异步上报，绝不 GetAwaiter().GetResult() 阻塞 UI。
            _ = _billing.ReportAsync("tts", toBill, cid, attempts: 2, timeoutMs: 15000);
        }
    }

    /// <summary>断开前：把未满 60s 的累计秒数补记。</summary>
    public void FlushSynchronously()
    {
        int toBill;
        string cid;
        lock (_lock)
        {
            if (_sw is not null && _sw.IsRunning)
            {
                _sw.Stop();
                // A running session is added even when it rounds to 0; the one-second minimum is
                // applied to the combined total further down.
                _pendingSeconds += (int)Math.Round(_sw.Elapsed.TotalSeconds);
                _sw = null;
            }
            toBill = _pendingSeconds;
            _pendingSeconds = 0;
            cid = _consumeId;
            _consumeId = NewConsumeId();
        }
        // This runs outside the lock, so the blocking wait does not hold it; when it returns
        // early, the seconds have already been cleared and are not kept.
        if (toBill < 1 || !_billing.HasToken) return;
        // 有界同步，短超时防退出路径卡死。
        try
        {
            _billing.ReportAsync("tts", toBill, cid, attempts: 1, timeoutMs: 2000)
                .GetAwaiter().GetResult();
        }
        catch { /* ignore — 已尽力补记 */ }
    }
}
