/*
 * Serves files from one directory over HTTP on localhost only. The constructor snapshots the file
 * list once, so files added after startup get 404. Start binds the listener and reports the
 * outcome through the two callbacks. On success, a background loop accepts requests, rejects
 * non-loopback peers with 403 and hands the rest to Process, which maps the URL path to a listed
 * file and streams it.
 */
using System.Net;

namespace StoryTalkWin;

/// <summary>
/// 仅在回环地址上托管前端资源的静态服务器。
///
/// 监听 localhost 的固定端口 8443；启动时把根目录下的文件登记成表，
/// 只提供表里有的文件，并在每个请求上复核来源是否为回环地址。
/// </summary>
public sealed class LocalOriginServer
{
    public const int Port = 8443;
    public static readonly string Origin = "http://localhost:" + Port;
    public static readonly string StartUrl = Origin + "/index.html";

    private readonly string _root;
    /// <summary>
    /// Keys are forward-slash relative paths compared case-insensitively, which matches how URL
    /// paths are looked up.
    /// </summary>
    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
    private HttpListener? _listener;
    public Action? OnReady;
    public Action<string>? OnFailure;

    public LocalOriginServer(string root)
    {
        _root = Path.GetFullPath(root);
        foreach (string f in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(_root, f).Replace('\\', '/');
            _files[rel] = f;
        }
    }

    public void Start()
    {
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:" + Port + "/");
            _listener.Start();
        }
        catch (Exception ex)
        {
            OnFailure?.Invoke("本地服务启动失败：" + ex.Message
                + "\n\n通常有两种可能：\n  1) 轻松口语已经开着一个了 —— 请勿重复打开；\n"
                + "     找不到窗口就在任务管理器里结束「StoryTalkWin」再试。\n"
                + "  2) 其他软件占用了 " + Port + " 端口 —— 关掉它再打开本程序。");
            return;
        }
        // OnReady runs on the caller's thread before the accept loop is scheduled.
        OnReady?.Invoke();
        _ = Task.Run(AcceptLoop);
    }

    private async void AcceptLoop()
    {
        while (_listener != null && _listener.IsListening)
        {
            HttpListenerContext ctx;
            // Stopping or closing the listener makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            // 双保险：绑定已限定回环，再在每个请求上复核来源。
            IPAddress? remote = ctx.Request.RemoteEndPoint?.Address;
            if (remote == null || !IPAddress.IsLoopback(remote)) { Reject(ctx, 403); continue; }
            Process(ctx);
        }
    }

    private void Process(HttpListenerContext ctx)
    {
        try
        {
            string path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            if (path.Length == 0) path = "index.html";
            // Only exact matches in the startup table are served; no key built from a path under
            // the root starts with "..", so such a request gets 404.
            if (!_files.TryGetValue(path, out string? file)) { Reject(ctx, 404); return; }
            string mime = Mime.Of(path);
            ctx.Response.ContentType = Mime.NeedsCharset(mime) ? mime + "; charset=utf-8" : mime;
            ctx.Response.StatusCode = 200;
            ctx.Response.Headers["Cache-Control"] = "no-store";
            using FileStream fs = File.OpenRead(file);
            // The length is set before copying, so the response is sent with a fixed length rather
            // than chunked.
            ctx.Response.ContentLength64 = fs.Length;
            fs.CopyTo(ctx.Response.OutputStream);
            ctx.Response.OutputStream.Close();
        }
        catch
        {
            try { Reject(ctx, 500); } catch { }
        }
    }

    private static void Reject(HttpListenerContext ctx, int code)
    {
        try
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentLength64 = 0;
            ctx.Response.OutputStream.Close();
        }
        catch { }
    }
}
