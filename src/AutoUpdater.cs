using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace TraceCollector;

/// <summary>
/// On-disk auto-updater.
///
/// Update flow:
///   1. Download fresh DLL from server → write to the loaded DLL path
///   2. Download fresh manifest → write to mod_manifest.json
///   3. Tell the user to restart the game via <see cref="Status"/>.
///
/// No in-memory patching; the new files take effect on the next launch.
/// </summary>
public static class AutoUpdater
{
    /// <summary>
    /// True only while CheckForUpdateAsync runs. Its finally block clears it, so it also returns to
    /// false when the check fails.
    /// </summary>
    public static bool IsChecking { get; private set; }

    /// <summary>Whether a new version is available on the server.</summary>
    public static bool UpdateAvailable { get; private set; }

    /// <summary>Remote version string from the server.</summary>
    public static string? RemoteVersion { get; private set; }

    /// <summary>
    /// Delete leftover `*.old` and `*.update` files from a prior update in the mod directory.
    /// Doesn't crash if a file can't be deleted or the directory doesn't exist.
    /// </summary>
    public static void CleanupOldFiles()
    {
        // The outer try covers GetFiles throwing when the directory is missing. The inner tries
        // let one locked file be skipped without stopping the rest.
        try
        {
            foreach (var f in Directory.GetFiles(ModEntry.ModDir, "*.old"))
                try { File.Delete(f); } catch { /* locked — try again next startup */ }
            foreach (var f in Directory.GetFiles(ModEntry.ModDir, "*.update"))
                try { File.Delete(f); } catch { }
        } catch { /* mod dir missing or unreadable — fine */ }
    }

    /// <summary>
    /// Get the local mod version from the manifest.
    /// Reads mod_manifest.json and parses the "version" field.
    /// </summary>
    public static string GetLocalVersion()
    {
        try
        {
            var manifestPath = GetManifestPath();
            // A missing manifest reads as "0.0.0", so any remote version with a nonzero numeric
            // part counts as newer.
            if (!File.Exists(manifestPath)) return "0.0.0";

            var json = File.ReadAllText(manifestPath);
            using var doc = JsonDocument.Parse(json);
            // A missing "version" property or a non-string value throws, and the catch below turns
            // that into "0.0.0". A JSON null also gives "0.0.0".
            return doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";
        }
        catch { return "0.0.0"; }
    }

