/*
 * Exercises the scan store and the alert register through Db. Each test initializes the database
 * in its constructor and reads results back through DailyReport or AlertExists.
 */
using Xunit;

namespace ERWebWatcher.Tests;

public class DbTests
{
    public DbTests() => Db.Initialize();

    [Fact]
    public void DailyReportSumsTheDaysScans()
    {
        // Names of their own, since watcher.db stays between runs.
        string a = "A " + Guid.NewGuid(), b = "B " + Guid.NewGuid();
        Db.SaveScan(1, new Dictionary<string, int> { [a] = 2, [b] = 0 });
        Db.SaveScan(2, new Dictionary<string, int> { [a] = 5 });

        var rows = Db.DailyReport(DateTime.Today).Rows.Cast<System.Data.DataRow>()
            .Where(r => (string)r["Phrase"] == a || (string)r["Phrase"] == b)
            .Select(r => $"{r["Phrase"]}:{r["TotalOccurrences"]}:{r["HighestSingleScan"]}:{r["Scans"]}");

        // Phrase a is seen 2 and then 5 times, so it totals 7 with a highest of 5 over 2 scans.
        // Phrase b is seen 0 times in one scan, giving 0, 0 and 1.
        Assert.Equal(new[] { $"{a}:7:5:2", $"{b}:0:0:1" }, rows);
        // A day with no scans yields an empty report.
        Assert.Equal(0, Db.DailyReport(new DateTime(2001, 1, 1)).Rows.Count);
    }

    [Fact]
    public void AlertIsRegisteredOncePerDayUntilReset()
    {
        // Clearing both days first removes alert rows left by earlier runs.
        Db.ResetAlerts(DateTime.Today);
        Db.ResetAlerts(DateTime.Today.AddDays(-1));

        Assert.True(Db.TryRegisterAlert("Alert A", DateTime.Today, 5));
        Assert.False(Db.TryRegisterAlert("Alert A", DateTime.Today, 5));
        // A different threshold or a different day counts as a new alert. Only an exact repeat of
        // phrase, day and threshold is refused.
        Assert.True(Db.TryRegisterAlert("Alert A", DateTime.Today, 6));
        Assert.True(Db.TryRegisterAlert("Alert A", DateTime.Today.AddDays(-1), 5));
        Assert.True(Db.AlertExists("Alert A", DateTime.Today, 5));

        // The count of 2 is today's rows for thresholds 5 and 6. Yesterday's row is untouched.
        Assert.Equal(2, Db.ResetAlerts(DateTime.Today));
        Assert.False(Db.AlertExists("Alert A", DateTime.Today, 5));
        Assert.True(Db.AlertExists("Alert A", DateTime.Today.AddDays(-1), 5));
        Assert.True(Db.TryRegisterAlert("Alert A", DateTime.Today, 5));
    }
}
