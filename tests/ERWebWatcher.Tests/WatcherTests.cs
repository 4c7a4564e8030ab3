using System.Collections.Concurrent;
using Xunit;

namespace ERWebWatcher.Tests;

/// <summary>
/// Runs Chromium headless against the stub portal in stubs/portal; SE_CHROMEDRIVER names the driver.
/// </summary>
public class WatcherTests
{
    private readonly BlockingCollection<IReadOnlyDictionary<string, int>> _scans = new();
    private readonly ConcurrentQueue<string> _log = new();

    private static string Portal(string page)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "portal", page);
    }

    private WatcherService Start(AppSettings settings, int threshold, params PhraseSetting[] more)
    {
        Db.Initialize();
        Db.ResetAlerts(DateTime.Today);
        settings.Headless = true;
        settings.LoginUrl = Portal("login.html");
        settings.TargetUrl = Portal("board.html");
        settings.PhraseSettings = new()
        {
            new PhraseSetting { Phrase = "ER Triage Room", IntervalSeconds = 1, AlertThreshold = threshold },
            new PhraseSetting { Phrase = "ER Medical Clinic", IntervalSeconds = 1, AlertThreshold = 100 }
        };
        settings.PhraseSettings.AddRange(more);
        var watcher = new WatcherService();
        watcher.Log += _log.Enqueue;
        watcher.ScanCompleted += _scans.Add;
        watcher.Start(settings);
        return watcher;
    }

    private IReadOnlyDictionary<string, int> NextScan()
    {
        Assert.True(_scans.TryTake(out var counts, TimeSpan.FromSeconds(90)), "no scan; log:\n" + string.Join("\n", _log));
        return counts!;
    }

    [Fact]
    public void MonitoringCountsSavesAndEmailsOncePerDay()
    {
        using var server = new SmtpServer();
        var settings = server.Settings();
        settings.EnableEmail = true;
        using var watcher = Start(settings, threshold: 5);

        // The board lists each of these in table cells; a cell is counted as a cell and as a leaf.
        var counts = NextScan();
        Assert.Equal(6, counts["ER Triage Room"]);
        Assert.Equal(4, counts["ER Medical Clinic"]);
        // The server is not up yet: the send fails, is logged and nothing is recorded.
        Assert.Contains(_log, l => l.Contains("Email ERROR"));
        Assert.False(Db.AlertExists("ER Triage Room", DateTime.Today, 5));

        server.Start();
        NextScan();
        NextScan();
        watcher.Stop();

        var message = Assert.Single(server.Messages());
        Assert.Contains("Subject: AI Flowsense Alert - ER Triage Room", message);
        Assert.True(Db.AlertExists("ER Triage Room", DateTime.Today, 5));
        Assert.Contains(_log, l => l.Contains("Alert already sent today for ER Triage Room at threshold 5"));
        var row = Db.DailyReport(DateTime.Today).Select("Phrase = 'ER Triage Room'").Single();
        Assert.Equal(6L, row["HighestSingleScan"]);
        Assert.True((long)row["Scans"] >= 3);
    }

    [Fact]
    public void ReachedThresholdWithEmailDisabledIsOnlyLogged()
    {
        // The same phrase twice, apart from case and spaces, shares one schedule.
        using var watcher = Start(new AppSettings(), threshold: 1,
            new PhraseSetting { Phrase = " er triage room ", IntervalSeconds = 1, AlertThreshold = 1 });

        Assert.Equal(6, NextScan()["ER Triage Room"]);
        watcher.Stop();

        Assert.Contains(_log, l => l.Contains("Alert reached for ER Triage Room, but email alerts are disabled"));
        Assert.False(Db.AlertExists("ER Triage Room", DateTime.Today, 1));
    }

    [Fact]
    public void StopThenStartAtOnceKeepsTheNewRun()
    {
        var settings = new AppSettings();
        using var watcher = Start(settings, threshold: 100);
        // Restarting inside the first scan leaves the old loop short of its finally block.
        var restarted = 0;
        watcher.ScanCompleted += _ =>
        {
            if (Interlocked.Exchange(ref restarted, 1) == 0) { watcher.Stop(); watcher.Start(settings); }
        };

        NextScan();
        NextScan();
        Assert.True(watcher.IsRunning);
    }
}
