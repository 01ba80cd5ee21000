/*
 * Remembers which game run history file belongs to each ladder code and account, and opens the
 * game's run history screen with that run selected. A Harmony postfix on the game's history-entry
 * creation calls RecordLocalRun, which updates a JSON index that is cached in memory and guarded
 * by a lock. OpenMyRun looks up the entry and makes sure the .run file exists in the current save
 * scope, copying it from the opposite scope if needed. It then stores the file name in a pending
 * field and pushes the history submenu. A second postfix on the submenu's opening consumes that
 * name and selects the run, so the pending name must be set before the push.
 */
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Nodes.Screens.RunHistoryScreen;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace TraceCollector;

/// <summary>
/// Records completed local runs for ladder matches and opens them through the
/// game's own RunHistoryScreen/RunHistoryUtilities flow.
/// 
/// Keeping our own small index avoids fragile .run filename parsing while still
/// storing the real run data and the actual history filename returned by the
/// base game implementation.
/// </summary>
public static class LadderRunHistory
{
    /// <summary>
    /// Only used when writing the index, so the saved file is indented.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>
    /// Root of the index file; RecordLocalRun keeps its entries sorted newest first and caps them
    /// at 200.
    /// </summary>
    private sealed class LadderRunHistoryIndex
    {
        public List<LadderRunHistoryEntry> Entries { get; set; } = [];
    }

    /// <summary>
    /// Code plus SteamId form the lookup key, and both are compared case-insensitively.
    /// </summary>
    private sealed class LadderRunHistoryEntry
    {
        public string Code { get; set; } = "";
        public string SteamId { get; set; } = "";
        public string HistoryFileName { get; set; } = "";
        public string Character { get; set; } = "";
        public int Ascension { get; set; }
        public string Seed { get; set; } = "";
        public string Result { get; set; } = "";
        public long StartTime { get; set; }
        public string RecordedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Set by OpenMyRun, then read once and cleared by PatchSelectPendingRun, so only the next
    /// opening of the history screen jumps to a run; it is not guarded by the lock.
    /// </summary>
    private static string? _pendingHistoryFileName;
    /// <summary>
    /// Once loaded, the index file is not reread, so edits made to it on disk afterwards are not
    /// seen.
    /// </summary>
    private static LadderRunHistoryIndex? _cache;

    /// <summary>
    /// Old location next to the mod assembly, read only to migrate an existing index.
    /// </summary>
    private static string LegacyIndexPath =>
        Path.Combine(ModEntry.ModDir, "ladder_run_history.json");

    private static string IndexPath =>
        ProjectSettings.GlobalizePath("user://slaytheladder/ladder_run_history.json");

    /// <summary>
    /// Serializes every LoadIndex/SaveIndex use from RecordLocalRun and TryGetHistoryFileName.
    /// </summary>
    private static readonly object _lock = new();

    public static void ApplyPatches(Harmony harmony)
    {
        // Only nested types carrying a HarmonyPatch attribute are patched, and each one
        // separately, so one failure logs a warning without stopping the others.
        foreach (var type in typeof(LadderRunHistory).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!type.GetCustomAttributes(typeof(HarmonyPatch), false).Any()) continue;
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { RecordingConfig.Log($"[PATCH WARN] LadderRunHistory.{type.Name}: {e.Message}"); }
        }
    }

