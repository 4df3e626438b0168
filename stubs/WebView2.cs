// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms / .Core), whose Edge
// runtime exists only on Windows. It starts Debian's chromium as an app window over the control and
// drives its page over the DevTools protocol; only the members that the program calls are here.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Process? _browser;
        private string? _closeUrl;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 != null) return;
            string dataDir = environment?.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "StoryTalkWin.WebView2");
            Directory.CreateDirectory(dataDir);
            string portFile = Path.Combine(dataDir, "DevToolsActivePort");
            string pageWs = await JoinRunningBrowser(portFile) ?? await LaunchBrowser(dataDir, portFile);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => EndBrowser();
            var core = new CoreWebView2(this);
            await core.ConnectAsync(new Uri(pageWs));
            CoreWebView2 = core;
        }

        // WebView2 lets controls that name the same user data folder share one browser process, and so
        // does this stand-in: while the folder's chromium answers, this control gets a page of its own there.
        private async Task<string?> JoinRunningBrowser(string portFile)
        {
            try
            {
                string origin = "http://127.0.0.1:" + File.ReadAllLines(portFile)[0];
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var r = (await http.PutAsync(origin + "/json/new?data:text/html,", null)).EnsureSuccessStatusCode();
                using var t = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                _closeUrl = origin + "/json/close/" + t.RootElement.GetProperty("id").GetString();
                return t.RootElement.GetProperty("webSocketDebuggerUrl").GetString();
            }
            catch { return null; }
        }

        private async Task<string> LaunchBrowser(string dataDir, string portFile)
        {
            File.Delete(portFile);
            // A page in Chinese would otherwise get chromium's offer to translate it.
            string prefs = Path.Combine(dataDir, "Default", "Preferences");
            if (!File.Exists(prefs)) { Directory.CreateDirectory(Path.GetDirectoryName(prefs)!); File.WriteAllText(prefs, "{\"translate\":{\"enabled\":false}}"); }
            // The window is placed once, at the control's screen position and size (at least 100
            // by 100), and does not follow later moves or resizes. The real control is embedded as
            // a child of the form.
            Point at = IsHandleCreated ? PointToScreen(Point.Empty) : Point.Empty;
            var psi = new ProcessStartInfo("/usr/bin/chromium",
                $"--app=data:text/html, --test-type --user-data-dir=\"{dataDir}\" --remote-debugging-port=0 --remote-allow-origins=* "
                + "--no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync "
                + $"--window-position={at.X},{at.Y} --window-size={Math.Max(Width, 100)},{Math.Max(Height, 100)}")
            { UseShellExecute = false, RedirectStandardError = true };
            _browser = Process.Start(psi)!;
            _browser.ErrorDataReceived += (_, _) => { };
            _browser.BeginErrorReadLine();

            var deadline = DateTime.UtcNow.AddSeconds(30);
            string[] port;
            while (true)
            {
                if (_browser.HasExited) throw new InvalidOperationException("chromium exited with code " + _browser.ExitCode);
                if (DateTime.UtcNow > deadline) throw new TimeoutException("chromium did not open its DevTools port");
                try { port = File.ReadAllLines(portFile); if (port.Length > 0 && port[0].Length > 0) break; } catch { }
                await Task.Delay(100);
            }
            string? pageWs = null;
            using (var http = new HttpClient())
            {
                while (pageWs == null)
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("chromium showed no page");
                    using var list = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port[0]}/json/list"));
                    foreach (var t in list.RootElement.EnumerateArray())
                        if (t.GetProperty("type").GetString() == "page") { pageWs = t.GetProperty("webSocketDebuggerUrl").GetString(); break; }
                    if (pageWs == null) await Task.Delay(100);
                }
            }
            return pageWs;
        }

        /// <summary>
        /// Handlers reach the UI thread only when the control has a live handle. Otherwise they run
        /// on the socket receive thread, whereas WebView2 raises its events on the UI thread.
        /// </summary>
        internal void Raise(Action a)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        private void EndBrowser()
        {
            try { if (_browser != null && !_browser.HasExited) _browser.Kill(); } catch { }
            string? closeUrl = Interlocked.Exchange(ref _closeUrl, null);
            if (closeUrl != null) try { using var http = new HttpClient(); Task.Run(() => http.GetAsync(closeUrl)).Wait(3000); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            EndBrowser();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

        public string? UserDataFolder { get; }

        /// <summary>
        /// browserExecutableFolder is ignored, and chromium always starts from /usr/bin/chromium,
        /// whereas WebView2 loads its runtime from that folder when one is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// These args carry no IsSuccess, WebErrorStatus or NavigationId, which WebView2's own
    /// NavigationCompleted args do. Here the event follows the page's load event.
    /// </summary>
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2
    {
        // The page reaches C# through one binding: its payload's first character says what it carries.
        private const string Shim =
            "(function(){function h(s){window.__stHost(s);}"
            + "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){h('m'+JSON.stringify(m));}};"
            + "window.open=function(u){h('o'+new URL(String(u||'about:blank'),location.href).href);return null;};"
            + "document.addEventListener('click',function(e){var a=e.target&&e.target.closest&&e.target.closest('a[target=_blank]');"
            + "if(a){e.preventDefault();h('o'+a.href);}},true);"
            + "var t=null;new MutationObserver(function(){if(document.title!==t){t=document.title;h('t'+t);}})"
            + ".observe(document,{subtree:true,childList:true,characterData:true});})();";

        private readonly WinForms.WebView2 _owner;
        private readonly ClientWebSocket _ws = new();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _calls = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private int _nextId;

        internal CoreWebView2(WinForms.WebView2 owner) => _owner = owner;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        internal async Task ConnectAsync(Uri pageWs)
        {
            await _ws.ConnectAsync(pageWs, CancellationToken.None);
            _ = Task.Run(ReceiveLoop);
            await Call("Page.enable");
            await Call("Runtime.enable");
            await Call("Runtime.addBinding", new { name = "__stHost" });
            await AddScriptToExecuteOnDocumentCreatedAsync(Shim);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var r = await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript });
            return r.GetProperty("identifier").GetString() ?? "";
        }

        /// <summary>Evaluates the script in the page and returns its result as JSON ("null" when undefined).</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            if (r.TryGetProperty("exceptionDetails", out _)) return "null";
            return r.GetProperty("result").TryGetProperty("value", out var v) ? v.GetRawText() : "null";
        }

        public void Navigate(string uri) => _ = Call("Page.navigate", new { url = uri });

        internal void Close()
        {
            try { _ws.Abort(); } catch { }
        }

        private async Task<JsonElement> Call(string method, object? args = null)
        {
            int id = Interlocked.Increment(ref _nextId);
            var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = tcs;
            byte[] msg = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = args ?? new { } });
            await _sendLock.WaitAsync();
            try { await _ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
            return await tcs.Task;
        }

        private async Task ReceiveLoop()
        {
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    using var doc = JsonDocument.Parse(msg.ToArray());
                    msg.SetLength(0);
                    Handle(doc.RootElement);
                }
            }
            catch { }
            foreach (var c in _calls.Values) c.TrySetException(new InvalidOperationException("chromium is gone"));
        }

        private void Handle(JsonElement m)
        {
            if (m.TryGetProperty("id", out var idEl))
            {
                if (!_calls.TryRemove(idEl.GetInt32(), out var tcs)) return;
                if (m.TryGetProperty("error", out var err)) tcs.TrySetException(new InvalidOperationException(err.GetRawText()));
                else tcs.TrySetResult(m.GetProperty("result").Clone());
                return;
            }
            string method = m.GetProperty("method").GetString() ?? "";
            if (method == "Page.loadEventFired")
                _owner.Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
            else if (method == "Runtime.bindingCalled")
            {
                string payload = m.GetProperty("params").GetProperty("payload").GetString() ?? "";
                if (payload.Length == 0) return;
                string data = payload.Substring(1);
                switch (payload[0])
                {
                    case 'm':
                        _owner.Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(data)));
                        break;
                    case 'o':
                        // The shim's window.open always returns null to the page, even when no
                        // handler sets Handled and a new target opens. WebView2 gives the page a
                        // window object in that case.
                        _owner.Raise(() =>
                        {
                            var e = new CoreWebView2NewWindowRequestedEventArgs(data);
                            NewWindowRequested?.Invoke(this, e);
                            if (!e.Handled) _ = Call("Target.createTarget", new { url = data });
                        });
                        break;
                    case 't':
                        _owner.Raise(() => DocumentTitleChanged?.Invoke(this, data));
                        break;
                }
            }
        }
    }
}
