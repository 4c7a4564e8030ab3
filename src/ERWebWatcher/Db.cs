/*
 * Stores scan results and sent-alert markers in a SQLite file kept beside the executable. Each
 * method opens and closes its own connection, so the methods share only the file, and Initialize
 * must run first so the tables exist. SaveScan records one scan with a row per phrase count, and
 * DailyReport totals those rows per phrase for one calendar day. TryRegisterAlert relies on the
 * unique key on alerts to record an alert at most once per phrase, day and threshold; AlertExists
 * checks for that marker and ResetAlerts clears a day's markers.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace ERWebWatcher;

public static class Db
{
    /// <summary>
    /// The path is built from the application base directory, so the same file is used whatever the
    /// current working directory is.
    /// </summary>
    static string DbPath => Path.Combine(AppContext.BaseDirectory, "watcher.db");
    static string ConnectionString => $"Data Source={DbPath}";

    public static void Initialize()
    {
        using var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // IF NOT EXISTS leaves existing tables and rows untouched, so this can run on every start;
        // the UNIQUE key on alerts is what TryRegisterAlert depends on.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS scans(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scanned_at TEXT NOT NULL,
    scan_no INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS scan_items(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scan_id INTEGER NOT NULL,
    phrase TEXT NOT NULL,
    qty INTEGER NOT NULL,
    FOREIGN KEY(scan_id) REFERENCES scans(id)
);
CREATE TABLE IF NOT EXISTS alerts(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    phrase TEXT NOT NULL,
    alert_date TEXT NOT NULL,
    threshold INTEGER NOT NULL,
    sent_at TEXT NOT NULL,
    UNIQUE(phrase, alert_date, threshold)
);";
        cmd.ExecuteNonQuery();
    }

    public static long SaveScan(int scanNo, IReadOnlyDictionary<string, int> counts)
    {
        using var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        // The scan row and its item rows commit together; if any insert throws, the transaction is
        // disposed without Commit and nothing from this scan is kept.
        using var tx = cn.BeginTransaction();
        using var scanCmd = cn.CreateCommand();
        scanCmd.Transaction = tx;
        // The trailing SELECT runs on the same connection, so ExecuteScalar returns the id just
        // assigned to this scan row.
        scanCmd.CommandText = "INSERT INTO scans(scanned_at, scan_no) VALUES($at,$no); SELECT last_insert_rowid();";
        // Local time is stored as text with the date first; DailyReport matches on the first 10
        // characters, so this format must keep that layout.
        scanCmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        scanCmd.Parameters.AddWithValue("$no", scanNo);
        long scanId = (long)(scanCmd.ExecuteScalar() ?? 0L);
        // An empty counts dictionary still stores a scan row, just with no items.
        foreach (var kv in counts)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO scan_items(scan_id, phrase, qty) VALUES($sid,$p,$q)";
            cmd.Parameters.AddWithValue("$sid", scanId);
            cmd.Parameters.AddWithValue("$p", kv.Key);
            cmd.Parameters.AddWithValue("$q", kv.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return scanId;
    }

    /// <summary>
    /// Example: on one day phrase X has qty 3 in one scan and 5 in another, giving TotalOccurrences
    /// 8, HighestSingleScan 5 and Scans 2.
    /// </summary>
    public static DataTable DailyReport(DateTime date)
    {
        using var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
SELECT si.phrase AS Phrase,
       SUM(si.qty) AS TotalOccurrences,
       MAX(si.qty) AS HighestSingleScan,
       COUNT(DISTINCT s.id) AS Scans
FROM scan_items si
JOIN scans s ON s.id = si.scan_id
WHERE substr(s.scanned_at,1,10) = $d
GROUP BY si.phrase
ORDER BY TotalOccurrences DESC, si.phrase;";
        cmd.Parameters.AddWithValue("$d", date.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        var dt = new DataTable();
        dt.Load(r);
        return dt;
    }

    /// <summary>
    /// Returns true when the marker is newly inserted and false when the same phrase, day and
    /// threshold is already stored; errors other than a constraint failure propagate to the caller.
    /// </summary>
    public static bool TryRegisterAlert(string phrase, DateTime day, int threshold)
    {
        try
        {
            using var cn = new SqliteConnection(ConnectionString);
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "INSERT INTO alerts(phrase,alert_date,threshold,sent_at) VALUES($p,$d,$t,$at)";
            cmd.Parameters.AddWithValue("$p", phrase);
            cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$t", threshold);
            cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT) // unique constraint hit
        {
            return false;
        }
    }

    public static bool AlertExists(string phrase, DateTime day, int threshold)
    {
        using var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM alerts WHERE phrase=$p AND alert_date=$d AND threshold=$t LIMIT 1";
        cmd.Parameters.AddWithValue("$p", phrase);
        cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$t", threshold);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns the number of markers removed; afterwards TryRegisterAlert succeeds again for that
    /// day.
    /// </summary>
    public static int ResetAlerts(DateTime day)
    {
        using var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM alerts WHERE alert_date=$d";
        cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));
        return cmd.ExecuteNonQuery();
    }
}