    public static void RecordLocalRun(SerializableRun run, bool victory, bool isAbandoned)
    {
        if (!RecordingConfig.IsLadderRun || string.IsNullOrEmpty(RecordingConfig.LadderCode))
            return;

        // The name is built from the start time, so a StartTime of 12345 gives "12345.run", which
        // PatchSelectPendingRun later matches against the screen's run names.
        var historyFileName = $"{run.StartTime}.run";
        var steamId = RecordingConfig.GetSteamId();
        // Only the first player's character is kept; with no players it is empty.
        var player = run.Players.FirstOrDefault();
        var character = player == null ? "" : $"{player.CharacterId}";
        // Abandoned wins over victory, so an abandoned run is never stored as "won".
        var result = isAbandoned ? "abandoned" : (victory ? "won" : "lost");

        var entry = new LadderRunHistoryEntry
        {
            Code = RecordingConfig.LadderCode,
            SteamId = steamId,
            HistoryFileName = historyFileName,
            Character = character,
            Seed = run.SerializableRng?.Seed ?? "",
            Ascension = run.Ascension,
            Result = result,
            StartTime = run.StartTime,
            RecordedAtUtc = DateTime.UtcNow.ToString("O"),
        };

        lock (_lock)
        {
            var index = LoadIndex();
            // Codes match case-insensitively, so re-recording a ladder code replaces the same
            // account's earlier entry; an entry sharing the same history file name is also
            // dropped, keeping one entry per .run file.
            index.Entries.RemoveAll(e =>
                (string.Equals(e.Code, entry.Code, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(e.SteamId, entry.SteamId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(entry.HistoryFileName) &&
                 string.Equals(e.HistoryFileName, entry.HistoryFileName, StringComparison.OrdinalIgnoreCase)));
            index.Entries.Add(entry);
            // Newest first, then the oldest are trimmed: with 201 entries, RemoveRange(200, 1)
            // drops the last one.
            index.Entries.Sort((a, b) => b.StartTime.CompareTo(a.StartTime));
            if (index.Entries.Count > 200)
                index.Entries.RemoveRange(200, index.Entries.Count - 200);
            // index is the cached object itself, so the change stays in memory even if writing the
            // file fails.
            SaveIndex(index);
        }
    }

    /// <summary>
    /// Checks only the index; it does not check that the .run file still exists.
    /// </summary>
    public static bool HasLocalRun(string code)
    {
        return TryGetHistoryFileName(code, out _);
    }

    /// <summary>
    /// OpenMyRun pushes the history screen onto the main menu's submenu stack, so a main menu is
    /// required.
    /// </summary>
    public static bool CanOpenFromCurrentScreen()
    {
        return NGame.Instance?.MainMenu != null;
    }

    public static void OpenMyRun(string code)
    {
        // Each failed check throws with a message meant for the player. The pending name is set
        // only after all checks pass.
        if (!TryGetHistoryFileName(code, out var historyFileName))
            throw new InvalidOperationException("No local run history was found for this match.");

        var accessiblePath = EnsureAccessibleHistoryFile(historyFileName);
        if (!File.Exists(accessiblePath))
            throw new FileNotFoundException("Local run history file is missing: " + historyFileName);

        var mainMenu = NGame.Instance?.MainMenu;
        if (mainMenu == null)
            throw new InvalidOperationException("Return to the main menu to view past runs.");

        _pendingHistoryFileName = historyFileName;
        mainMenu.SubmenuStack.PushSubmenuType<NRunHistory>();
    }

    private static bool TryGetHistoryFileName(string code, out string historyFileName)
    {
        historyFileName = "";
        // Entries are per account. If GetSteamId falls back to a fixed value, all such entries
        // share one key.
        var steamId = RecordingConfig.GetSteamId();

        lock (_lock)
        {
            var index = LoadIndex();
            var entry = index.Entries.FirstOrDefault(e =>
                string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.SteamId, steamId, StringComparison.OrdinalIgnoreCase));

            // An entry with an empty file name counts as not found.
            if (entry == null || string.IsNullOrEmpty(entry.HistoryFileName))
                return false;

            historyFileName = entry.HistoryFileName;
            return true;
        }
    }

    private static string GetHistoryFullPath(string historyFileName)
    {
        // The game's saves/history folder, passed through SaveManager's profile scoping.
        var relativePath = Path.Combine(UserDataPathProvider.SavesDir, "history", historyFileName);
        var scopedPath = SaveManager.Instance.GetProfileScopedPath(relativePath);
        // GetProfileScopedPath may return a Godot user:// virtual path
        if (scopedPath.StartsWith("user://", StringComparison.Ordinal))
            scopedPath = ProjectSettings.GlobalizePath(scopedPath);
        return scopedPath;
    }

    private static string EnsureAccessibleHistoryFile(string historyFileName)
    {
        // Prefer the path for the current scope and fall back to the opposite scope only when it
        // is missing.
        var currentPath = GetHistoryFullPath(historyFileName);
        if (File.Exists(currentPath))
            return currentPath;

        var alternatePath = GetAlternateHistoryFullPath(currentPath, historyFileName);
        if (alternatePath != null && File.Exists(alternatePath))
        {
            try
            {
                // The current scope may not have a history folder yet.
                Directory.CreateDirectory(Path.GetDirectoryName(currentPath)!);
                File.Copy(alternatePath, currentPath, overwrite: true);
                ModEntry.Log($"[LadderRunHistory] Copied history file into current save scope: {historyFileName}");
            }
            catch (Exception e)
            {
                ModEntry.Log("[LadderRunHistory] Failed to copy alternate history file: " + e.Message);
                // If copying fails, the alternate file is still returned so OpenMyRun's existence
                // check can pass.
                return alternatePath;
            }
        }

        // If neither file exists, this path is returned and OpenMyRun throws
        // FileNotFoundException.
        return currentPath;
    }

    private static string? GetAlternateHistoryFullPath(string primary, string historyFileName)
    {
        // Convert current scoped path back to the unscoped save path and then
        // to the opposite scoping convention. This helps when the history index
        // was recorded while profile scoping was enabled but the run/screen is
        // opened while the setting is disabled, or vice versa.
        //
        // Example:
        // C:\Users\...\SlayTheSpire2\profile1\modded\profile\steam\...
        // -> C:\Users\...\SlayTheSpire2\profile\steam\...
        //
        // Or:
        // C:\Users\...\SlayTheSpire2\profile\steam\...
        // -> C:\Users\...\SlayTheSpire2\profile1\modded\profile\steam\...
        foreach (var sep in new[] { '/', '\\' })
        {
            var scoped = $"{sep}modded{sep}profile";
            if (primary.Contains(scoped, StringComparison.Ordinal))
            {
                // Replace rewrites every occurrence of the scoped segment, not just the first.
                return primary.Replace(scoped, $"{sep}profile", StringComparison.Ordinal);
            }

            var profile = $"{sep}profile";
            var idx = primary.IndexOf(profile, StringComparison.Ordinal);
            if (idx >= 0)
            {
                // For "a/profile/x", idx is 1, giving "a" + "/modded/profile" + "/x" =
                // "a/modded/profile/x"; only the first "/profile" is rewritten.
                return primary[..idx] + scoped + primary[(idx + profile.Length)..];
            }
        }

        return null;
    }

    /// <summary>
    /// Read-and-clear, so opening the history screen by hand later does not jump to an old target.
    /// </summary>
    internal static string? ConsumePendingHistoryFileName()
    {
        var value = _pendingHistoryFileName;
        _pendingHistoryFileName = null;
        return value;
    }

    private static LadderRunHistoryIndex LoadIndex()
    {
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(IndexPath))
            {
                var json = File.ReadAllText(IndexPath);
                // A file that deserializes to null yields an empty index rather than a null cache.
                _cache = JsonSerializer.Deserialize<LadderRunHistoryIndex>(json) ?? new LadderRunHistoryIndex();
                return _cache;
            }

            // If an older build wrote the index next to the mod DLL, migrate it
            // to Godot's persistent data root.
            if (File.Exists(LegacyIndexPath))
            {
                var json = File.ReadAllText(LegacyIndexPath);
                _cache = JsonSerializer.Deserialize<LadderRunHistoryIndex>(json) ?? new LadderRunHistoryIndex();
                // After this write the new path exists and is used from then on; the legacy file
                // is left in place.
                SaveIndex(_cache);
                return _cache;
            }
        }
        catch (Exception e)
        {
            ModEntry.Log("[LadderRunHistory] Failed to load index: " + e.Message);
        }
        // Reached when neither file exists or reading/parsing threw. The empty index is cached, so
        // the next save overwrites the unreadable file.
        _cache = new LadderRunHistoryIndex();
        return _cache;
    }

    private static void SaveIndex(LadderRunHistoryIndex index)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!);
            File.WriteAllText(IndexPath, JsonSerializer.Serialize(index, _json));
            // The cache is replaced only after the write succeeds.
            _cache = index;
        }
        catch (Exception e)
        {
            ModEntry.Log("[LadderRunHistory] Failed to save index: " + e.Message);
        }
    }

    [HarmonyPatch(typeof(RunHistoryUtilities), nameof(RunHistoryUtilities.CreateRunHistoryEntry))]
    private static class PatchCreateRunHistoryEntry
    {
        /// <summary>
        /// Runs after the game's CreateRunHistoryEntry with the same argument names. Exceptions are
        /// caught so a recording failure never reaches the game's own history code.
        /// </summary>
        public static void Postfix(SerializableRun run, bool victory, bool isAbandoned)
        {
            try { RecordLocalRun(run, victory, isAbandoned); }
            catch (Exception e) { ModEntry.Log("[LadderRunHistory] RecordLocalRun error: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(NRunHistory), nameof(NRunHistory.OnSubmenuOpened))]
    private static class PatchSelectPendingRun
    {
        /// <summary>
        /// Returns at once when nothing is pending, so normal openings of the screen are
        /// unaffected. The pending name is cleared even if selection fails.
        /// </summary>
        public static void Postfix(NRunHistory __instance)
        {
            var targetFileName = ConsumePendingHistoryFileName();
            if (string.IsNullOrEmpty(targetFileName)) return;

            try
            {
                // Private members are looked up by name; if either is missing, the screen opens
                // without selecting anything.
                var runNamesField = AccessTools.Field(typeof(NRunHistory), "_runNames");
                var refreshMethod = AccessTools.Method(typeof(NRunHistory), "RefreshAndSelectRun");
                if (runNamesField == null || refreshMethod == null) return;

                var runNames = runNamesField.GetValue(__instance) as List<string>;
                if (runNames == null) return;

                var targetIndex = runNames.FindIndex(name =>
                    string.Equals(name, targetFileName, StringComparison.OrdinalIgnoreCase));
                if (targetIndex < 0)
                {
                    ModEntry.Log("[LadderRunHistory] Requested history file not found: " + targetFileName);
                    return;
                }

                if (runNames.Count == 0) return;

                // The run's position in _runNames is passed to RefreshAndSelectRun. A returned
                // Task is handed to TaskHelper.RunSafely instead of being awaited here.
                if (refreshMethod.Invoke(__instance, new object[] { targetIndex }) is System.Threading.Tasks.Task task)
                    TaskHelper.RunSafely(task);
            }
            catch (Exception e)
            {
                ModEntry.Log("[LadderRunHistory] Open target history error: " + e.Message);
            }
        }
    }
}
