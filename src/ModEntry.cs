using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Saves;

namespace TraceCollector;

[ModInitializer("Initialize")]
public static class ModEntry
{
    // Legacy stubs (replaced by AutoUpdater)
    public static bool ValidateEnabled => false;

    private static ModUI? _ui;

    // ===== Paths (relative to mod folder) =====
    internal static readonly string ModDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
    internal static readonly string TraceDir = Path.Combine(ModDir, "traces");
    // Initialized after ModDir, which GetLocalVersion reads to find the manifest.
    public static string ModVersion { get; private set; } = AutoUpdater.GetLocalVersion();

    // ===== Logging =====
    public static void Log(string msg)
    {
        GD.Print($"[SlayTheLadder] {msg}");
    }

    internal static void RefreshUi()
    {
        _ui?.MarkLadderStatusChanged();
    }

    internal static SceneTree? GetSceneTree() => Engine.GetMainLoop() as SceneTree;

    // ===== Main Entry =====
    public static void Initialize()
    {
        CurrentGameVersion = GameVersionSupport.GetCurrentGameVersion();
        IsSupportedGameVersion = GameVersionSupport.IsSupported(CurrentGameVersion);
        UnsupportedGameVersionMessage = IsSupportedGameVersion
            ? null
            : GameVersionSupport.GetUnsupportedMessage(CurrentGameVersion);

        // Configure recording
        RecordingConfig.TraceDir = TraceDir;
        RecordingConfig.RunsDir = System.IO.Path.Combine(ModDir, "runs");
        RecordingConfig.ModVersion = ModVersion;
        RecordingConfig.Enabled = IsSupportedGameVersion;
        RecordingConfig.Log = Log;
        RecordingConfig.Upload = TraceUploader.UploadAsync;
        RecordingConfig.OnRunStarted = LadderProgressService.OnRunStarted;
        RecordingConfig.OnRunBlockWritten = LadderProgressService.OnRunBlockWritten;
        RecordingConfig.OnRunCompleted = LadderProgressService.OnRunCompleted;
        // Falls back to "unknown" when the platform lookup throws, so index entries still get a
        // non-empty id.
        RecordingConfig.GetSteamId = () =>
        {
            try
            {
                return PlatformUtil.GetLocalPlayerId(PlatformUtil.PrimaryPlatform).ToString();
            }
            catch
            {
                return "unknown";
            }
        };
        RecordingConfig.OnLadderStatusChanged = message =>
        {
            ModUI._ladderStatusMessage = message;
            RefreshUi();
        };

        // Clean up old-format traces (pre-0.17.5) — different baseline/author format
        CleanOldTraces();

        // Load config
        ModSettings.Load();

        // ── Settings: Same Save File ──
        if (ModSettings.UseSameSaveFile)
        {
            // Set before the getter and setter are patched so the current value is already false
            // when the prefixes take over.
            UserDataPathProvider.IsRunningModded = false;
            try
            {
                var harmony = new Harmony("com.slaytheladder.savepath");

                // Patch the IsRunningModded getter and setter to always return false.
                // This prevents onModStateChanged() from reconnecting the handler,
                // so the setter always stays at false during gameplay.
                var getMethod = typeof(UserDataPathProvider)
                    .GetProperty("IsRunningModded")?.GetGetMethod();
                var setMethod = typeof(UserDataPathProvider)
                    .GetProperty("IsRunningModded")?.SetMethod;
                var flags = BindingFlags.NonPublic | BindingFlags.Static;

                if (getMethod != null)
                    harmony.Patch(getMethod, prefix: new HarmonyMethod(typeof(ModEntry)
                        .GetMethod(nameof(IsModdedGetterPrefix), flags)));
                if (setMethod != null)
                    harmony.Patch(setMethod, prefix: new HarmonyMethod(typeof(ModEntry)
                        .GetMethod(nameof(IsModdedSetterPrefix), flags)));

                // GetProfileDir(int) — compute raw path directly, bypass the modded trick.
                var profileDirMethod = typeof(UserDataPathProvider)
                    .GetMethod("GetProfileDir");
                if (profileDirMethod != null)
                    harmony.Patch(profileDirMethod, prefix: new HarmonyMethod(typeof(ModEntry)
                        .GetMethod(nameof(GetProfileDirPrefix), flags)));

                Log("Same save file: ON (3 patches applied)");
            }
            catch (Exception e)
            {
                Log($"Save path patch failed: {e.Message}");
            }
        }

        // Clean up legacy files
        AutoUpdater.CleanupOldFiles();

        // Assumes the main loop is a SceneTree by this point; a null tree would fail in the
        // Connect call below.
        var tree = GetSceneTree();

        // Create and wire up mod UI
        _ui = new ModUI();
        _ui.Setup(tree, ModVersion);

        // Patch game methods only on supported stable builds.
        if (IsSupportedGameVersion)
        {
            // Recording and ladder-history patches share one Harmony instance, applied only on
            // supported game builds; the save-path patches above are applied regardless of game
            // version.
            var harmony = TraceRecorder.EnsurePatchesApplied();
            LadderRunHistory.ApplyPatches(harmony);
            LadderMapOverlay.ApplyPatches(harmony);

            // Start recording immediately
            TraceRecorder.StartRecording();
        }
        else
        {
            Log(UnsupportedGameVersionMessage ?? "Unsupported game version. Recording disabled.");
        }

        // Start coroutine for runtime signal updates
        tree.Connect(SceneTree.SignalName.ProcessFrame, Callable.From(OnProcessFrame));

        Log(IsSupportedGameVersion
            ? $"Slay The Ladder v{ModVersion} loaded. Recording ON."
            : $"Slay The Ladder v{ModVersion} loaded. Recording OFF for game {CurrentGameVersion}.");

        // Background auto-update check
        StartUpdateCheck();
    }

