/*
 * Starts the built program under mono and drives its page over the browser's DevTools protocol.
 * The DevToolsActivePort file under the WebView2 folder gives the port and the browser socket
 * path. /json/list then finds the page loaded from localhost:8443, where PageProbe evaluates
 * script. The checks show that the page's ready reached the bridge, that a mirror came back, and
 * that a command sent from the page produced the microphone state. The finally block kills the
 * process and then asks the browser to close over its own socket.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace StoryTalkWin.Tests;

public class StartTests : TestEnv
{
    /// <summary>Evaluates script in the program's page through the DevTools port of the browser it started.</summary>
    private sealed class PageProbe : IDisposable
    {
        private readonly ClientWebSocket _ws = new();
        private int _id;

        public PageProbe(string wsUrl) => _ws.ConnectAsync(new Uri(wsUrl), CancellationToken.None).Wait();

        public string Eval(string js)
        {
            // Each request gets a fresh id so its reply can be matched among other protocol
            // messages.
            int id = ++_id;
            byte[] msg = JsonSerializer.SerializeToUtf8Bytes(new { id, method = "Runtime.evaluate", @params = new { expression = js, returnByValue = true } });
            _ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // 1 MiB receive buffer; the inner loop joins frames until EndOfMessage, so longer
            // messages still arrive whole.
            var buf = new byte[1 << 20];
            while (true)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do { r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result; ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                using var doc = JsonDocument.Parse(ms.ToArray());
                // Replies with other ids, and events without an id, are skipped. A result without
                // a value field yields an empty string.
                if (doc.RootElement.TryGetProperty("id", out var i) && i.GetInt32() == id)
                    return doc.RootElement.GetProperty("result").GetProperty("result").TryGetProperty("value", out var v) ? v.ToString() : "";
            }
        }

        public void Dispose() => _ws.Dispose();
    }

    [Fact]
    public void ProgramShowsThePageAndTheBridgeCarriesCommandsAndEvents()
    {
        var app = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "StoryTalkWin.exe") + "\"") { UseShellExecute = false })!;
        string portFile = Path.Combine(StoryTalkDir, "WebView2", "DevToolsActivePort");
        string[] port = Array.Empty<string>();
        try
        {
            Assert.True(WaitFor(() => File.Exists(portFile) && (port = File.ReadAllLines(portFile)).Length == 2, 60000), "no browser started");
            string? pageWs = null;
            using var http = new HttpClient();
            Assert.True(WaitFor(() =>
            {
                // Polled because the target list can lack the page until it has loaded.
                using var list = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{port[0]}/json/list").Result);
                pageWs = list.RootElement.EnumerateArray()
                    .Where(t => t.GetProperty("url").GetString()!.StartsWith("http://localhost:8443/index.html"))
                    .Select(t => t.GetProperty("webSocketDebuggerUrl").GetString()).FirstOrDefault();
                return pageWs != null;
            }, 30000), "the page was not loaded from the local origin");

            using var page = new PageProbe(pageWs!);
            // The page's ready reached the bridge: its mirror event came back through EventsBus.
            Assert.True(WaitFor(() => page.Eval("document.getElementById('voice').options.length") != "0", 30000), "no mirror event");
            Assert.Contains("音色", page.Eval("document.getElementById('ttsState').textContent"));
            Assert.Equal("function", page.Eval("typeof window.chrome.webview.postMessage"));
            // A command sent from the page reaches C#, and mic_granted comes back.
            page.Eval("ST.send('mic')");
            Assert.True(WaitFor(() => page.Eval("document.getElementById('sttState').textContent") == "麦克风可用，按住说话"));
        }
        finally
        {
            // Kill can throw if the process has already exited; the empty catch lets the browser
            // cleanup still run.
            try { app.Kill(); } catch { }
            if (port.Length == 2)
                try
                {
                    using var browser = new ClientWebSocket();
                    browser.ConnectAsync(new Uri($"ws://127.0.0.1:{port[0]}{port[1]}"), CancellationToken.None).Wait();
                    browser.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"Browser.close\"}")), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    // Waits for the socket to close, showing the browser shut down; all errors are
                    // swallowed so cleanup never fails the test.
                    WaitFor(() => browser.ReceiveAsync(new ArraySegment<byte>(new byte[4096]), CancellationToken.None).Result.MessageType == WebSocketMessageType.Close);
                }
                catch { }
        }
    }
}
