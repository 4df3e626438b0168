// Stand-in for the product's billing service client: it charges nothing and answers nothing.
// Each report made with a token becomes one line in %LOCALAPPDATA%\StoryTalk\billing_log.txt (beside stt_log.txt).
namespace StoryTalkWin.Services;

public sealed class BillingClient
{
    private string _token = "";

    public bool HasToken => !string.IsNullOrWhiteSpace(_token);

    public void SetToken(string? token) => _token = token ?? "";

    public Task ReportAsync(string kind, int seconds, string consumeId, int attempts, int timeoutMs)
    {
        // Without a token the service would refuse the report, so nothing is recorded.
        if (!HasToken) return Task.CompletedTask;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryTalk");
            Directory.CreateDirectory(dir);
            lock (typeof(BillingClient))
                File.AppendAllText(Path.Combine(dir, "billing_log.txt"), $"{DateTime.Now:MM-dd HH:mm:ss}  {kind} seconds={seconds} consumeId={consumeId}{Environment.NewLine}");
        }
        catch { }
        return Task.CompletedTask;
    }
}
