/*
 * Runs LlmClient against ChatApiServer on loopback port 18787, reached through
 * STORYTALK_LLM_ENDPOINT. The constructor sets that variable and starts the stub before each test,
 * and Dispose stops it afterwards. The tests cover streamed and one-shot replies, the connection
 * test with a good and a wrong key, immediate failures for a missing key or broken JSON, a single
 * retry after a 503, and aborts both mid-stream and while a send is still pending. Two tests stop
 * the stub and bind their own HttpListener to the same port to shape the responses.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using StoryTalkWin.Stubs;
using Xunit;

namespace StoryTalkWin.Tests;

public class LlmTests : TestEnv, IDisposable
{
    private const string Key = "sk-test-key-0123456789";
    private const int Port = 18787;
    private readonly ChatApiServer _api = new(Port, Key);

    public LlmTests()
    {
        // Set before any Rig is built in the test, so the client's requests go to the stub started
        // next.
        Environment.SetEnvironmentVariable("STORYTALK_LLM_ENDPOINT", $"http://127.0.0.1:{Port}/chat/completions");
        _api.Start();
    }

    public void Dispose() => _api.Stop();

    private static object Messages(string text) => new[] { new { role = "user", content = text } };

    [Fact]
    public void DialogueStreamsThenCompletes()
    {
        var rig = new Rig(Key);
        rig.Send("llm.chatStream", new { reqId = "c1", messages = Messages("I like green tea") });
        var done = rig.Wait("llm_done");
        // The third field of llm_done carries the full reply text.
        Assert.Equal("You said: I like green tea", done[2]);
        var deltas = rig.All("llm_delta");
        Assert.True(deltas.Count > 1);
        // The deltas joined in order must equal the final text, so no chunk may be dropped or
        // repeated.
        Assert.Equal(done[2], string.Concat(deltas.Select(d => d[2])));

        rig.Send("llm.chatOnce", new { reqId = "c2", messages = Messages("Once") });
        Assert.True(WaitFor(() => rig.All("llm_done").Count == 2));
        // chatOnce emits the whole reply as a single delta with the same text as its done event.
        Assert.Equal(new[] { "llm_delta", "c2", "You said: Once", "" }, rig.All("llm_delta").Last());
        Assert.Equal(new[] { "llm_done", "c2", "You said: Once", "" }, rig.All("llm_done").Last());
    }

    [Fact]
    public void ConnectionTestReportsTheReplyOrTheServersError()
    {
        var rig = new Rig(Key);
        // An empty key and model fall back to the saved key and a default model, as the expected
        // model and keyTail below show.
        rig.Send("llm.test", new { reqId = "t1", key = "", model = "" });
        using (var ok = JsonDocument.Parse(rig.Wait("llm_test")[2]))
        {
            var r = ok.RootElement;
            Assert.True(r.GetProperty("ok").GetBoolean());
            Assert.Equal(200, r.GetProperty("http").GetInt32());
            Assert.Equal("deepseek-flash", r.GetProperty("model").GetString());
            Assert.Equal("You said: Reply with the single word: OK", r.GetProperty("reply").GetString());
            Assert.Equal("stop", r.GetProperty("finish").GetString());
            Assert.True(r.GetProperty("prompt_tokens").GetInt32() > 0);
            // keyTail shows the key masked to five leading and four trailing characters.
            Assert.Equal("sk-te…6789", r.GetProperty("keyTail").GetString());
        }
        rig.Send("llm.test", new { reqId = "t2", key = "sk-wrong-key-000000", model = "" });
        Assert.True(WaitFor(() => rig.All("llm_test").Count == 2));
        using var bad = JsonDocument.Parse(rig.All("llm_test")[1][2]);
        Assert.False(bad.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(401, bad.RootElement.GetProperty("http").GetInt32());
        Assert.Equal("HTTP_401", bad.RootElement.GetProperty("code").GetString());
        Assert.Equal("Authentication Fails, Your api key is invalid", bad.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void NoKeyAndUnparsableMessagesFailAtOnce()
    {
        var rig = new Rig();
        // Called directly, with no key ever saved in this Rig, so the NO_KEY error must be emitted
        // within a second.
        rig.Llm.ChatStream("c1", "[]");
        Assert.Equal(new[] { "llm_error", "c1", "NO_KEY", "请先登录后再用" }, rig.Wait("llm_error", 1000));
        rig.Llm.TestConnection("t1", "", "");
        Assert.Contains("\"code\":\"NO_KEY\"", rig.Wait("llm_test", 1000)[2]);

        rig.Prefs.Set("apiKey", Key);
        // Once a key is present, truncated message JSON fails with PARSE instead of being sent.
        rig.Llm.ChatOnce("c2", "[{\"role\":");
        Assert.True(WaitFor(() => rig.All("llm_error").Count == 2, 1000));
        Assert.Equal(new[] { "llm_error", "c2", "PARSE", "消息体无法解析" }, rig.All("llm_error")[1]);
    }

    [Fact]
    public void AServerErrorIsRetriedOnce()
    {
        // Frees the port so this test's own listener can bind it.
        _api.Stop();
        int calls = 0;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // The counter is shared across requests: only the first gets a 503 with an error
                // body, and every later request gets a 200 reply.
                bool first = Interlocked.Increment(ref calls) == 1;
                byte[] body = Encoding.UTF8.GetBytes(first
                    ? "{\"error\":{\"message\":\"busy\"}}"
                    : "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"second try\"}}]}");
                ctx.Response.StatusCode = first ? 503 : 200;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        try
        {
            var rig = new Rig(Key);
            rig.Llm.ChatOnce("c1", "[{\"role\":\"user\",\"content\":\"hi\"}]");
            Assert.Equal("second try", rig.Wait("llm_done")[2]);
            // Exactly two calls were made: the failure and one retry, with no further retries.
            Assert.Equal(2, calls);
        }
        finally { listener.Close(); }
    }

    [Fact]
    public void AbortDuringAStreamEndsInLlmAbort()
    {
        var rig = new Rig(Key);
        rig.Send("llm.chatStream", new { reqId = "c1", messages = Messages("one two three four five six seven eight nine ten") });
        rig.Wait("llm_delta");
        rig.Send("llm.abort", new { reqId = "c1" });
        var abort = rig.Wait("llm_abort");
        Assert.Equal("c1", abort[1]);
        // Waits past the rest of the stub's stream to show that no done event follows an abort.
        Thread.Sleep(1500);
        Assert.Empty(rig.All("llm_done"));

        // A server that never answers: the abort cancels the pending send.
        _api.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        // The request is accepted but never answered, which leaves the client's send pending.
        var asked = listener.GetContextAsync();
        try
        {
            rig.Llm.ChatOnce("c2", "[{\"role\":\"user\",\"content\":\"hi\"}]");
            // Confirms the request arrived before aborting, so the abort hits a send that is in
            // flight.
            Assert.True(asked.Wait(5000));
            rig.Llm.Abort("c2");
            Assert.True(WaitFor(() => rig.All("llm_abort").Any(e => e[1] == "c2"), 3000));
        }
        finally { listener.Close(); }
    }
}
