using System.Text.Json;
using Godot;

namespace TraceCollector;

/// <summary>
/// Persistent mod settings stored in Godot's user data directory,
/// which survives mod template extraction/reinstallation.
/// </summary>
public static class ModSettings
{
    private static readonly string SettingsPath =
        ProjectSettings.GlobalizePath("user://slaytheladder/settings.json");

    /// <summary>
    /// When true, the mod uses the base game's save path (profile1) instead of
    /// the modded path, so ladder runs share the same save file as the vanilla game.
    /// </summary>
    public static bool UseSameSaveFile { get; set; } = true;

    public static void Load()
    {
        try
        {
            // A missing file or missing key keeps the default of true.
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("useSameSaveFile", out var val))
                    UseSameSaveFile = val.GetBoolean();
            }
        }
        catch { /* defaults are fine */ }
    }

    public static void Save()
    {
        try
        {
            // The key name must stay "useSameSaveFile" to match what Load reads.
            var json = JsonSerializer.Serialize(new { useSameSaveFile = UseSameSaveFile });
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, json);
        }
        catch { /* non-critical */ }
    }
}
