/*
 * Keeps string preferences in a dictionary loaded once from a JSON file, and rewrites the whole
 * file after every change. A missing or unparsable file starts an empty set. Reads and writes take
 * the same lock, and Snapshot returns a copy so callers cannot alter the cache.
 */
using System.Text.Json;

namespace StoryTalkWin;

/// <summary>本机偏好设置，持久化到 %LOCALAPPDATA%\StoryTalk\prefs.json。</summary>
public sealed class PrefsStore
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk");
    private static readonly string FilePath = Path.Combine(Dir, "prefs.json");

    private readonly object _lock = new();
    private Dictionary<string, string> _cache;

    public PrefsStore()
    {
        try
        {
            _cache = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { _cache = new(); }

        // 清掉旧版遗留的 rbook* 键
        List<string>? stale = null;
        foreach (string k in _cache.Keys)
            if (k.StartsWith("rbook")) (stale ??= new()).Add(k);
        if (stale != null)
        {
            foreach (string k in stale) _cache.Remove(k);
            Persist();
        }
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Write failures are swallowed, so a change stays in memory for this run even if it
            // never reaches disk.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_cache));
        }
        catch { }
    }

    public string Raw(string key)
    {
        lock (_lock) return _cache.TryGetValue(key ?? "", out string? v) ? v : "";
    }

    public string Get(string key, string def)
    {
        string v = Raw(key);
        // A stored empty string counts as unset, so Get returns the default for it.
        return v.Length != 0 ? v : def;
    }

    public void Set(string key, string value)
    {
        lock (_lock)
        {
            _cache[key ?? ""] = value ?? "";
            Persist();
        }
    }

    public Dictionary<string, string> Snapshot()
    {
        lock (_lock) return new Dictionary<string, string>(_cache);
    }

    public string ApiKey => Raw("apiKey").Trim();
}
