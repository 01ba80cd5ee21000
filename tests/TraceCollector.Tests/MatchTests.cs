/*
 * Exercises the overlay's matchmaking against the in-memory backend: ranked queue, private create
 * and join, run launch settings and the active match view. Tests click through the overlay, act as
 * the other player through ModHost.Api, and read LadderState only under s.Gate. Several tests
 * replace s.Now to move the backend's clock and set it back in finally, so later tests see the
 * real time. EndLadderRun abandons any run and waits until the mod's status leaves "Submitting",
 * so no ladder run carries into the next test.
 */
using Godot;
using LadderServer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Unlocks;
using MegaCrit.Sts2.Host;

namespace TraceCollector.Tests;

/// <summary>Ladder matches: ranked queue, private match, run launch, active match view.</summary>
public class MatchTests
{
    private static readonly HttpMethod Post = HttpMethod.Post;

    [Fact]
    public void RankedQueueSearchesCancelsAndLaunchesWhenASecondPlayerQueues()
    {
        ModHost.Home();
        ModHost.Click("Ladder");
        ModHost.Click("Ranked");
        ModHost.Click("Find Match");
        Assert.True(ModHost.Shows("Searching for Match"), ModHost.Ui());
        // Since turning non-null shows the entry reached the backend queue, not just the overlay.
        Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Time in Queue: 0:01") && Since() != null), ModHost.Ui());

        ModHost.Click("Cancel Search");
        Assert.True(ModHost.Shows("Search cancelled.") && ModHost.Shows("Find Match"), ModHost.Ui());
        // Cancelling must also remove the entry on the backend.
        Assert.True(ModHost.PumpUntil(() => Since() == null));

        var s = LadderApp.State(ModHost.Server);
        try
        {
            // Find Match again at once: only the new search polls the backend, every 2 s (each
            // poll reads the backend's clock once).
            ModHost.Click("Find Match");
            Assert.True(ModHost.PumpUntil(() => Since() != null));
            var polls = 0;
            // Counts clock reads to count polls. Over 4.5 s a 2 s poll reads the clock about
            // twice; 1 to 3 allows for timing, and a second polling loop would go past it.
            s.Now = () => { Interlocked.Increment(ref polls); return DateTime.UtcNow; };
            ModHost.PumpUntil(() => false, 4.5);
            s.Now = () => DateTime.UtcNow;
            Assert.InRange(polls, 1, 3);
            // A second player queues; the backend matches at once, and that match's code must
            // become the mod's LadderCode.
            var doc = ModHost.Api(Post, "/ladder/queue", new { steam_id = "20001", name = "Rival" });
            Assert.Equal("matched", doc.GetProperty("status").GetString());
            AwaitLaunch("vs Rival");
            Assert.Equal(doc.GetProperty("match").GetProperty("code").GetString(), RecordingConfig.LadderCode);
            Assert.True(RecordingConfig.LadderRanked);
        }
        finally
        {
            s.Now = () => DateTime.UtcNow;
            EndLadderRun();
        }
    }

    [Fact]
    public void QueueSearchShowsServerErrorsExpiresAndBackCancels()
    {
        ModHost.Home();
        ModHost.Click("Ladder");
        ModHost.Click("Ranked");
        var s = LadderApp.State(ModHost.Server);
        try
        {
            // An entry left from an earlier session: the server refuses a second one.
            ModHost.Api(Post, "/ladder/queue", new { steam_id = "10001" });
            ModHost.Click("Find Match");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Queue error: Already in the queue")), ModHost.Ui());
            Assert.True(ModHost.Shows("Find Match"));

            // Once that entry expires the search starts; the poll reports the search's own expiry.
            s.Now = () => DateTime.UtcNow.AddSeconds(400);
            ModHost.Click("Find Match");
            // The new entry's SinceUtc comes from the shifted clock, so a time over 200 s ahead
            // proves it was queued after the shift.
            Assert.True(ModHost.PumpUntil(() => Since() > DateTime.UtcNow.AddSeconds(200)), ModHost.Ui());
            // 800 s ahead, the search's own entry has also expired, and the poll reports it.
            s.Now = () => DateTime.UtcNow.AddSeconds(800);
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Search expired. No opponent found.")), ModHost.Ui());
            s.Now = () => DateTime.UtcNow;

            // Back during a search cancels it and stays on the ranked page.
            ModHost.Click("Find Match");
            Assert.True(ModHost.PumpUntil(() => Since() != null));
            ModHost.Click("←");
            Assert.True(ModHost.Shows("Search cancelled.") && ModHost.Shows("Find Match"), ModHost.Ui());
            Assert.True(ModHost.PumpUntil(() => Since() == null));
            ModHost.PumpUntil(() => false, 2.5);
        }
        finally
        {
            s.Now = () => DateTime.UtcNow;
            // Removes any queue entry left behind by these steps.
            ModHost.Api(HttpMethod.Delete, "/ladder/queue?steam_id=10001");
            ModHost.Home();
        }
    }

