/*
 * Starts LocalOriginServer on the test build's www folder and checks it over HTTP. index.html must
 * be served for its own path, the root and a query string, as UTF-8 HTML with no-store and
 * containing the page's emit hook. A path climbing out of the folder and /app.js must both return
 * 404.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using Xunit;

namespace StoryTalkWin.Tests;

public class LocalOriginServerTests : TestEnv
{
    [Fact]
    public async Task ServesTheTableWithMimeCharsetAndNoStore()
    {
        var server = new LocalOriginServer(Path.Combine(AppContext.BaseDirectory, "www"));
        bool ready = false;
        server.OnReady = () => ready = true;
        server.Start();
        // OnReady must fire before Start returns, because ready is read immediately afterwards.
        Assert.True(ready);
        using var http = new HttpClient();
        foreach (string path in new[] { "/index.html", "/", "/index.html?t=1" })
        {
            using var resp = await http.GetAsync(LocalOriginServer.Origin + path);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Equal("text/html; charset=utf-8", resp.Content.Headers.ContentType!.ToString());
            Assert.Contains("no-store", resp.Headers.CacheControl!.ToString());
            Assert.Contains("window.__ST_emit", await resp.Content.ReadAsStringAsync());
        }
        // The ../ path must not reach prefs.json outside the www folder.
        using var missing = await http.GetAsync(LocalOriginServer.Origin + "/../prefs.json");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        using var other = await http.GetAsync(LocalOriginServer.Origin + "/app.js");
        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
        // The server has no Stop: free port 8443 for the window's own server.
        ((HttpListener)typeof(LocalOriginServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server)!).Close();
    }
}
