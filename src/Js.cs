/*
 * Builds double-quoted JavaScript string literals from arbitrary text, and offers two small
 * helpers that truncate a string and shorten a key for display.
 */
using System.Text;

namespace StoryTalkWin;

/// <summary>把任意字符串安全地转成 JavaScript 字符串字面量（含引号、转义）。
/// 所有通过 ExecuteScriptAsync 注入页面的内容都要过这里。</summary>
internal static class Js
{
    public static string Q(string s)
    {
        var sb = new StringBuilder("\"");
        // A null input is treated as empty, so Q(null) returns just two quote characters.
        foreach (char ch in s ?? "")
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\u2028': sb.Append("\\u2028"); break; // 段落分隔符在 JS 源码里非法
                case '\u2029': sb.Append("\\u2029"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>截取前 n 个字符。</summary>
    public static string Cut(string s, int n) => (s ?? "").Length > n ? (s ?? "").Substring(0, n) : (s ?? "");

    /// <summary>遮掩 API Key，只保留首尾几位。</summary>
    public static string MaskKey(string key)
    {
        key ??= "";
        // Keys shorter than 8 chars mask to empty; a 10-char key keeps its first 5 and last 4
        // chars, joined by an ellipsis.
        return key.Length < 8 ? "" : key[..5] + "…" + key[^4..];
    }
}