    [Fact]
    public void PrivateMatchHostSharesTheCodeAndLaunchesWhenTheGuestJoins()
    {
        ModHost.Home();
        ModHost.Click("Ladder");
        ModHost.Click("Private Match");
        ModHost.Click("Create Match");
        Assert.True(ModHost.PumpUntil(() => ModHost.Ui().Contains("Waiting for opponent to join...")), ModHost.Ui());
        var code = System.Text.RegularExpressions.Regex.Match(ModHost.Ui(), "\"Code: (\\w+)\"").Groups[1].Value;
        try
        {
            // Clicking the code label copies it to the system clipboard and marks the label as
            // copied.
            ModHost.Click("Code: " + code);
            Assert.Equal(code, DisplayServer.ClipboardGet());
            Assert.True(ModHost.Shows($"Code: {code} copied"));

            var joined = ModHost.Api(Post, "/ladder/join/" + code, new { steam_id = "20002", name = "Guest" });
            Assert.Equal(code, joined.GetProperty("code").GetString());
            AwaitLaunch("vs Guest");
            Assert.Equal(code, RecordingConfig.LadderCode);
            Assert.False(RecordingConfig.LadderRanked);
        }
        finally { EndLadderRun(); }
    }

    [Fact]
    public void JoinByCodeIgnoresAnEmptyCodeShowsServerErrorsAndLaunchesTheGuest()
    {
        ModHost.Home();
        ModHost.Click("Ladder");
        ModHost.Click("Private Match");
        try
        {
            Assert.Null(GameHost.Type("   "));
            ModHost.Click("Join Match");
            // A blank code does nothing: within 1.5 s there is neither an error nor a run.
            Assert.False(ModHost.PumpUntil(() => ModHost.Ui().Contains("Error") || RunManager.Instance.IsInProgress, 1.5));

            GameHost.Type("NOSUCH");
            ModHost.Click("Join Match");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Error: Match not found")), ModHost.Ui());

            var code = ModHost.Api(Post, "/ladder/create", new { steam_id = "20003", name = "Host" }).GetProperty("code").GetString()!;
            // A code with a leading space and in lower case still joins the match.
            GameHost.Type(" " + code.ToLowerInvariant());
            ModHost.Click("Join Match");
            AwaitLaunch("vs Host");
            Assert.Equal(code, RecordingConfig.LadderCode);
        }
        finally { EndLadderRun(); }
    }

    [Fact]
    public void LadderRunLaunchesTheMatchCharacterSeedActsAndAscension()
    {
        var s = LadderApp.State(ModHost.Server);
        // Saves the server's character and ascension options and the player's progress so every
        // exit path can restore them.
        var (chars, asc, progress) = (s.Options.Characters, s.Options.Ascension, SaveManager.Instance.Progress);
        (s.Options.Characters, s.Options.Ascension) = (new[] { "Seer" }, 7);
        SaveManager.Instance.Progress = ProgressState.CreateDefault(); // a player who has seen act 1 only
        try
        {
            // The opponent waits in the queue without a name, so Find Match is matched at once
            // and the opponent is shown by the start of the id.
            ModHost.Api(Post, "/ladder/queue", new { steam_id = "76561198000000042" });
            ModHost.Home();
            ModHost.Click("Ladder");
            ModHost.Click("Ranked");
            ModHost.Click("Find Match");
            AwaitLaunch("vs 76561198...");
            (s.Options.Characters, s.Options.Ascension, SaveManager.Instance.Progress) = (chars, asc, progress);

            Match m;
            lock (s.Gate) m = s.Matches[RecordingConfig.LadderCode!];
            var run = RunManager.Instance.State!;
            // Expected acts are derived from the canonical seed's deterministic hash with
            // everything unlocked. The run must match them although the player's progress has seen
            // act 1 only.
            var seed = SeedHelper.CanonicalizeSeed(m.Seed)!;
            var acts = ActModel.GetRandomList(new Rng((uint)StringHelper.GetDeterministicHashCode(seed)), UnlockState.all);
            Assert.Equal("Seer", run.Players.Single().Character.GetType().Name);
            Assert.Equal(seed, run.Rng.StringSeed);
            Assert.Equal(acts.Select(a => a.Id.ToString()), run.Acts.Select(a => a.Id.ToString()));
            Assert.Equal(7, run.AscensionLevel);
            // The run begins at act 0 with the map screen open.
            Assert.Equal(0, run.CurrentActIndex);
            Assert.True(NRun.Instance!.MapScreen.IsOpen);
        }
        finally
        {
            (s.Options.Characters, s.Options.Ascension, SaveManager.Instance.Progress) = (chars, asc, progress);
            EndLadderRun();
        }
    }

