// Part of the game stand-in (stubs/Game): save paths, the save manager and the profile's progress.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Saves
{
    // Where the user's data lives; a modded game keeps its profiles apart from the unmodded ones.
    public static class UserDataPathProvider
    {
        private static bool _isRunningModded;
        public static bool IsRunningModded
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _isRunningModded;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _isRunningModded = value;
        }
        public static string SavesDir => "saves";
        // The profile's folder: "profile1", or "modded/profile1" while modded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetProfileDir(int profileId) =>
            IsRunningModded ? $"modded/profile{profileId}" : $"profile{profileId}";
        // The platform user's root, e.g. "user://steam/10001".
        public static string GetPlatformUserDir() =>
            $"user://{PlatformUtil.PrimaryPlatform.ToString().ToLowerInvariant()}/{PlatformUtil.GetLocalPlayerId(PlatformUtil.PrimaryPlatform)}";
    }

    // Which acts the profile has seen (only seen acts are offered in runs).
    public class ProgressState
    {
        public HashSet<string> SeenActs { get; set; } = new();
        public static ProgressState CreateDefault()
        {
            var progress = new ProgressState();
            progress.MarkActAsSeen(ModelId.Deserialize("ACT.OVERGROWTH"));
            return progress;
        }
        public void MarkActAsSeen(ModelId actId) => SeenActs.Add(actId.ToString());
        public bool HasSeenAct(ModelId actId) => SeenActs.Contains(actId.ToString());
    }

    public class SaveManager
    {
        public static SaveManager Instance { get; } = new();
        public int CurrentProfileId { get; set; } = 1;
        // The stand-in's profile has played before: every act has been seen.
        public ProgressState Progress { get; set; } = AllActsSeen();
        private static ProgressState AllActsSeen()
        {
            var progress = ProgressState.CreateDefault();
            foreach (var act in ModelDb.AllActs) progress.MarkActAsSeen(act.Id);
            return progress;
        }
        // "user://<platform>/<player id>/<profile dir>/<relativePath>"
        public string GetProfileScopedPath(string relativePath) =>
            $"{UserDataPathProvider.GetPlatformUserDir()}/{UserDataPathProvider.GetProfileDir(CurrentProfileId)}/{relativePath.Replace('\\', '/')}";
        private string CurrentRunPath =>
            ProjectSettings.GlobalizePath(GetProfileScopedPath($"{UserDataPathProvider.SavesDir}/current_run.save"));
        public bool HasRunSave => File.Exists(CurrentRunPath);
        public void SaveRun(SerializableRun run)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CurrentRunPath)!);
            File.WriteAllText(CurrentRunPath, JsonSerializer.Serialize(run));
        }
        public SerializableRun? LoadRun() =>
            HasRunSave ? JsonSerializer.Deserialize<SerializableRun>(File.ReadAllText(CurrentRunPath)) : null;
        public void DeleteCurrentRun() { if (File.Exists(CurrentRunPath)) File.Delete(CurrentRunPath); }
    }
}
