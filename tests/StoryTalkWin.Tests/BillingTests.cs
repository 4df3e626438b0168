/*
 * Checks that read-aloud time is billed only after a token has been set. It also checks how
 * TtsMeter batches seconds: the meter reports by itself when its pending count reaches sixty, and
 * otherwise holds the seconds until it is flushed. Each test reads billing_log.txt, one line per
 * report, to see what was sent.
 */
using System.Reflection;
using StoryTalkWin.Services;
using Xunit;

namespace StoryTalkWin.Tests;

public class BillingTests : TestEnv
{
    private static string BillingLog => Path.Combine(StoryTalkDir, "billing_log.txt");

    /// <summary>
    /// A missing log file reads as no reports, so the emptiness checks hold before anything has
    /// been billed.
    /// </summary>
    private static string[] Lines() => File.Exists(BillingLog) ? File.ReadAllLines(BillingLog) : Array.Empty<string>();

    [Fact]
    public void ReadAloudSecondsAreReportedWithATokenOnly()
    {
        var rig = new Rig();
        rig.Send("tts.speak", new { text = "A sentence that takes more than a second to read aloud." });
        rig.Wait("tts_done");
        // Flushing while no token has been sent must still write nothing.
        rig.Tts.FlushBilling();
        Assert.Empty(Lines());

        rig.Send("token", new { token = "user-token" });
        rig.Send("tts.speak", new { text = "A sentence that takes more than a second to read aloud." });
        Assert.True(WaitFor(() => rig.All("tts_done").Count == 2));
        rig.Tts.FlushBilling();
        var line = Assert.Single(Lines());
        Assert.Matches(@"  tts seconds=[2-9] consumeId=win_tts_[0-9a-f]{32}$", line);
    }

    [Fact]
    public void MeterSkipsUnderASecondReportsAtSixtyAndFlushesTheRest()
    {
        var billing = new BillingClient();
        billing.SetToken("user-token");
        var meter = new TtsMeter(billing);
        meter.OnStart();
        meter.OnDone();
        meter.FlushSynchronously();
        Assert.Empty(Lines());

        // Setting the private pending count to 59 means one timed second over the 1.1 s sleep
        // reaches sixty, without having to speak for a minute.
        typeof(TtsMeter).GetField("_pendingSeconds", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(meter, 59);
        meter.OnStart();
        Thread.Sleep(1100);
        meter.OnDone();
        Assert.True(WaitFor(() => Lines().Length == 1));
        Assert.Contains("tts seconds=60 ", Lines()[0]);

        meter.OnStart();
        Thread.Sleep(1100);
        meter.OnDone();
        // At 1 pending second nothing is reported until the explicit flush below.
        Assert.Single(Lines());
        meter.FlushSynchronously();
        Assert.Contains("tts seconds=1 ", Lines()[1]);
    }
}
