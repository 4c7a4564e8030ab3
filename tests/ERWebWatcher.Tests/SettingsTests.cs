/*
 * Checks AppSettings against settings.json. It covers a save-load round trip, migration of the
 * older single-list format, and a fallback to defaults when the file is broken or absent.
 */
using System.Text.Json;
using Xunit;

namespace ERWebWatcher.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackOnLoad()
    {
        var saved = new AppSettings
        {
            LoginUrl = "http://portal.test/login",
            Headless = true,
            SmtpPort = 2525,
            AlertEmails = new() { "a@example.test" },
            PhraseSettings = new() { new PhraseSetting { Phrase = "Bay A", Enabled = false, IntervalSeconds = 7, AlertThreshold = 3 } }
        };
        saved.Save();

        var loaded = AppSettings.Load();

        // Comparing serialized JSON covers every serialized property, including the nested phrase
        // list, without needing equality members on the types.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void OldSingleListFileIsMigrated()
    {
        File.WriteAllText(AppSettings.SettingsPath,
            "{\"Phrases\":[\" Bay A \",\"\",\"Bay B\"],\"IntervalSeconds\":0,\"AlertThreshold\":3,\"AlertEmail\":\" old@example.test \"}");

        var loaded = AppSettings.Load();

        // Legacy phrases are trimmed and blanks dropped. Each phrase gets IntervalSeconds raised
        // from 0 to 1 and the shared threshold 3, and the single AlertEmail becomes a trimmed
        // one-item list.
        Assert.Equal(new[] { "Bay A", "Bay B" }, loaded.PhraseSettings.Select(p => p.Phrase));
        Assert.All(loaded.PhraseSettings, p => Assert.Equal((1, 3), (p.IntervalSeconds, p.AlertThreshold)));
        Assert.Equal(new[] { "old@example.test" }, loaded.AlertEmails);

        // Once saved with per-phrase entries, the legacy list no longer overwrites them.
        loaded.PhraseSettings.RemoveAt(1);
        loaded.Save();
        Assert.Single(AppSettings.Load().PhraseSettings);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData(null)]
    public void MalformedOrMissingFileGivesDefaults(string? content)
    {
        // Deleting first makes the null case a true missing file rather than one left by another
        // test.
        File.Delete(AppSettings.SettingsPath);
        if (content is not null) File.WriteAllText(AppSettings.SettingsPath, content);

        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(AppSettings.Load()));
    }
}
