// Stand-in for the DeepSeek chat API (OpenAI-compatible POST /chat/completions) on 127.0.0.1, which
// these machines cannot reach. It accepts one Bearer key and answers the last user message by
// repeating it back, whole (stream false) or as SSE delta pieces ending in "data: [DONE]".
// Usage: mono ChatApi.exe <port> <key>
using System.Net;
using System.Text;
using System.Text.Json;

namespace StoryTalkWin.Stubs;

public sealed class ChatApiServer
{
    private readonly HttpListener _listener = new();
    private readonly string _key;

    public ChatApiServer(int port, string key)
    {
        _key = key;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static void Main(string[] args)
    {
        var server = new ChatApiServer(int.Parse(args[0]), args[1]);
        server.Start();
        Console.WriteLine($"chat API stand-in on http://127.0.0.1:{args[0]}/chat/completions");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Serve(ctx));
            }
        });
    }

    public void Stop() => _listener.Close();

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            if (req.HttpMethod != "POST" || req.Url!.AbsolutePath.TrimEnd('/') != "/chat/completions")
            {
                Error(ctx, 404, "Not found");
                return;
            }
            if (req.Headers["Authorization"] != "Bearer " + _key)
            {
                Error(ctx, 401, "Authentication Fails, Your api key is invalid");
                return;
            }
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string model, reply;
            bool stream;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
                stream = root.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;
                string last = "";
                foreach (var msg in root.GetProperty("messages").EnumerateArray())
                    if (msg.GetProperty("role").GetString() == "user") last = msg.GetProperty("content").GetString() ?? "";
                reply = "You said: " + last;
            }
            catch
            {
                Error(ctx, 400, "Invalid request: the body must be JSON with a messages array");
                return;
            }

            // These counts are estimates: prompt_tokens is the body's character count divided by
            // four, and completion_tokens is the number of space-separated words in the reply, so
            // a 400-character body gives 100. The real service counts tokens with its tokenizer.
            int promptTokens = body.Length / 4, completionTokens = reply.Split(' ').Length;
            if (!stream)
            {
                // The reply carries only model, choices and usage, without the id, object and
                // created fields the real service returns.
                Send(ctx, 200, "application/json", JsonSerializer.Serialize(new
                {
                    model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens },
                }));
                return;
            }

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            void Event(string data)
            {
                byte[] b = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
                output.Write(b, 0, b.Length);
                output.Flush();
            }
            foreach (string piece in reply.Split(' ').Select((w, i) => i == 0 ? w : " " + w))
            {
                Event(JsonSerializer.Serialize(new { model, choices = new[] { new { index = 0, delta = new { content = piece } } } }));
                Thread.Sleep(100);
            }
            Event(JsonSerializer.Serialize(new { model, choices = new[] { new { index = 0, delta = new { }, finish_reason = "stop" } } }));
            Event("[DONE]");
            output.Close();
        }
        catch
        {
            try { ctx.Response.Abort(); } catch { }
        }
    }

    private static void Error(HttpListenerContext ctx, int code, string message) =>
        Send(ctx, code, "application/json", JsonSerializer.Serialize(new { error = new { message } }));

    private static void Send(HttpListenerContext ctx, int code, string type, string text)
    {
        byte[] b = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.OutputStream.Close();
    }
}
