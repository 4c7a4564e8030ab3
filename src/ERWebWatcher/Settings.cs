/*
 * Holds the user's configuration and persists it as indented JSON in settings.json beside the
 * executable. Load returns defaults when the file is missing or cannot be read, otherwise
 * deserializes it and migrates older layouts: a single Phrases list with a shared interval and
 * threshold, and a single AlertEmail. Save writes every public property back, legacy ones
 * included.
 */
using System.Text.Json;

namespace ERWebWatcher;

/// <summary>
/// Per-phrase options: whether it is watched, how often in seconds, and the count at which an alert
/// is raised.
/// </summary>
public sealed class PhraseSetting
{
    public bool Enabled { get; set; } = true;
    public string Phrase { get; set; } = "";
    public int IntervalSeconds { get; set; } = 10;
    public int AlertThreshold { get; set; } = 10;
}

public sealed class AppSettings
{
    public string LoginUrl { get; set; } = "https://portal.example/";
    public string TargetUrl { get; set; } = "";
    public string Username { get; set; } = "1";
    public string Password { get; set; } = "1";
    public bool Headless { get; set; }

    public List<PhraseSetting> PhraseSettings { get; set; } = new()
    {
        new PhraseSetting{Phrase="ER Medical Clinic", IntervalSeconds=10, AlertThreshold=10},
        new PhraseSetting{Phrase="Female Emergency Room", IntervalSeconds=10, AlertThreshold=10},
        new PhraseSetting{Phrase="ER Ortho Clinic", IntervalSeconds=10, AlertThreshold=10},
        new PhraseSetting{Phrase="4", IntervalSeconds=10, AlertThreshold=10},
        new PhraseSetting{Phrase="ER Triage Room", IntervalSeconds=10, AlertThreshold=10}
    };

    // Email settings
    public bool EnableEmail { get; set; }
    public string SmtpHost { get; set; } = "smtp.gmail.com";
    public int SmtpPort { get; set; } = 587;
    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public bool SmtpEnableSsl { get; set; } = true;
    public List<string> AlertEmails { get; set; } = new();

    // Legacy fields kept for migration compatibility.
    public string[]? Phrases { get; set; }
    /// <summary>
    /// Legacy shared values; migration clamps them to at least 1 when copying them into each
    /// phrase.
    /// </summary>
    public int IntervalSeconds { get; set; } = 10;
    public int AlertThreshold { get; set; } = 10;
    public string AlertEmail { get; set; } = "";

    public static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    public static AppSettings Load()
    {
        // Any read or parse error falls back to defaults, and the next Save then overwrites the
        // unreadable file.
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            // Parsing to a JsonDocument first lets the code see whether the file actually
            // contained PhraseSettings, which deserialization alone cannot tell apart from the
            // built-in defaults.
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            var settings = doc.RootElement.Deserialize<AppSettings>() ?? new AppSettings();
            settings.MigrateLegacySettings(doc.RootElement.TryGetProperty(nameof(PhraseSettings), out _));
            return settings;
        }
        catch { return new AppSettings(); }
    }

    private void MigrateLegacySettings(bool fileHasPhraseSettings)
    {
        // Legacy single-list settings are converted only when the file held no per-phrase entries
        // (an old file keeps the built-in defaults here), so saved PhraseSettings are never
        // overwritten.
        if ((!fileHasPhraseSettings || PhraseSettings == null || PhraseSettings.Count == 0) && Phrases is { Length: > 0 })
        {
            // Example: Phrases ["A", " ", " B "] with IntervalSeconds 0 and AlertThreshold 5
            // becomes entries A and B, each with interval 1 and threshold 5.
            PhraseSettings = Phrases
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => new PhraseSetting
                {
                    Phrase = x.Trim(),
                    IntervalSeconds = Math.Max(1, IntervalSeconds),
                    AlertThreshold = Math.Max(1, AlertThreshold)
                }).ToList();
        }
        // Covers a file whose PhraseSettings is null and that has no legacy phrases.
        PhraseSettings ??= new List<PhraseSetting>();

        // The old single address is copied only when the list is empty; AlertEmail itself is left
        // in place.
        if (AlertEmails.Count == 0 && !string.IsNullOrWhiteSpace(AlertEmail))
            AlertEmails.Add(AlertEmail.Trim());
    }

    /// <summary>
    /// The whole file is replaced with the current object; nothing already on disk is merged.
    /// </summary>
    public void Save() => File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