    // ===== Save Path Patch =====
    // IsRunningModded -> false (prevents auto-reconnect + getter returns false)
    private static bool IsModdedGetterPrefix(ref bool __result)
    {
        // Returning false skips the original getter; the forced result is returned instead.
        __result = false;
        return false;
    }
    /// <summary>
    /// Forces any assigned value to false but still lets the original setter run, so its side
    /// effects happen with false.
    /// </summary>
    private static bool IsModdedSetterPrefix(ref bool value)
    {
        value = false;
        return true;
    }

    // GetProfileDir(int) -> always "profile{id}", ignoring modded state
    private static bool GetProfileDirPrefix(int profileId, ref string __result)
    {
        // Example: profile id 1 gives "profile1", the same directory the unmodded game uses.
        __result = $"profile{profileId}";
        return false;
    }

    // ===== Public API for UI toggle =====
    public static void ToggleSameSaveFile()
    {
        // Saved immediately, but the save-path patches are applied only in Initialize, so the
        // change takes effect after a restart.
        ModSettings.UseSameSaveFile = !ModSettings.UseSameSaveFile;
        ModSettings.Save();
    }

    // ===== Clean traces written by older mod versions =====
    /// <summary>
    /// Delete .jsonl traces written by mod versions before 0.17.5.
    /// Those used a different author/baseline format.
    /// Checks the "modVersion" field in the first line of each .jsonl file.
    /// </summary>
    private static void CleanOldTraces()
    {
        try
        {
            if (!System.IO.Directory.Exists(TraceDir)) return;
            var deleted = 0;
            foreach (var file in System.IO.Directory.GetFiles(TraceDir, "*.jsonl"))
            {
                try
                {
                    using var reader = new System.IO.StreamReader(file);
                    var firstLine = reader.ReadLine();
                    if (firstLine == null) continue;
                    var doc = JsonSerializer.Deserialize<JsonElement>(firstLine);
                    if (doc.TryGetProperty("modVersion", out var ver))
                    {
                        // A null modVersion is treated as "0.0.0" and deleted; files with no
                        // modVersion field are kept.
                        var v = ver.GetString() ?? "0.0.0";
                        if (CompareVersions(v, "0.17.5") < 0)
                        {
                            // The reader is closed before deleting, because an open handle would
                            // block the delete on Windows.
                            reader.Close();
                            System.IO.File.Delete(file);
                            deleted++;
                        }
                    }
                }
                catch { /* skip unreadable */ }
            }
            if (deleted > 0) Log($"Cleaned {deleted} old traces (pre-0.17.5)");
        }
        catch { }
    }

    private static int CompareVersions(string a, string b)
    {
        var pa = a.Split('.'); var pb = b.Split('.');
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0" and "1.x" compares
            // as "1.0".
            var na = i < pa.Length && int.TryParse(pa[i], out var va) ? va : 0;
            var nb = i < pb.Length && int.TryParse(pb[i], out var vb) ? vb : 0;
            if (na != nb) return na.CompareTo(nb);
        }
        return 0;
    }

    // ===== Auto Update =====
    private static async void StartUpdateCheck()
    {
        // Delays the check by three seconds, after startup; async void means exceptions here are
        // not observed by any caller.
        await Task.Delay(3000);
        await AutoUpdater.CheckForUpdateAsync();
        Log($"Update check: {AutoUpdater.Status}");
        if (AutoUpdater.UpdateAvailable)
        {
            Log($"Downloading update v{AutoUpdater.RemoteVersion}...");
            await AutoUpdater.ApplyUpdateAsync();
            Log($"Update result: {AutoUpdater.Status}");
        }
        _ui?.SetUpdateStatus(AutoUpdater.Status);
    }

    // ===== Per-frame callback =====
    private static void OnProcessFrame()
    {
        _ui?.OnFrame();
    }

    /// <summary>Whether the currently running game exactly matches our support
    /// contract. Unsupported patch builds keep the overlay visible but disable
    /// gameplay patches and recording.</summary>
    public static bool IsSupportedGameVersion { get; private set; }

    /// <summary>Raw game version reported by the running game.</summary>
    public static string CurrentGameVersion { get; private set; } = "";

    /// <summary>User-facing disable reason for unsupported game builds.</summary>
    public static string? UnsupportedGameVersionMessage { get; private set; }
}
