/*
 * Maps a path's extension to a Content-Type through ordered suffix checks, and decides which of
 * those types get a UTF-8 charset.
 */
namespace StoryTalkWin;

internal static class Mime
{
    public static string Of(string path)
    {
        // Lower-casing first makes INDEX.HTML and index.html map alike; a null path becomes empty
        // and falls through to text/plain.
        string p = (path ?? "").ToLowerInvariant();
        if (p.EndsWith(".html") || p.EndsWith(".htm")) return "text/html";
        if (p.EndsWith(".js") || p.EndsWith(".mjs")) return "application/javascript";
        if (p.EndsWith(".css")) return "text/css";
        if (p.EndsWith(".json")) return "application/json";
        if (p.EndsWith(".svg")) return "image/svg+xml";
        if (p.EndsWith(".png")) return "image/png";
        if (p.EndsWith(".jpg") || p.EndsWith(".jpeg")) return "image/jpeg";
        if (p.EndsWith(".webp")) return "image/webp";
        if (p.EndsWith(".gif")) return "image/gif";
        if (p.EndsWith(".ico")) return "image/x-icon";
        if (p.EndsWith(".woff2")) return "font/woff2";
        if (p.EndsWith(".woff")) return "font/woff";
        if (p.EndsWith(".ttf")) return "font/ttf";
        if (p.EndsWith(".otf")) return "font/otf";
        if (p.EndsWith(".mp3")) return "audio/mpeg";
        // m4a and mp4 share a container format but are given audio and video types respectively.
        if (p.EndsWith(".m4a")) return "audio/mp4";
        if (p.EndsWith(".mp4")) return "video/mp4";
        if (p.EndsWith(".txt") || p.EndsWith(".md")) return "text/plain";
        // Unknown extensions, and paths with no extension, are served as text/plain, which
        // NeedsCharset then marks as UTF-8.
        return "text/plain";
    }

    /// <summary>为 text/* 与 application/javascript 等文本类型补 charset，
    /// 否则浏览器可能不按 UTF-8 解释。</summary>
    public static bool NeedsCharset(string mime) =>
        mime.StartsWith("text/") || mime == "application/javascript"
        || mime == "application/json" || mime == "image/svg+xml";
}
