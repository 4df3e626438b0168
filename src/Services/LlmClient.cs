/*
 * Sends chat-completion requests to an HTTP endpoint and reports each outcome as named events on
 * the EventsBus, keyed by the caller's reqId. ChatStream and ChatOnce check the key and the
 * messages JSON in Start, then Enqueue runs RunChat on the thread pool with a
 * CancellationTokenSource registered under that reqId; TestConnection does the same with RunTest.
 * Abort marks the reqId in _aborted and cancels its token, and RunChat checks that mark before
 * each try and between stream lines. Each run makes at most MaxAttempts tries separated by
 * BackoffMs, and RunChat stops retrying once any streamed text has gone out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StoryTalkWin.Services;

/// 封装 DeepSeek OpenAI 兼容 chat/completions（非流式 + SSE）。
/// 完成/错误事件送回 WebView 的 llm_done / llm_error，由它统一处理会话。
public sealed class LlmClient
{
    private const string Endpoint = "https://api.deepseek.com/chat/completions";
    /// <summary>
    /// Read on every request, so setting STORYTALK_LLM_ENDPOINT switches the target without
    /// touching the constant; when it is unset the built-in endpoint is used.
    /// </summary>
    private static string EndpointUrl => Environment.GetEnvironmentVariable("STORYTALK_LLM_ENDPOINT") ?? Endpoint;
    /// <summary>
    /// Dialogue requests always send this model; only TestConnection reads a model from
    /// preferences.
    /// </summary>
    private const string ModelId = "deepseek-flash";
    private const int MaxTokensDialogue = 1000;
    private const int MaxTokensTest = 64;
    /// <summary>
    /// Total tries per request, not extra retries: 2 means one first try plus one retry.
    /// </summary>
    private const int MaxAttempts = 2;
    private const int BackoffMs = 700;

    // 显式不走系统代理（UseProxy=false）
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
    {
        UseProxy = false,
    })
    {
        // 不设整体超时：超时与取消由调用处的 CancellationToken 控制
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    private readonly EventsBus _events;
    private readonly PrefsStore _prefs;
    /// <summary>
    /// Guards both _tasks and _aborted, because Abort and the pool threads that finish runs touch
    /// them concurrently.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// One token source per live reqId; a later Enqueue under the same reqId overwrites the entry.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _tasks = new();
    /// <summary>
    /// The mark outlives the run and is cleared only when the same reqId is enqueued again.
    /// </summary>
    private readonly HashSet<string> _aborted = new();

    public LlmClient(EventsBus events, PrefsStore prefs)
    {
        _events = events;
        _prefs = prefs;
    }

    /// 流式对白调用（chatStream）。messagesJson 是已经组装好的 [{role,content}, ...]
    public void ChatStream(string reqId, string messagesJson) => Start(reqId, messagesJson, stream: true);

    public void ChatOnce(string reqId, string messagesJson) => Start(reqId, messagesJson, stream: false);

    public void TestConnection(string reqId, string key, string model)
    {
        // A blank key argument falls back to the stored key, so the test can check either a newly
        // typed key or the saved one.
        var useKey = (key ?? "").Trim();
        if (useKey.Length == 0) useKey = _prefs.ApiKey;
        // Same fallback for the model: blank uses the "model" preference, which itself defaults to
        // ModelId.
        var useModel = (model ?? "").Trim().Length > 0 ? (model ?? "").Trim() : _prefs.Get("model", ModelId);
        // With no key from either source the result goes out at once with ok=false and code
        // NO_KEY, and nothing is queued.
        if (useKey.Length == 0)
        {
            EmitTest(reqId, new Dictionary<string, object?>
            {
                ["ok"] = false, ["ms"] = 0, ["http"] = 0, ["code"] = "NO_KEY", ["error"] = "请先填写 DeepSeek API Key",
            });
            return;
        }

        // Taken before queuing, so the reported ms also includes waiting for the pool and any
        // retry pause.
        var started = DateTime.UtcNow;
        Enqueue(reqId, () => RunTest(reqId, useKey, useModel, started));
    }

    public void Abort(string reqId)
    {
        lock (_lock)
        {
            // RunChat polls this mark; cancelling the token also interrupts a pending send, read
            // or backoff delay.
            _aborted.Add(reqId);
            if (_tasks.TryGetValue(reqId, out var cts))
            {
                // Cancel can throw if a finished run has already disposed the source; that case is
                // ignored.
                try { cts.Cancel(); } catch { }
            }
        }
    }

    // ---------- 调度 ----------

    private void Enqueue(string reqId, Func<Task> body)
    {
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            // A new request under a reused reqId must not inherit an earlier abort.
            _aborted.Remove(reqId);
            _tasks[reqId] = cts;
        }
        // Results leave only through events, so the returned task is discarded.
        _ = Task.Run(async () =>
        {
            try
            {
                await body();
            }
            finally
            {
                // A newer request under the same reqId keeps its own token source.
                lock (_lock) { if (_tasks.TryGetValue(reqId, out var cur) && cur == cts) _tasks.Remove(reqId); }
                cts.Dispose();
            }
        }, cts.Token);
    }

    /// <summary>
    /// With no entry for reqId this returns CancellationToken.None, which never cancels.
    /// </summary>
    private CancellationToken TokenFor(string reqId)
    {
        lock (_lock)
        {
            return _tasks.TryGetValue(reqId, out var c) ? c.Token : CancellationToken.None;
        }
    }

    private bool IsAborted(string reqId)
    {
        lock (_lock) return _aborted.Contains(reqId);
    }

    /// <summary>
    /// Preconditions are checked on the caller's thread, so NO_KEY and PARSE errors are emitted
    /// before anything is queued.
    /// </summary>
    private void Start(string reqId, string messagesJson, bool stream)
    {
        var key = _prefs.ApiKey;
        if (key.Length == 0)
        {
            _events.Emit("llm_error", reqId, "NO_KEY", "请先登录后再用");
            return;
        }
        JsonElement messages;
        try
        {
            using var doc = JsonDocument.Parse(messagesJson);
            // Clone copies the root out of the document, which is disposed at the end of this
            // block; the queued run needs the copy.
            messages = doc.RootElement.Clone();
        }
        catch
        {
            _events.Emit("llm_error", reqId, "PARSE", "消息体无法解析");
            return;
        }
        Enqueue(reqId, () => RunChat(reqId, key, messages, stream));
    }

    // ---------- 对白 ----------

    private async Task RunChat(string reqId, string key, JsonElement messages, bool stream)
    {
        // Turns true once any streamed piece has been emitted; from then on no failure is retried,
        // so listeners never get text repeated by a second try.
        var producedDelta = false;
        var ct = TokenFor(reqId);
        // Built once; BuildRequest serializes it afresh for each try.
        var bodyObj = new Dictionary<string, object?>
        {
            ["model"] = ModelId,
            ["messages"] = messages.Clone(),
            ["stream"] = stream,
            ["temperature"] = 0.8,
            ["thinking"] = new Dictionary<string, string> { ["type"] = "disabled" },
            ["max_tokens"] = MaxTokensDialogue,
        };
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Checked before each try, so an abort during the backoff ends the run with llm_abort
            // and a count of 0.
            if (IsAborted(reqId))
            {
                _events.Emit("llm_abort", reqId, "0", "");
                return;
            }
            if (attempt > 0)
            {
                // A cancelled delay is swallowed; the send below then throws on the cancelled
                // token and the filtered catch reports llm_abort.
                try { await Task.Delay(BackoffMs, ct); } catch { /* cancelled */ }
            }

            try
            {
                using var req = BuildRequest(key, bodyObj);
                // ResponseHeadersRead returns once headers arrive, so the body can be read line by
                // line while it is still coming.
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                var http = (int)resp.StatusCode;
                ct.ThrowIfCancellationRequested();

                if (http != 200)
                {
                    var errText = await resp.Content.ReadAsStringAsync(ct);
                    // Only 429 and 5xx are retried, and only on the first try: a 503 on attempt 0
                    // continues, a 503 on attempt 1 emits HTTP_503, and a 401 is reported at once.
                    if ((http == 429 || http >= 500) && attempt + 1 < MaxAttempts && !producedDelta) continue;
                    _events.Emit("llm_error", reqId, "HTTP_" + http, Js.Cut(HumanError(errText), 300));
                    return;
                }

                if (!stream)
                {
                    var raw = await resp.Content.ReadAsStringAsync(ct);
                    var content = ContentOf(raw);
                    // A body that is not JSON or lacks content counts as empty and gets one retry,
                    // then EMPTY.
                    if (content.Length == 0)
                    {
                        if (attempt + 1 < MaxAttempts) continue;
                        _events.Emit("llm_error", reqId, "EMPTY", "模型返回为空");
                        return;
                    }
                    // The whole reply goes out as one llm_delta followed by llm_done with the same
                    // text, so listeners see the same event sequence as in streaming.
                    _events.Emit("llm_delta", reqId, content, "");
                    _events.Emit("llm_done", reqId, content, "");
                    return;
                }

                using var stm = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stm, Encoding.UTF8);
                var full = new StringBuilder();
                string? line;
                while ((line = await reader.ReadLineAsync(ct)) != null)
                {
                    if (IsAborted(reqId))
                    {
                        // The abort payload is the number of characters already streamed, as text.
                        _events.Emit("llm_abort", reqId, full.Length.ToString(), "");
                        return;
                    }
                    // Blank separator lines and other SSE fields are skipped; for "data: {...}"
                    // the text after the five-character prefix, trimmed, is the JSON chunk.
                    if (!line.StartsWith("data:")) continue;
                    var payload = line[5..].Trim();
                    // The [DONE] sentinel ends reading even if more lines follow.
                    if (payload == "[DONE]") break;
                    var piece = PieceOf(payload);
                    // Chunks without text, such as role-only or unparseable ones, are dropped
                    // without an event.
                    if (string.IsNullOrEmpty(piece)) continue;
                    full.Append(piece);
                    producedDelta = true;
                    _events.Emit("llm_delta", reqId, piece, "");
                }
                if (IsAborted(reqId))
                {
                    _events.Emit("llm_abort", reqId, full.Length.ToString(), "");
                    return;
                }
                // A stream that produced no text is retried once; on the last try it still ends
                // with llm_done carrying an empty string, not an error.
                if (full.Length == 0 && attempt + 1 < MaxAttempts) continue;
                _events.Emit("llm_done", reqId, full.ToString(), "");
                return;
            }
            catch when (IsAborted(reqId) || ct.IsCancellationRequested)
            {
                // Any exception after an abort or cancellation, including read errors from a
                // torn-down stream, is reported as llm_abort instead of an error.
                _events.Emit("llm_abort", reqId, "0", "");
                return;
            }
            catch (OperationCanceledException)
            {
                _events.Emit("llm_abort", reqId, "0", "");
                return;
            }
            catch (Exception e)
            {
                // A failure after text was streamed is reported at once instead of retried.
                var (code, msg) = NetCode(e);
                if (!producedDelta && attempt + 1 < MaxAttempts) continue;
                _events.Emit("llm_error", reqId, code, msg);
                return;
            }
        }
    }

    // ---------- 连接测试 ----------

    private async Task RunTest(string reqId, string key, string model, DateTime started)
    {
        // A fixed one-word prompt at temperature 0 with MaxTokensTest as cap; this run takes no
        // abort token and is bounded only by the per-try timeout below.
        var bodyObj = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["messages"] = new object[] { new Dictionary<string, string> { ["role"] = "user", ["content"] = "Reply with the single word: OK" } },
            ["stream"] = false,
            ["temperature"] = 0.0,
            ["thinking"] = new Dictionary<string, string> { ["type"] = "disabled" },
            ["max_tokens"] = MaxTokensTest,
        };

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            if (attempt > 0)
            {
                try { await Task.Delay(BackoffMs); } catch { return; }
            }
            try
            {
                using var req = BuildRequest(key, bodyObj);
                // Each try gets its own 20-second limit covering send and body read; when it
                // expires, the OperationCanceledException lands in the catch below and becomes
                // TIMEOUT on the last try.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var resp = await Http.SendAsync(req, cts.Token);
                var http = (int)resp.StatusCode;
                // Measured after headers arrive and before the body is read, counting from the
                // time taken in TestConnection.
                var ms = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                var raw = await resp.Content.ReadAsStringAsync(cts.Token);
                if (http != 200)
                {
                    // Same retry rule as RunChat: 429 or 5xx once, any other status reported
                    // immediately.
                    if ((http == 429 || http >= 500) && attempt + 1 < MaxAttempts) continue;
                    EmitTest(reqId, new Dictionary<string, object?>
                    {
                        ["ok"] = false, ["ms"] = ms, ["http"] = http,
                        ["code"] = "HTTP_" + http, ["error"] = Js.Cut(HumanError(raw), 300),
                    });
                    return;
                }
                // A 200 body that is not JSON throws here and goes to the catch, which retries and
                // then reports it through NetCode.
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                var reply = "";
                var finish = "";
                if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                {
                    if (choices[0].TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var c))
                        reply = (c.GetString() ?? "").Trim();
                }
                // Missing choices, message or finish_reason leave reply and finish empty instead
                // of failing.
                if (root.TryGetProperty("choices", out var ch) && ch.GetArrayLength() > 0
                    && ch[0].TryGetProperty("finish_reason", out var fr))
                    finish = fr.GetString() ?? "";

                var promptTokens = 0;
                var completionTokens = 0;
                var reasoningTokens = 0;
                // Token counts stay 0 when the usage block or a field is absent.
                if (root.TryGetProperty("usage", out var usage))
                {
                    if (usage.TryGetProperty("prompt_tokens", out var pt)) promptTokens = pt.GetInt32();
                    if (usage.TryGetProperty("completion_tokens", out var ct)) completionTokens = ct.GetInt32();
                    if (usage.TryGetProperty("completion_tokens_details", out var det)
                        && det.TryGetProperty("reasoning_tokens", out var rt)) reasoningTokens = rt.GetInt32();
                }

                EmitTest(reqId, new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["ms"] = ms,
                    ["http"] = http,
                    ["model"] = root.TryGetProperty("model", out var mm) ? mm.GetString() ?? model : model,
                    ["reply"] = reply,
                    ["finish"] = finish,
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["reasoning_tokens"] = reasoningTokens,
                    ["keyTail"] = Js.MaskKey(key),
                });
                return;
            }
            catch (Exception e)
            {
                // Any exception, the timeout included, is retried once; these failures report ms
                // as 0.
                if (attempt + 1 < MaxAttempts) continue;
                var (code, msg) = NetCode(e);
                EmitTest(reqId, new Dictionary<string, object?>
                {
                    ["ok"] = false, ["ms"] = 0, ["http"] = 0, ["code"] = code, ["error"] = msg,
                });
                return;
            }
        }
    }

    /// <summary>
    /// Test results travel as one JSON-serialized dictionary in the payload of an llm_test event.
    /// </summary>
    private void EmitTest(string reqId, Dictionary<string, object?> obj)
    {
        _events.Emit("llm_test", reqId, JsonSerializer.Serialize(obj), "");
    }

    // ---------- 构建 ----------

    private static HttpRequestMessage BuildRequest(string key, Dictionary<string, object?> body)
    {
        // A new message per try, since HttpClient refuses to send the same HttpRequestMessage
        // twice.
        var req = new HttpRequestMessage(HttpMethod.Post, EndpointUrl);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        return req;
    }

    /// <summary>
    /// Any missing part or parse error yields an empty string, which RunChat treats as an empty
    /// reply.
    /// </summary>
    private static string ContentOf(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns null for non-JSON payloads, chunks without choices[0].delta.content, or empty text.
    /// </summary>
    private static string? PieceOf(string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var delta = doc.RootElement.GetProperty("choices")[0].GetProperty("delta");
            if (delta.TryGetProperty("content", out var c))
            {
                var s = c.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        catch { }
        return null;
    }

    /// 把官方 JSON 错误体抽成人话
    private static string HumanError(string raw)
    {
        // A JSON error body yields its error.message; a non-JSON body is returned as is, and an
        // empty one becomes a generic failure text.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? raw;
        }
        catch
        {
            return raw.Length == 0 ? "请求失败" : raw;
        }
    }

    /// 把底层网络异常折成 {code,message}（区分超时/取消/DNS/SSL/连接）
    private static (string Code, string Message) NetCode(Exception e)
    {
        // RunChat handles OperationCanceledException before its general catch, so a cancellation
        // that reaches this mapping comes from RunTest's timeout and is reported as TIMEOUT.
        if (e is OperationCanceledException)
            return ("TIMEOUT", "连接 DeepSeek 超时（网络较慢或被限流）");
        if (e is HttpRequestException hre)
        {
            var inner = hre.InnerException?.Message ?? hre.Message;
            // Case-insensitive substring checks on the inner message when there is one; DNS
            // patterns are tested before SSL/TLS, and any other HttpRequestException becomes
            // CONNECT.
            if (inner.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                || inner.Contains("name or service", StringComparison.OrdinalIgnoreCase)
                || inner.Contains("getaddrinfo", StringComparison.OrdinalIgnoreCase))
                return ("DNS", "无法解析 api.deepseek.com 这个域名");
            if (inner.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || inner.Contains("TLS", StringComparison.OrdinalIgnoreCase))
                return ("SSL", "HTTPS 握手失败：" + inner);
            return ("CONNECT", "连接被拒绝或中断");
        }
        // Other exceptions, such as a JsonException from a malformed reply, keep their own message
        // under NETWORK.
        return ("NETWORK", e.Message);
    }
}
