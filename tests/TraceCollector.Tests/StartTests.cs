/*
 * Checks the mod's start-up and its panel. Tests that depend on what exists at launch (the game
 * version, old trace files, saved settings, a legacy index) start a separate game process through
 * Game, with fresh mods and user folders under a temp root, and read its printed output and the
 * files it leaves. The rest use the shared ModHost process and click the panel directly. Ladder
 * tests create ladders on the backend with ModHost.Api and set the RecordingConfig fields
 * themselves, then clear them in finally so later tests see no ladder run.
 */
using System.Diagnostics;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Host;

namespace TraceCollector.Tests;

public class StartTests
{
    [Fact]
    public void AnotherGameVersionKeepsLadderOffAndRecordsNothing()
    {
        // A fresh temp root for each launch, so separate processes share no files.
        var root = Directory.CreateTempSubdirectory("stl-start-").FullName;
        // Splitting on the prompt-and-newline marker makes parts[1] the output of the first "ui"
        // and parts[3] the output of the second, after Settings was clicked.
        var parts = Game(root, new[] { "--version", "v0.104.0" },
            "ui", "click Settings", "ui", "start Warden", "map", "go 0 0", "win", "endrun abandoned").Split("\n> ");
        // The same message must show on the main page and on the settings page.
        var message = "Label \"Unsupported game version: v0.104.0. This build supports v0.103.2.\" visible";
        Assert.Contains(message, parts[1]);
        Assert.Contains("Button \"Ladder\" visible disabled", parts[1]);
        Assert.Contains("Button \"Match History\" visible disabled", parts[1]);
        Assert.Contains("GameTitleLabel \"Settings\"", parts[3]);
        Assert.Contains(message, parts[3]);
        // parts[0] holds the start-up output, printed before any command.
        Assert.Contains("Recording OFF for game v0.104.0", parts[0]);
        Assert.DoesNotContain("Patched", string.Join("", parts));
        Assert.DoesNotContain("[RunRecorder]", string.Join("", parts));
        // Even after a run, a map node and a won fight, no JSONL file exists anywhere under the
        // mod folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "mods", "slaytheladder"), "*.jsonl", SearchOption.AllDirectories));
    }

    [Fact]
    public void StartDeletesTracesOfModVersionsBelow0175()
    {
        var root = Directory.CreateTempSubdirectory("stl-start-").FullName;
        var traces = Directory.CreateDirectory(Path.Combine(root, "mods", "slaytheladder", "traces")).FullName;
        // Only 0.17.5 and later must survive; "0.17.10" is kept, so versions are compared as
        // numbers and not as text, and a null version is deleted with the old ones.
        var headers = new Dictionary<string, string>
        {
            ["old"] = "\"0.17.4\"", ["nine"] = "\"0.9.9\"", ["null"] = "null",
            ["same"] = "\"0.17.5\"", ["ten"] = "\"0.17.10\"",
        };
        foreach (var (name, version) in headers)
            File.WriteAllText(Path.Combine(traces, name + ".jsonl"), $"{{\"modVersion\":{version}}}\n{{}}\n");
        // A header with no modVersion field at all is kept.
        File.WriteAllText(Path.Combine(traces, "none.jsonl"), "{\"type\":\"header\"}\n");
        var output = Game(root, Array.Empty<string>());
        Assert.Equal(new[] { "none.jsonl", "same.jsonl", "ten.jsonl" }, Directory.GetFiles(traces).Select(Path.GetFileName).Order());
        // old, nine and null make the 3 deleted files.
        Assert.Contains("Cleaned 3 old traces (pre-0.17.5)", output);
    }

    [Fact]
    public void SameSaveSlotToggleIsSavedAndRunsUseTheUnmoddedProfile()
    {
        ModHost.Start();
        // Settings are kept in the user folder, not next to the mod's dll.
        var settings = Path.Combine(ModHost.UserDir, "slaytheladder", "settings.json");
        ModHost.Click("Settings");
        try
        {
            // The toggle's label shows the current state: clicking "On" switches it off and saves
            // false at once.
            ModHost.Click("On");
            Assert.True(ModHost.Shows("Off"), ModHost.Ui());
            Assert.Equal("{\"useSameSaveFile\":false}", File.ReadAllText(settings));
            ModHost.Click("Off");
            Assert.True(ModHost.Shows("On"), ModHost.Ui());
            Assert.Equal("{\"useSameSaveFile\":true}", File.ReadAllText(settings));
        }
        finally
        {
            // The setting is turned back on and the page left, so the other tests run with it on.
            if (ModHost.Shows("Off")) ModHost.Click("Off");
            ModHost.Click("←");
        }

        // While the setting is on, the flag stays false even when set to true, and profile folders
        // get no modded prefix.
        UserDataPathProvider.IsRunningModded = true;
        Assert.False(UserDataPathProvider.IsRunningModded);
        Assert.Equal("profile1", UserDataPathProvider.GetProfileDir(1));
        // The run's saves go under steam/<player id>/profile1, the unmodded profile.
        var profile = Path.Combine(ModHost.UserDir, "steam", "10001", "profile1", "saves");
        var run = Moves.StartRun("Seer");
        try { Assert.True(File.Exists(Path.Combine(profile, "current_run.save"))); }
        finally { Moves.EndRun("abandoned"); }
        // The history file is named after the run's start time.
        Assert.True(File.Exists(Path.Combine(profile, "history", $"{run.StartTime}.run")));
        Assert.False(Directory.Exists(Path.Combine(ModHost.UserDir, "steam", "10001", "modded")));
    }

