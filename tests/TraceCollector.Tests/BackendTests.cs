/*
 * Drives the mod end to end against the in-memory ladder backend started by ModHost. Each test
 * plays through the game with Moves and overlay clicks, then checks either the backend's
 * LadderState (uploads, match sides, stored blocks) or the mod's status text and overlay. The
 * helpers read backend collections only under S.Gate and read the log only under a lock on
 * ModHost.Log. Update tests stage a manifest and optional DLL in the user dir's update folder
 * through Serve, which first waits for earlier checks and uploads to finish. End and
 * StartLadderRun bracket ladder runs so each test leaves the game on the home screen with its
 * match resolved.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using LadderServer;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.RunHistoryScreen;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Host;
using TraceCollector;

namespace TraceCollector.Tests;

public class BackendTests
{
    /// <summary>
    /// Steam id the tests use for the opponent who joins the mod player's private matches over
    /// HTTP; the mod's own player is "10001" in the API calls.
    /// </summary>
    private const string Guest = "20002";
    private static readonly HttpMethod Post = HttpMethod.Post, Get = HttpMethod.Get;
    /// <summary>
    /// Backend state of the running server; the helpers below lock S.Gate before reading its
    /// matches or uploads.
    /// </summary>
    private static LadderState S => LadderApp.State(ModHost.Server);
    /// <summary>
    /// Folder the updater downloads from: Serve writes mod_manifest.json and slaytheladder.dll
    /// here, or deletes the folder so no update is offered.
    /// </summary>
    private static string UpdateDir => Path.Combine(ModHost.UserDir, "update");
    /// <summary>
    /// Installed DLL and manifest that an applied update replaces; the previous copies are kept
    /// with an ".old" suffix until CleanupOldFiles runs.
    /// </summary>
    private static string Dll => Path.Combine(ModEntry.ModDir, "slaytheladder.dll");
    private static string Manifest => Path.Combine(ModEntry.ModDir, "mod_manifest.json");

    [Fact]
    public void AFinishedFightIsPostedToTheBackend()
    {
        ModHost.Start();
        try
        {
            Fight();
            // The newest file in the trace folder is the one the fight just wrote, and its name
            // must mark it as a fight trace.
            var trace = new DirectoryInfo(ModHost.TraceDir).GetFiles().MaxBy(f => f.LastWriteTimeUtc)!;
            Assert.Contains("__fight_", trace.Name);
            TraceUpload? up = null;
            // Polls until the backend holds an upload with that file name; LastOrDefault picks the
            // most recent one in case the same name was uploaded before.
            Assert.True(ModHost.PumpUntil(() => (up = Uploads().LastOrDefault(u => u.FileName == trace.Name)) != null));
            Assert.Equal(File.ReadAllBytes(trace.FullName), up!.Data);
        }
        finally { End(); }
    }

    [Fact]
    public void ANewerVersionIsSwappedInAfterAnUploadAndLeftoversGoAtTheNextStart()
    {
        ModHost.Start();
        // Snapshots the installed files so the assertions can compare them with the .old copies
        // and the finally block can restore them.
        var dll = File.ReadAllBytes(Dll);
        var manifest = File.ReadAllBytes(Manifest);
        try
        {
            // Serves the current DLL's bytes under version 0.18.0, which is newer than the local
            // 0.17.5, so only the version number changes.
            Serve("{ \"version\": \"0.18.0\" }", dll);
            Fight();
            // The update is expected to land after the fight's upload, so this waits up to 20 s
            // for the downloaded status.
            Assert.True(ModHost.PumpUntil(() => AutoUpdater.Status == "v0.18.0 downloaded — restart game to apply", 20), AutoUpdater.Status);
            Assert.Equal(dll, File.ReadAllBytes(Dll + ".old"));
            Assert.Equal(manifest, File.ReadAllBytes(Manifest + ".old"));
            // The local version is now read from the new manifest, even though the game has not
            // restarted.
            Assert.Equal("0.18.0", AutoUpdater.GetLocalVersion());
            // Plants a stray .update file so the cleanup is checked against both suffixes, not
            // only .old.
            File.WriteAllText(Dll + ".update", "");
            AutoUpdater.CleanupOldFiles();
            Assert.Empty(Directory.GetFiles(ModEntry.ModDir, "*.old").Concat(Directory.GetFiles(ModEntry.ModDir, "*.update")));
        }
        finally
        {
            // Restores the environment for later tests: no update is served, the DLL is rewritten
            // only if it is missing, and the manifest is always rewritten because it now says
            // 0.18.0.
            End();
            Serve(null);
            if (!File.Exists(Dll)) File.WriteAllBytes(Dll, dll);
            File.WriteAllBytes(Manifest, manifest);
            AutoUpdater.CleanupOldFiles();
        }
    }

    [Fact]
    public void OnlyANumericallyNewerVersionIsOfferedAndAFailedDownloadKeepsTheInstalledFiles()
    {
        ModHost.Start();
        var dll = File.ReadAllBytes(Dll);
        try
        {
            foreach (var (remote, offered) in new[] { ("0.17.10", true), ("0.18", true), ("0.17.5.0", false), ("0.9.99", false), (null, false) })
            {
                Serve(remote == null ? null : $"{{ \"version\": \"{remote}\" }}");
                // Await pumps game frames until the check completes rather than blocking the
                // thread.
                Await(AutoUpdater.CheckForUpdateAsync());
                Assert.True(offered == AutoUpdater.UpdateAvailable, remote + ": " + AutoUpdater.Status);
            }
            // Offers 0.17.10 again so ApplyUpdateAsync has a pending update, while Serve puts no
            // DLL in the folder.
            Serve("{ \"version\": \"0.17.10\" }");
            Await(AutoUpdater.CheckForUpdateAsync());
            Assert.Equal("Update available: v0.17.5 → v0.17.10", AutoUpdater.Status);
            // The backend has no DLL to give.
            Await(AutoUpdater.ApplyUpdateAsync());
            // A failed download must leave the installed DLL, the local version and the mod folder
            // untouched, with no .old files.
            Assert.StartsWith("Update failed", AutoUpdater.Status);
            Assert.Equal(dll, File.ReadAllBytes(Dll));
            Assert.Equal("0.17.5", AutoUpdater.GetLocalVersion());
            Assert.Empty(Directory.GetFiles(ModEntry.ModDir, "*.old"));
        }
        finally { Serve(null); Await(AutoUpdater.CheckForUpdateAsync()); }
    }

    [Fact]
    public void ALadderRunUploadsEachBlockInOrderRetriesAFailureAndSubmitsTheResult()
    {
        ModHost.Start();
        // Log index from which retry and upload lines are searched, so lines from earlier tests do
        // not count.
        var logStart = ModHost.Log.Count;
        var code = StartLadderRun();
        try
        {
            var dir = ModHost.RunDir();
            // Acts as the guest: posts a progress block at floor 3 with HP 50/80 that visits map
            // node column 1, row 0.
            var req = new HttpRequestMessage(Post, $"{ModHost.Url}/api/ladder/progress/{code}")
            { Content = new StringContent("{\"type\":\"select_map_node\",\"col\":1,\"row\":0}") };
            foreach (var (k, v) in new[] { ("X-Steam-Id", Guest), ("X-Floor", "3"), ("X-Hp", "50"), ("X-Max-Hp", "80"), ("X-Block-Name", "block_001_map.jsonl") })
                req.Headers.Add(k, v);
            ModHost.Http.Send(req).EnsureSuccessStatusCode();

            // No frames run from here on, so the live sync cannot be what brings the opponent in.
            using (Lock(Path.Combine(dir, "start_run_block.jsonl")))
            {
                // While the exclusive handle is held the first block cannot be read, so its upload
                // fails and is retried. block_001_map.jsonl must not reach the backend before it,
                // which keeps blocks in order.
                Moves.OpenMap();
                Moves.EnterNode(0, 0);
                Moves.PlayCard(0);
                Assert.True(SpinWait.SpinUntil(() => Logged("Retry scheduled for start_run_block.jsonl", logStart), 5000));
                Assert.False(Host(code).Blocks.ContainsKey("block_001_map.jsonl"));
            }
            // After the handle is released, the guest's floor, HP and visited node from the
            // progress post must reach RecordingConfig within 10 s.
            Assert.True(SpinWait.SpinUntil(() => RecordingConfig.LadderOpponentFloor == 3, 10000));
            Assert.Equal(50, RecordingConfig.LadderOpponentHp);
            Assert.Equal(new List<(int, int)> { (1, 0) }, RecordingConfig.LadderOpponentNodes);
            Moves.Win();
            Moves.LeaveRewards();
            JsonElement me = default;
            // The host side on the backend follows the live run: floor 1 after the first node, the
            // same current HP, and node (0,0) as its only visited node.
            Assert.True(ModHost.PumpUntil(() => (me = ModHost.Api(Get, $"/ladder/match/{code}?steam_id={Guest}").GetProperty("host")).GetProperty("floor").GetInt32() == 1));
            Assert.Equal(RunManager.Instance.State!.Players[0].Creature.CurrentHp, me.GetProperty("hp").GetInt32());
            Assert.Equal("[{\"col\":0,\"row\":0}]", me.GetProperty("visited_nodes").GetRawText());

            // The guest reports first; the mod then submits the host's death when the run ends.
            Result(code, Guest, "died");
            Moves.EndRun("died");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows($"Match {code} finished. Reported result submitted.")), ModHost.Ui());
            var m = S.Matches[code];
            // Expected backend verdict: host result "died" with outcome lost, guest outcome won.
            Assert.Equal(("died", "lost", "won"), (m.Host.Result, m.Host.Outcome, m.Guest!.Outcome));
            // Every file in the run folder must be stored on the backend byte for byte, with no
            // extra block names.
            var files = Directory.GetFiles(dir).Select(f => Path.GetFileName(f)).Order().ToList();
            Assert.Equal(files, m.Host.Blocks.Keys.Order());
            Assert.All(files, f => Assert.Equal(File.ReadAllBytes(Path.Combine(dir, f)), m.Host.Blocks[f]));
            List<string> order;
            // Rebuilds the upload order from "] Uploading <name>" log lines; Distinct keeps each
            // name's first attempt, so retries do not reorder the list.
            lock (ModHost.Log)
                order = ModHost.Log.Skip(logStart).Select(l => Regex.Match(l, @"\] Uploading (\S+)").Groups[1].Value)
                    .Where(n => n != "").Distinct().ToList();
            // Expected order: names starting with 's' (start_run_block.jsonl) first, then 'b'
            // block files, then everything else, each group sorted ordinally.
            Assert.Equal(files.OrderBy(f => f[0] == 's' ? 0 : f[0] == 'b' ? 1 : 2).ThenBy(f => f, StringComparer.Ordinal), order);
        }
        finally { End(code); }
    }

    [Fact]
    public void TheLeaderboardShowsRankNameEloAndRecord()
    {
        ModHost.Start();
        // Alice beats Bob, which moves them to 1516 and 1484. Cara and an all-digit id both die, a
        // draw that leaves both at 1500 with one D.
        Ranked("LbAlice", "boss_killed", "LbBob", "died");
        Ranked("LbCara", "died", "123456789012", "died");
        // Steam ids in the backend's leaderboard order; Rank turns an id's index into a 1-based
        // rank string.
        var board = ModHost.Api(Get, "/ladder/leaderboard").EnumerateArray().Select(e => e.GetProperty("steam_id").GetString()).ToList();
        string Rank(string id) => (board.IndexOf(id) + 1).ToString();
        try
        {
            // Back before the download finishes: the ranked page stays as it is.
            Click("Ladder", "Ranked");
            ModHost.Click("Leaderboard");
            ModHost.Click("←");
            // Pumps for a second so a late leaderboard response would have time to replace the
            // page; the ranked page must still be showing.
            ModHost.PumpUntil(() => false, 1);
            Assert.True(ModHost.Shows("Find Match") && !ModHost.Shows("W/L/D"), ModHost.Ui());

            Click("Leaderboard");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("LbAlice")), ModHost.Ui());
            Assert.True(ModHost.Shows("W/L/D"));
            Assert.Equal(new[] { Rank("LbAlice"), "LbAlice", "1516", "1W 0L" }, Row("LbAlice"));
            Assert.Equal(new[] { Rank("LbBob"), "LbBob", "1484", "0W 1L" }, Row("LbBob"));
            Assert.Equal(new[] { Rank("LbCara"), "LbCara", "1500", "0W 0L 1D" }, Row("LbCara"));
            // The all-digit id was queued without a name, so the row shows its first eight
            // characters followed by "...".
            Assert.Equal(new[] { Rank("123456789012"), "12345678...", "1500", "0W 0L 1D" }, Row("12345678..."));
        }
        finally { ModHost.Home(); }
    }

    [Fact]
    public void MatchHistoryFiltersAndPagesTheMatchesAndOpensMyRun()
    {
        ModHost.Start();
        // Ten extra private matches for 10001 push the history past one page of ten rows.
        for (var i = 0; i < 10; i++) ModHost.Api(Post, "/ladder/create", new { steam_id = "10001" });
        Ranked("HiFoe", "died", "10001", "boss_killed");
        var code = StartLadderRun();
        try
        {
            Result(code, Guest, "died");
            Moves.EndRun("won");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows($"Match {code} finished. Reported result submitted.")));
            Thread.Sleep(1100);
            // A plain run started and abandoned outside the ladder.
            Moves.StartRun("Seer");
            Moves.EndRun("abandoned");
            // Ranked flag of each of 10001's matches from the API; a missing property counts as
            // private.
            var all = ModHost.Api(Get, "/ladder/matches?steam_id=10001").EnumerateArray().Select(e => e.TryGetProperty("ranked", out var r) && r.GetBoolean()).ToList();
            // Page count at ten rows per page, rounded up: 21 matches give (21 + 9) / 10 = 3.
            int Pages(int n) => (n + 9) / 10;
            ModHost.Home();
            Click("Match History");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows($"Page 1/{Pages(all.Count)}")), ModHost.Ui());
            // The first row is the ladder match just won against Rival.
            Assert.Equal("WIN  vs Rival", Texts().First(t => t.Contains("  vs ")));
            // A full first page shows one "My Run" button per row.
            Assert.Equal(10, Texts().Count(t => t == "My Run"));
            for (var p = 2; p <= Pages(all.Count); p++)
            {
                Click("→");
                Assert.True(ModHost.PumpUntil(() => ModHost.Shows($"Page {p}/{Pages(all.Count)}")));
            }
            // The last page holds the remainder: with 21 matches, 21 - 10 * 2 = 1 row.
            Assert.True(ModHost.PumpUntil(() => Texts().Count(t => t == "My Run") == all.Count - 10 * (Pages(all.Count) - 1)));
            Assert.True(((Button)GameHost.FindVisible("→")!).Disabled);
            foreach (var (filter, ranked) in new[] { ("Private", false), ("Ranked", true) })
            {
                // Each filter must show at most ten rows of its kind, add a page count when there
                // are more, and label every row with the filter's name.
                var n = all.Count(r => r == ranked);
                Click(filter);
                Assert.True(ModHost.PumpUntil(() => Texts().Count(t => t == "My Run") == Math.Min(10, n)));
                Assert.True(n <= 10 || ModHost.Shows($"Page 1/{Pages(n)}"));
                Assert.All(Texts().Where(t => t.StartsWith("Ranked  ") || t.StartsWith("Private  ")), t => Assert.StartsWith(filter, t));
            }
            Click("All");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Page 1/" + Pages(all.Count))));
            // "My Run" on the first row opens run history on the saved run whose seed equals the
            // match seed.
            Click("My Run");
            var stack = NGame.Instance!.MainMenu!.SubmenuStack;
            Assert.True(ModHost.PumpUntil(() => (stack.Current as NRunHistory)?.SelectedRun?.Run.SerializableRng?.Seed == S.Matches[code].Seed));
            stack.Pop();
            Click("SL");
        }
        finally { End(code); }
    }

    [Fact]
    public void HistoryRowsLabelOutcomesAndShowRatingChangesOnlyForFinishedRankedMatches()
    {
        ModHost.Start();
        // elo_change from 10001's own result reply, in turn for a win, a loss and a draw.
        var win = Ranked("HlFoeA", "died", "10001", "boss_killed").GetProperty("elo_change").GetInt32();
        var loss = Ranked("HlFoeB", "boss_killed", "10001", "died").GetProperty("elo_change").GetInt32();
        var draw = Ranked("HlFoeC", "died", "10001", "died").GetProperty("elo_change").GetInt32();
        // An open match that HlFoeD has joined but neither side has finished, which the history
        // shows as PLAYING.
        var code = ModHost.Api(Post, "/ladder/create", new { steam_id = "10001" }).GetProperty("code").GetString();
        ModHost.Api(Post, $"/ladder/join/{code}", new { steam_id = "HlFoeD", name = "HlFoeD" });
        // A private match that both sides finish; its row shows the win without any rating change.
        var done = ModHost.Api(Post, "/ladder/create", new { steam_id = "10001" }).GetProperty("code").GetString();
        ModHost.Api(Post, $"/ladder/join/{done}", new { steam_id = "HlFoeE", name = "HlFoeE" });
        foreach (var (id, r) in new[] { ("HlFoeE", "died"), ("10001", "boss_killed") })
            Result(done!, id, r);
        // Signs a rating change: 16 gives "+16", -16 gives "-16", 0 gives "0".
        string D(int d) => d > 0 ? "+" + d : d.ToString();
        try
        {
            Click("Match History");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("PLAYING  vs HlFoeD")), ModHost.Ui());
            // Finished ranked rows show the delta in the header (except DRAW) and in the detail
            // line, with the opponent's mirrored delta. The playing row shows HP 0/0, and the
            // private win shows no MMR.
            foreach (var t in new[] { $"WIN +{win}  vs HlFoeA", $"HP 5/80  •  MMR {D(win)}  (opp {D(-win)})  •  boss_killed",
                         $"LOSS {loss}  vs HlFoeB", $"HP 5/80  •  MMR {D(loss)}  (opp {D(-loss)})  •  died",
                         "DRAW  vs HlFoeC", $"HP 5/80  •  MMR {D(draw)}  (opp {D(-draw)})  •  died", "HP 0/0  •  playing",
                         "WIN  vs HlFoeE", "HP 5/80  •  boss_killed" })
                Assert.True(ModHost.Shows(t), t + "\n" + ModHost.Ui());
            // The text after the PLAYING header is its detail line, which must label the open
            // match as Private.
            Assert.StartsWith("Private  ", Texts().SkipWhile(t => t != "PLAYING  vs HlFoeD").ElementAt(1));
        }
        finally { ModHost.Home(); }
    }

    [Fact]
    public void TheLadderPageShowsTheRatingAndABannerUntilTheLastMatchResolves()
    {
        ModHost.Start();
        const string Active = "You still have an active ladder match.", Resolving = "Latest match is still resolving. You can already play the next match.";
        Ranked("RtFoe", "boss_killed", "10001", "died");
        // Expected rating line, built from 10001's elo on the backend leaderboard after the ranked
        // loss.
        var rating = "Your Rating: " + ModHost.Api(Get, "/ladder/leaderboard").EnumerateArray().First(e => e.GetProperty("steam_id").GetString() == "10001").GetProperty("elo");
        var code = StartLadderRun();
        // Reopens the ladder page from home and waits until the rating and the given text both
        // show.
        void Open(string shown) { ModHost.Home(); Click("Ladder"); Assert.True(ModHost.PumpUntil(() => ModHost.Shows(rating) && ModHost.Shows(shown)), ModHost.Ui()); }
        try
        {
            // Holding the first block keeps the ended run from reaching the backend, so the match
            // still counts as active.
            var hold = Lock(Path.Combine(ModHost.RunDir(), "start_run_block.jsonl"));
            Moves.EndRun("abandoned");
            Open(Active);
            hold.Dispose();
            // Once the handle is released the mod's abandoned result reaches the host side.
            Assert.True(ModHost.PumpUntil(() => Host(code).Result == "abandoned", 20));
            // The host has finished but the guest has not, so the page shows the resolving banner.
            Open(Resolving);
            Result(code, Guest, "died");
            Open(rating);
            // After the guest's result the match resolves; a second of frames must not bring back
            // either banner.
            ModHost.PumpUntil(() => false, 1);
            Assert.False(ModHost.Shows(Resolving) || ModHost.Shows(Active));
        }
        finally { End(code); }
    }

    /// <summary>
    /// One fight in a Warden run: open the map, enter node (0,0), play a card and win.
    /// </summary>
    private static void Fight()
    {
        Moves.StartRun("Warden");
        Moves.OpenMap();
        Moves.EnterNode(0, 0);
        Moves.PlayCard(0);
        Moves.Win();
    }

    /// <summary>Ends any run, resolves the match if given and goes home.</summary>
    private static void End(string? code = null)
    {
        // Any run still going is abandoned, so the mod submits its side before the match is
        // resolved.
        if (RunManager.Instance.IsInProgress) Moves.EndRun("abandoned");
        if (code != null && S.Matches[code].ResolvedUtc == null)
        {
            // Waits up to 5 s for the host's result, then has the guest report so the match
            // resolves and does not stay open for later tests.
            ModHost.PumpUntil(() => Host(code).Result != null, 5);
            Result(code, Guest, "died");
        }
        ModHost.Pump(5);
        ModHost.Home();
    }

    /// <summary>Ladder > Private Match > Create Match in the overlay; the guest joins over HTTP.</summary>
    private static string StartLadderRun()
    {
        // Starts from home so the click path below always begins at the same page.
        ModHost.Home();
        Click("Ladder", "Private Match", "Create Match");
        Assert.True(ModHost.PumpUntil(() => ModHost.Ui().Contains("\"Code: ")));
        // Takes the match code from the overlay's "Code: X" label in the UI dump.
        var code = Regex.Match(ModHost.Ui(), "\"Code: (\\w+)\"").Groups[1].Value;
        ModHost.Api(Post, $"/ladder/join/{code}", new { steam_id = Guest, name = "Rival" });
        // Launch is confirmed once the overlay names the opponent and the host has at least one
        // stored block.
        Assert.True(ModHost.PumpUntil(() => ModHost.Ui().Contains("\"vs Rival") && Host(code).Blocks.Count > 0), ModHost.Ui());
        Thread.Sleep(300); // the first block's upload settles
        return code;
    }

    /// <summary>A ranked match over HTTP; returns b's result reply.</summary>
    private static JsonElement Ranked(string a, string ra, string b, string rb)
    {
        // All-digit ids queue without a name, so the backend falls back to the id as the shown
        // name.
        string? Name(string id) => id.All(char.IsDigit) ? null : id;
        ModHost.Api(Post, "/ladder/queue", new { steam_id = a, name = Name(a) });
        // The second queue entry is matched with the first, and the reply carries the new match's
        // code.
        var code = ModHost.Api(Post, "/ladder/queue", new { steam_id = b, name = Name(b) }).GetProperty("match").GetProperty("code").GetString();
        Result(code!, a, ra);
        return Result(code!, b, rb);
    }

    /// <summary>
    /// Every reported result uses floor 5 and HP 5/80, which is why history rows read "HP 5/80".
    /// </summary>
    private static JsonElement Result(string code, string id, string result) =>
        ModHost.Api(Post, $"/ladder/result/{code}", new { steam_id = id, floor = 5, hp = 5, max_hp = 80, result });

    /// <summary>The backend serves this update, or none, once other checks are done.</summary>
    private static void Serve(string? manifest, byte[]? dll = null)
    {
        // Waits up to 20 s for a logged update check and for no upload in progress before touching
        // the update folder, so an earlier check cannot pick up the new files.
        Assert.True(ModHost.PumpUntil(() => Logged("Update check: ") && !TraceUploader.IsUploading, 20));
        if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, true);
        if (manifest == null) return;
        Directory.CreateDirectory(UpdateDir);
        File.WriteAllText(Path.Combine(UpdateDir, "mod_manifest.json"), manifest);
        if (dll != null) File.WriteAllBytes(Path.Combine(UpdateDir, "slaytheladder.dll"), dll);
    }

    /// <summary>
    /// Pumps frames for up to 20 s until the task completes, failing the test if it does not.
    /// </summary>
    private static void Await(Task task) => Assert.True(ModHost.PumpUntil(() => task.IsCompleted, 20));

    /// <summary>
    /// FileShare.None makes every other open of the file fail until the stream is disposed.
    /// </summary>
    private static FileStream Lock(string path) => new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    private static MatchSide Host(string code) { lock (S.Gate) return S.Matches[code].Host; }

    private static List<TraceUpload> Uploads() { lock (S.Gate) return S.Uploads.ToList(); }

    private static bool Logged(string text, int from = 0) { lock (ModHost.Log) return ModHost.Log.Skip(from).Any(l => l.Contains(text)); }

    private static void Click(params string[] texts) { foreach (var t in texts) { ModHost.Click(t); ModHost.Pump(); } }

    /// <summary>
    /// Walks the tree depth first, yielding each node before its children.
    /// </summary>
    private static IEnumerable<Node> Nodes(Node n) => n.GetChildren().SelectMany(Nodes).Prepend(n);

    private static IEnumerable<Control> Visible() =>
        GameHost.OverlayRoots.SelectMany(Nodes).OfType<Control>().Where(c => c.IsVisibleInTree());

    /// <summary>
    /// Text of every visible Label or Button in the overlay roots, in tree order.
    /// </summary>
    private static List<string> Texts() => Visible().Select(c => c is Label l ? l.Text : c is Button b ? b.Text : null).OfType<string>().ToList();

    /// <summary>
    /// Texts of all labels under the parent of the label named exactly name: the cells of one
    /// leaderboard row.
    /// </summary>
    private static string[] Row(string name) =>
        Visible().OfType<Label>().First(l => l.Text == name).GetParent().GetChildren().OfType<Label>().Select(l => l.Text).ToArray();
}
