/*
 * Gives all tests one temp data folder per run, exposed through XDG_DATA_HOME, and wipes its
 * StoryTalk subfolder before each test. Parallel runs are turned off because the tests share this
 * folder, the process environment and fixed ports.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoryTalkWin.Tests;

/// <summary>Points LocalApplicationData (prefs, logs, models) at a fresh temp folder before any engine runs.</summary>
public abstract class TestEnv
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "storytalk-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnv()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        Directory.CreateDirectory(DataDir);
    }

    public static string StoryTalkDir => Path.Combine(DataDir, "StoryTalk");

    protected TestEnv()
    {
        // Each test starts with no prefs, logs or models.
        WaitFor(() =>
        {
            // A failed delete returns false so WaitFor retries it for up to ten seconds; the final
            // result is not checked.
            try { if (Directory.Exists(StoryTalkDir)) Directory.Delete(StoryTalkDir, true); return true; }
            catch { return false; }
        });
        Environment.SetEnvironmentVariable("STORYTALK_MIC_WAV", null);
        Environment.SetEnvironmentVariable("STORYTALK_SPEAKER_WAV", null);
    }

    public static bool WaitFor(Func<bool> condition, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        // One last check after the deadline, so a condition met during the final sleep still
        // counts.
        return condition();
    }
}