    [Fact]
    public void SameSaveSlotOffAtStartLeavesTheModdedProfile()
    {
        var root = Directory.CreateTempSubdirectory("stl-start-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "user", "slaytheladder"));
        File.WriteAllText(Path.Combine(root, "user", "slaytheladder", "settings.json"), "{\"useSameSaveFile\":false}");
        // The saved false setting is read at launch, before any run starts.
        var output = Game(root, Array.Empty<string>(), "start Warden", "endrun abandoned");
        Assert.DoesNotContain("Same save file: ON", output);
        // One history file is written under the modded profile, and the unmodded profile is never
        // created.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "user", "steam", "10001", "modded", "profile1", "saves", "history")));
        Assert.False(Directory.Exists(Path.Combine(root, "user", "steam", "10001", "profile1")));
    }

    [Fact]
    public void MapShowsTheOpponentsRouteDuringALadderRun()
    {
        ModHost.Start();
        // Set directly as if a ladder run were active, with an opponent who passed three nodes and
        // died.
        RecordingConfig.IsLadderRun = true;
        RecordingConfig.LadderOpponentNodes = new() { (0, 0), (1, 1), (1, 2) };
        RecordingConfig.LadderOpponentResult = "died";
        try
        {
            Moves.StartRun("Tinker");
            Moves.OpenMap();
            // Extra frames so the map builds the opponent's path before it is read.
            ModHost.Pump(2);
            var map = NRun.Instance!.MapScreen;
            // A node's centre is its position plus half its size; the path's lines are placed
            // there.
            Vector2 Center((int col, int row) n) => map.Points[new MapCoord(n.col, n.row)] is var p ? p.Position + p.Size * 0.5f : default;
            List<Line2D> Lines() => map.GetNode("TheMap/OpponentPath").GetChildren().OfType<Line2D>().ToList();
            // Each closed line is a ring at one of the opponent's nodes, in route order.
            Assert.Equal(RecordingConfig.LadderOpponentNodes.Select(Center), Lines().Where(l => l.Closed).Select(l => l.Position));
            // While a result is set, two open lines sit on the last node.
            Assert.Equal(new[] { Center((1, 2)), Center((1, 2)) }, Lines().Where(l => !l.Closed).Select(l => l.Position));
            Assert.Equal(6, map.GetNode("TheMap").GetChildren().OfType<TextureRect>().Count(t => t.Modulate != Colors.White));

            // Still playing, one node further: rings only, the new one included.
            RecordingConfig.LadderOpponentNodes = new() { (0, 0), (1, 1), (1, 2), (0, 3) };
            RecordingConfig.LadderOpponentResult = null;
            ModHost.Pump(2);
            Assert.Equal(RecordingConfig.LadderOpponentNodes.Select(Center), Lines().Select(l => l.Position));
        }
        finally
        {
            // Clears the ladder run state so later tests don't start as ladder runs.
            LadderProgressService.ClearLadderRunState();
            if (RunManager.Instance.IsInProgress) Moves.EndRun("abandoned");
        }
    }

    [Fact]
    public void LadderRunHistoryEntryIsKeptInTheUserIndex()
    {
        ModHost.Start();
        // Ladder created on the backend as the local player, then joined by 10002 so it has two
        // players.
        var code = ModHost.Api(HttpMethod.Post, "/ladder/create", new { steam_id = "10001", name = "Me" }).GetProperty("code").GetString()!;
        ModHost.Api(HttpMethod.Post, $"/ladder/join/{code}", new { steam_id = "10002", name = "Rival" });
        RecordingConfig.IsLadderRun = true;
        RecordingConfig.LadderCode = code;
        // Only log lines written after this point are searched for the submit response.
        var seen = ModHost.Log.Count;
        RunState run;
        try
        {
            run = Moves.StartRun("Warden");
            Moves.EndRun("abandoned");
        }
        finally
        {
            if (RunManager.Instance.IsInProgress) Moves.EndRun("abandoned");
            LadderProgressService.ClearLadderRunState();
        }
        var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(ModHost.UserDir, "slaytheladder", "ladder_run_history.json")));
        var entry = index.RootElement.GetProperty("Entries").EnumerateArray().Single(e => e.GetProperty("Code").GetString() == code);
        Assert.Equal("10001", entry.GetProperty("SteamId").GetString());
        Assert.Equal($"{run.StartTime}.run", entry.GetProperty("HistoryFileName").GetString());
        Assert.Equal("abandoned", entry.GetProperty("Result").GetString());
        // The final result is submitted in the background; frames are pumped for up to 10 s until
        // its response is logged.
        Assert.True(ModHost.PumpUntil(() => { lock (ModHost.Log) return ModHost.Log.Skip(seen).Any(l => l.Contains("Final submit response")); }));
        // The second player also submits a result on the backend.
        ModHost.Api(HttpMethod.Post, $"/ladder/result/{code}", new { steam_id = "10002", floor = 1, hp = 0, max_hp = 80, result = "died" });
    }

    [Fact]
    public void LegacyLadderIndexNextToTheDllIsMigrated()
    {
        ModHost.Start();
        var code = ModHost.Api(HttpMethod.Post, "/ladder/create", new { steam_id = "10077", name = "Old" }).GetProperty("code").GetString()!;
        ModHost.Api(HttpMethod.Post, $"/ladder/join/{code}", new { steam_id = "10078", name = "Rival" });
        var root = Directory.CreateTempSubdirectory("stl-start-").FullName;
        // The legacy index is written into the mod folder, next to the copied dll, before the game
        // starts.
        var legacy = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "mods", "slaytheladder")).FullName, "ladder_run_history.json");
        File.WriteAllText(legacy, $"{{\"Entries\":[{{\"Code\":\"{code}\",\"SteamId\":\"10077\",\"HistoryFileName\":\"1.run\"}}]}}");
        // Launched as player 10077, so Match History shows the migrated entry as "My Run".
        var output = Game(root, new[] { "--player", "10077" }, "click Match History", "wait 2", "ui");
        Assert.Contains("Button \"My Run\" visible\n", output);
        // After start-up the entry is in the index in the user folder.
        Assert.Contains(code, File.ReadAllText(Path.Combine(root, "user", "slaytheladder", "ladder_run_history.json")));
    }

    [Fact]
    public void PanelCollapsesGoesBackAndDrags()
    {
        ModHost.Start();
        // Walks up from the version label to the PanelContainer that holds the whole panel.
        var panel = GameHost.FindVisible("v" + ModEntry.ModVersion)!.GetParent();
        while (panel is not PanelContainer) panel = panel.GetParent();
        var box = (PanelContainer)panel;
        try
        {
            ModHost.Click("Settings");
            ModHost.Click("←");
            Assert.True(ModHost.Shows("Ladder") && !ModHost.Shows("←"), ModHost.Ui());
            var at = box.Position;
            // Drag, like Click, returns null on success; the panel moves by exactly the drag
            // distance.
            Assert.Null(GameHost.Drag("v" + ModEntry.ModVersion, -100, 40));
            Assert.Equal(at + new Vector2(-100, 40), box.Position);

            // Collapsing hides the panel and shows the small "SL" button at the panel's position.
            ModHost.Click("–");
            var dot = (Button)GameHost.FindVisible("SL")!.GetParent();
            Assert.False(box.Visible);
            Assert.Equal(box.Position, dot.Position);
            ModHost.Pump();
            // After one frame the button is tinted gold at full opacity.
            Assert.Equal(new Color(StsColors.gold, 1f), dot.Modulate);
            Assert.Null(GameHost.Drag("SL", 60, 30));
            // Dragging the button moves only it, and the hidden panel keeps its position.
            Assert.Equal(box.Position + new Vector2(60, 30), dot.Position);
            Assert.False(box.Visible);
            ModHost.Click("SL");
            Assert.True(box.Visible && !dot.Visible);
            // Reopening puts the panel where the button was.
            Assert.Equal(dot.Position, box.Position);
        }
        finally
        {
            // The panel is reopened and every page backed out of, so later tests start on the main
            // page.
            if (!box.Visible) ModHost.Click("SL");
            while (ModHost.Shows("←")) ModHost.Click("←");
        }
    }

    // Starts the game stand-in in a child process with the mod copied into <root>/mods/slaytheladder
    // and the user folder <root>/user, types the commands, quits and returns what it printed.
    private static string Game(string root, string[] args, params string[] input)
    {
        // Makes sure the backend runs and LADDER_SITE_BASE is set before the child process copies
        // this environment.
        ModHost.Start(); // the child inherits LADDER_SITE_BASE
        var mod = Directory.CreateDirectory(Path.Combine(root, "mods", "slaytheladder")).FullName;
        // The mod's files are copied from the test output folder, and existing copies are
        // overwritten.
        foreach (var file in new[] { "slaytheladder.dll", "0Harmony.dll", "mod_manifest.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(mod, file), true);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "sts2.dll"), "--mods", Path.Combine(root, "mods"), "--user", Path.Combine(root, "user") }.Concat(args))
            start.ArgumentList.Add(arg);
        using var game = Process.Start(start)!;
        // Stdout is read asynchronously before any input is written, so a full output pipe can't
        // stall the child.
        var output = game.StandardOutput.ReadToEndAsync();
        // The commands go in one at a time on separate lines with "quit" added last; closing stdin
        // marks the end of input.
        game.StandardInput.Write(string.Join("\n", input.Append("quit")) + "\n");
        game.StandardInput.Close();
        // The child gets 60 s to exit; its output is only read after that.
        Assert.True(game.WaitForExit(60000), "the game did not quit");
        return output.Result;
    }
}
