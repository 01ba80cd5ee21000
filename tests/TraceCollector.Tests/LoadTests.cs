/*
 * Starts the host and checks that the mod loaded: the overlay shows its menu entries and version,
 * the load line is logged with recording on, CombatManager.SetUpCombat carries a Harmony prefix,
 * and an update check logs "Up to date" within 15 s.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using TraceCollector;

namespace TraceCollector.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingTheModShowsThePanelLogsAndPatchesTheGame()
    {
        ModHost.Start();
        foreach (var text in new[] { "Ladder", "Match History", "Settings", "v" + ModEntry.ModVersion })
            Assert.True(ModHost.Shows(text), text + "\n" + ModHost.Ui());
        Assert.Equal("0.17.5", ModEntry.ModVersion);
        Assert.Contains(ModHost.Log, l => l.Contains($"Slay The Ladder v{ModEntry.ModVersion} loaded. Recording ON."));
        Assert.True(TraceRecorder.IsRecording);
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(CombatManager).GetMethod(nameof(CombatManager.SetUpCombat)))!.Prefixes);
        // The update check runs three seconds after start.
        Assert.True(ModHost.PumpUntil(() => ModHost.Log.Any(l => l.Contains("Update check: Up to date")), 15));
    }
}
