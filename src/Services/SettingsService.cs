/*
 * Keeps the user's settings as indented JSON in a per-user local application data folder. Load
 * creates a default file the first time it runs, and falls back to defaults whenever reading or
 * parsing fails. Save creates the folder if needed. Neither method throws: failures are logged and
 * the caller carries on.
 */
using System;
using System.IO;
using System.Text.Json;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Services;

public sealed class SettingsService
{
    private readonly LoggingService _logger;
    /// <summary>
    /// General defaults keep property names as they are declared and match them case-sensitively.
    /// Indentation keeps the file readable when edited by hand.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    public SettingsService(LoggingService logger)
    {
        _logger = logger;
    }

    public string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ADHelpdeskExplorer",
        "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                var settings = new AppSettings();
                // Writes the defaults to disk right away so the file exists next time. Save
                // swallows its own errors, so defaults are still returned if the write fails.
                Save(settings);
                return settings;
            }

            string json = File.ReadAllText(SettingsPath);
            // A file containing the literal JSON null deserializes to null, which also falls back
            // to defaults.
            return JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions) ?? new AppSettings();
        }
        catch (Exception exception)
        {
            _logger.Error("Failed to load settings. Falling back to defaults.", exception);
            // A corrupt file is left on disk as it is, and the next Save overwrites it.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            string? directory = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json = JsonSerializer.Serialize(settings, _jsonOptions);
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception exception)
        {
            // The caller is not told that the save failed; the only trace is the log entry.
            _logger.Error("Failed to save settings.", exception);
        }
    }
}
