/*
 * Builds the main window on a freshly deleted database file and a freshly saved settings file. It
 * then searches the control tree to check the five tabs, the created database and the loaded login
 * URL.
 */
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ERWebWatcher.Tests;

/// <summary>
/// Needs a display: the README's test command runs under xvfb-run.
/// </summary>
public class MainFormTests
{
    /// <summary>
    /// Flattens every nested control depth-first, because the tab control and text boxes sit inside
    /// containers.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void StartOpensFiveTabsCreatesDatabaseAndLoadsSettings()
    {
        var dbPath = Path.Combine(AppContext.BaseDirectory, "watcher.db");
        // Pooled connections can keep watcher.db open, so they are cleared before it is deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(dbPath);
        new AppSettings { LoginUrl = "http://portal.test/login" }.Save();

        using var form = new MainForm();

        var tabs = All(form).OfType<TabControl>().Single();
        Assert.Equal(new[] { "Dashboard", "Phrases", "Email Alerts", "Website", "Reports" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
        Assert.True(File.Exists(dbPath));
        Assert.Contains(All(form).OfType<TextBox>(), t => t.Text == "http://portal.test/login");
    }
}