    /// <summary>
    /// Check server for a newer version. Updates <see cref="UpdateAvailable"/>
    /// and <see cref="RemoteVersion"/> so the panel can show a banner.
    /// Compares version strings only.
    /// </summary>
    public static async Task CheckForUpdateAsync()
    {
        try
        {
            IsChecking = true;
            Status = "Checking for updates...";

            var manifestUrl = $"{BackendConfig.ApiBase}/version";
            var response = await _http.GetStringAsync(manifestUrl);
            using var doc = JsonDocument.Parse(response);
            RemoteVersion = doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";

            var localVersion = GetLocalVersion();
            var cmp = CompareVersions(RemoteVersion, localVersion);

            // Only a strictly newer remote version sets the flag. An equal or lower one reports up
            // to date, so downgrades are never offered.
            if (cmp > 0)
            {
                UpdateAvailable = true;
                Status = $"Update available: v{localVersion} → v{RemoteVersion}";
            }
            else
            {
                UpdateAvailable = false;
                Status = "Up to date";
            }
        }
        catch (Exception ex)
        {
            // Keeps at most the first 80 characters of the message for the banner. A shorter
            // message is shown whole. The log line keeps the full text.
            Status = $"Check failed: {ex.Message[..Math.Min(80, ex.Message.Length)]}";
            ModEntry.Log($"Update check error: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>
    /// Apply the update on disk. Downloads both DLL and manifest from server,
    /// swaps the files, and tells the user to restart the game.
    /// </summary>
    public static async Task<bool> ApplyUpdateAsync()
    {
        try
        {
            Status = "Downloading update...";

            // Find the DLL we're currently running from.
            var dllPath = GetLoadedDllPath();
            // The ".old" suffix matches what CleanupOldFiles deletes on the next startup.
            var oldPath = dllPath + ".old";
            var manifestPath = GetManifestPath();
            var manifestOld = manifestPath + ".old";

            // Download the new DLL from the server.
            byte[] dllBytes = await _http.GetByteArrayAsync($"{BackendConfig.ApiBase}/update/dll");

            // Rename current DLL to .old so Windows lets us write to the original path.
            try
            {
                // File.Move without overwrite throws if the target exists, so a leftover ".old"
                // from an earlier update is removed first.
                if (File.Exists(oldPath)) File.Delete(oldPath);
            }
            catch { }
            try
            {
                File.Move(dllPath, oldPath);
            }
            catch { /* the write might still succeed if the file isn't locked */ }

            // Write new DLL; if that fails, the original is moved back so the mod still loads.
            try
            {
                await File.WriteAllBytesAsync(dllPath, dllBytes);
            }
            catch
            {
                // Overwrite is needed because a partial write may have left a file at the DLL
                // path. If the earlier rename failed, there is no ".old" to restore and this move
                // fails silently.
                try { File.Move(oldPath, dllPath, true); } catch { }
                // Rethrowing reaches the outer catch, so ApplyUpdateAsync returns false.
                throw;
            }

            // Download new manifest from server.
            try
            {
                // The manifest is downloaded before the current one is touched, so a failed
                // download leaves the old manifest in place. The DLL is already replaced at this
                // point and the method still returns true. GetLocalVersion then keeps reporting
                // the old version.
                var manifestBytes = await _http.GetByteArrayAsync($"{BackendConfig.ApiBase}/update/manifest");
                try
                {
                    if (File.Exists(manifestOld)) File.Delete(manifestOld);
                }
                catch { }
                try
                {
                    File.Move(manifestPath, manifestOld);
                }
                catch { }
                // If this write fails after the rename, no manifest exists and GetLocalVersion
                // reads "0.0.0".
                await File.WriteAllBytesAsync(manifestPath, manifestBytes);
            }
            catch { /* manifest failure is non-fatal */ }

            Status = $"v{RemoteVersion} downloaded — restart game to apply";
            // Clears the banner flag. RemoteVersion is kept for the status text above.
            UpdateAvailable = false;

            // The user restarts the game normally to load the new DLL.
            return true;
        }
        catch (Exception ex)
        {
            Status = $"Update failed: {ex.Message}";
            ModEntry.Log($"Update error: {ex.Message}");
            return false;
        }
    }

    private static string GetLoadedDllPath()
    {
        // The DLL we're currently running from.
        try
        {
            return Assembly.GetExecutingAssembly().Location;
        }
        catch
        {
            // Used only when reading Location throws.
            return Path.Combine(ModEntry.ModDir, "slaytheladder.dll");
        }
    }

    private static string GetManifestPath() =>
        Path.Combine(ModEntry.ModDir, "mod_manifest.json");

    /// <summary>
    /// Returns the sign of a versus b, comparing dot-separated numbers. Missing or non-numeric
    /// parts count as 0. So "1.2" equals "1.2.0", "1.10" is greater than "1.9", and "1.2.3-beta"
    /// equals "1.2" because "3-beta" fails to parse.
    /// </summary>
    private static int CompareVersions(string a, string b)
    {
        var aParts = a.Split('.');
        var bParts = b.Split('.');
        for (var i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
        {
            var ai = i < aParts.Length && int.TryParse(aParts[i], out var va) ? va : 0;
            var bi = i < bParts.Length && int.TryParse(bParts[i], out var vb) ? vb : 0;
            if (ai != bi) return ai.CompareTo(bi);
        }
        return 0;
    }

    /// <summary>
    /// The 60 second limit covers the whole request, including the full DLL download.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Update status text for display.</summary>
    public static string Status { get; private set; } = "";
}