    [Fact]
    public void ActiveMatchViewFollowsTheOpponentTimerAndNotices()
    {
        var s = LadderApp.State(ModHost.Server);
        try
        {
            ModHost.Api(Post, "/ladder/queue", new { steam_id = "20004", name = "Climber" });
            ModHost.Home();
            ModHost.Click("Ladder");
            ModHost.Click("Ranked");
            ModHost.Click("Find Match");
            AwaitLaunch("vs Climber");
            var code = RecordingConfig.LadderCode!;
            // Back from the run shows the active match view with the opponent's rating and a
            // timer.
            ModHost.Click("←");
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("vs Climber  (1500)") && ModHost.Ui().Contains("Time Left: ")), ModHost.Ui());

            // The opponent climbs and the clock runs down; the page follows within one refresh.
            var req = new HttpRequestMessage(Post, $"{ModHost.Url}/api/ladder/progress/{code}") { Content = new ByteArrayContent(new byte[0]) };
            // An empty progress block from the opponent, carrying floor 4 and HP 33/80 in the
            // headers.
            foreach (var (k, v) in new[] { ("X-Steam-Id", "20004"), ("X-Block-Name", "block_001_map.jsonl"), ("X-Floor", "4"), ("X-Hp", "33"), ("X-Max-Hp", "80") })
                req.Headers.Add(k, v);
            Assert.True(ModHost.Http.Send(req).IsSuccessStatusCode);
            // Moves the backend clock close to the deadline; within one 3.5 s refresh the page
            // must show the warning and a timer in its third minute.
            s.Now = () => DateTime.UtcNow.AddSeconds(3400);
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Less than 5 minutes left.") && ModHost.Ui().Contains("Time Left: 3:"), 3.5), ModHost.Ui());
            Assert.True(ModHost.Shows("Floor 4  |  HP 33/80"), ModHost.Ui());

            // The opponent's result must show as a notice and reach RecordingConfig.
            ModHost.Api(Post, "/ladder/result/" + code, new { steam_id = "20004", result = "died", floor = 4, hp = 0, max_hp = 80 });
            Assert.True(ModHost.PumpUntil(() => ModHost.Shows("Opponent finished on floor 4 (died)."), 3.5), ModHost.Ui());
            Assert.Equal("died", RecordingConfig.LadderOpponentResult);
        }
        finally
        {
            s.Now = () => DateTime.UtcNow;
            EndLadderRun();
        }
    }

    /// <summary>When the mod's player entered the backend's queue; null when not queued.</summary>
    private static DateTime? Since()
    {
        var s = LadderApp.State(ModHost.Server);
        // First queue entry for 10001, or null if the backend has none.
        lock (s.Gate) return s.Queue.Where(e => e.SteamId == "10001").Select(e => (DateTime?)e.SinceUtc).FirstOrDefault();
    }

    /// <summary>
    /// Launch means a ladder run is in progress and the overlay shows the expected "vs" text.
    /// </summary>
    private static void AwaitLaunch(string vs) =>
        Assert.True(ModHost.PumpUntil(() => RecordingConfig.IsLadderRun && RunManager.Instance.IsInProgress && ModHost.Ui().Contains(vs)), ModHost.Ui());

    /// <summary>Abandons the ladder run as the player would, waits for the mod's submission, goes home.</summary>
    private static void EndLadderRun()
    {
        if (RunManager.Instance.IsInProgress)
        {
            Moves.EndRun("abandoned");
            // Waits up to 15 s until the status message exists and no longer starts with
            // "Submitting", so the result has been sent.
            Assert.True(ModHost.PumpUntil(() => ModUI._ladderStatusMessage is { } m && !m.StartsWith("Submitting"), 15), ModUI._ladderStatusMessage);
        }
        // After the run ends the mod must no longer consider itself in a ladder run.
        Assert.False(RecordingConfig.IsLadderRun);
        ModHost.Home();
    }
}
