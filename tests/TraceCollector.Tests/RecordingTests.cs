/*
 * Drives runs through Moves in the shared ModHost process and checks what the mod writes: a trace
 * file per fight in TraceDir, one JSONL file per block in a run folder under RunsDir, and the
 * combat summary it logs. Each test finds its own file or folder with Made, which compares a
 * folder listing before and after the moves, so it relies on tests not running at the same time
 * (ModHost turns parallel tests off). Expected JSON is typed with single quotes and converted by
 * Q, and hashes are recomputed with Hash and compared with the ones the mod wrote. Every test ends
 * through EndRun in a finally block, so a failed assertion leaves no fight or run open for the
 * next test.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Potions;
using MegaCrit.Sts2.Core.Models.Relics;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Unlocks;
using MegaCrit.Sts2.Host;

namespace TraceCollector.Tests;

/// <summary>Fight traces, run blocks and the combat summary in the log.</summary>
public class RecordingTests
{
    /// <summary>
    /// xUnit builds a new instance for each test; Start does nothing itself but triggers ModHost's
    /// static constructor, so the backend, engine and mod come up only once per process.
    /// </summary>
    public RecordingTests() => ModHost.Start();

    [Fact]
    public void FightIsRecordedAsATraceOfItsActions()
    {
        try
        {
            // GetMe picks the local player out of the run that StartRun returns; this player is
            // used below for hand, HP and potions.
            var me = LocalContext.GetMe(Moves.StartRun("Warden", "SEEDA"))!;
            me.AddPotion(new EmberFlask()); // a second potion, to throw away
            // Entering node (0,0) starts the fight, which must create exactly one new trace file;
            // Single throws if it creates none or several.
            var path = Made(ModHost.TraceDir, () => Go(0, 0)).Single();
            Moves.PlayCard(0, 0);
            // Sift is found by its type because its hand index isn't fixed once Jab has left the
            // hand; its card choice is answered by Choose(0), which gives the select_cards and
            // select_card lines.
            Moves.PlayCard(me.PlayerCombatState!.Hand.Cards.ToList().FindIndex(c => c is Sift));
            Moves.Choose(0);
            Moves.UsePotion(0);
            Moves.DiscardPotion(1);
            Moves.EndTurn();
            Moves.Win();

            // The file name starts with the local player's id (ModHost.PlayerId).
            Assert.StartsWith("10001__fight_", Path.GetFileName(path));
            var lines = File.ReadAllLines(path);
            var header = JsonNode.Parse(lines[0])!;
            Assert.Equal(("header", "Warden", Hash(lines[1])),
                ((string)header["type"]!, (string)header["character"]!, (string)header["fightHash"]!));
            Assert.StartsWith(Q("{'init':{'currentSide':'PreCombat'"), lines[1]);
            // One line per action after the header and init lines, in order; playing Sift once
            // gives both select_cards and select_card.
            Assert.Equal(new[] { "turn_start", "play_card", "play_card", "select_cards", "select_card", "use_potion", "discard_potion", "end_turn", "combat_end" },
                lines[2..].Select(l => (string)JsonNode.Parse(l)!["type"]!));
            var text = string.Join("\n", lines);
            // Each fragment pins the ids, class names and indices that were recorded: Jab played
            // from hand index 0 at target 1, JAB picked in the choice, and each potion with its
            // slot.
            foreach (var part in new[] { "'cardId':'JAB','cardClassName':'Jab','handIndex':0,'targetId':1", "'subchoices':['JAB']",
                         "'potionId':'TONIC_FLASK','potionClassName':'TonicFlask','potionSlotIndex':0",
                         "'potionId':'EMBER_FLASK','potionClassName':'EmberFlask','potionSlotIndex':1" })
                Assert.Contains(Q(part), text);
            // The trace hash covers the recorder's own action lines before combat_end (the run
            // recorder's select_cards line is not one of them).
            var traceHash = Hash(string.Concat(lines[2..^1].Where(l => !l.Contains("select_cards"))));
            // The last line closes the fight with the result, the trace hash and the final state;
            // finalPotions is empty because one potion was used and the other discarded.
            Assert.EndsWith(Q($$"""'result':'won','traceHash':'{{traceHash}}','finalHp':{{me.Creature.CurrentHp}},'finalMaxHp':80,'finalGold':99,"""
                              + "'finalPotions':[],'finalRelics':[{'id':'BRASS_COMPASS','counter':1}]}"), lines[^1]);
        }
        finally { EndRun(); }
    }

    [Fact]
    public void RunIsRecordedAsBlocksCarryingEachChoice()
    {
        try
        {
            // Starting the run makes exactly one new folder under RunsDir, and every block file
            // checked at the end lives in it.
            var dir = Made(ModHost.RunsDir, () => Moves.StartRun("Warden", "SEEDA")).Single();
            // The console command is recorded as its own debug block, block_001_debug below.
            Moves.ConsoleCommand("gold 100");
            Go(1, 0);
            Moves.Win();
            Moves.ClaimReward(0);
            Moves.ClaimReward(0);
            // The offered card's id is read before the pick, because the selection screen is gone
            // afterwards; it becomes the expected card_ids value.
            var card = NCardRewardSelectionScreen.Current!.Holders[0].CardNode!.Model!.Id.Entry;
            Moves.PickRewardCard(0);
            Moves.LeaveRewards();
            Go(1, 1);
            Moves.Buy("potion", 0);
            Go(2, 2);
            Moves.OpenChest();
            Moves.PickChestRelic(0);
            Go(2, 3);
            Moves.ChooseEventOption(1);
            Go(2, 4);
            Moves.Rest(0);
            Moves.EndRun("abandoned");

            var expected = Q($$"""
                start_run_block {'type':'init','character':'Warden','seed':'SEEDA'
                block_001_debug {'type':'debug_command','command':'gold 100'}
                block_002_map {'type':'select_map_node','col':1,'row':0,'map_node_type':'Monster'}
                block_003_combat 'result':'won'
                block_004_combat_rewards {'type':'reward_click','index':0,'reward_type':'GoldReward'}
                block_004_combat_rewards {'type':'reward_click','index':0,'reward_type':'CardReward'}
                block_004_combat_rewards 'card_ids':['{{card}}'],'indices':[0]
                block_004_combat_rewards {'type':'leave_rewards'}
                block_005_map {'type':'select_map_node','col':1,'row':1,'map_node_type':'Shop'}
                block_006_shop {'type':'shop_click','section':'potions','index':0}
                block_007_map {'type':'select_map_node','col':2,'row':2,'map_node_type':'Treasure'}
                block_008_treasure {'type':'open_chest'}
                block_008_treasure {'type':'take_relic','index':0}
                block_009_map {'type':'select_map_node','col':2,'row':3,'map_node_type':'Event'}
                block_010_event 'block_type':'event','event_id':'CRYSTAL_SPHERE'}
                block_010_event {'type':'choose_option','option_index':1,'text_key':'CRYSTAL_SPHERE.LEAVE','is_proceed':true}
                block_011_map {'type':'select_map_node','col':2,'row':4,'map_node_type':'RestSite'}
                block_012_rest {'type':'choose_rest_option','index':0,'option_id':'HEAL'}
                end_run_block 'result':'abandoned','total_blocks':12
                """).Split('\n').Select(l => l.Split(' ', 2)).ToList();
            // The folder must hold exactly the distinct block files listed, no more and no fewer;
            // both sides are sorted so directory listing order doesn't matter.
            Assert.Equal(expected.Select(e => e[0] + ".jsonl").Distinct().Order(), Directory.GetFiles(dir).Select(Path.GetFileName).Order());
            foreach (var e in expected)
                Assert.Contains(e[1], File.ReadAllText(Path.Combine(dir, e[0] + ".jsonl")));
            // A map block ends with the hash of all its lines before block_end.
            foreach (var map in Directory.GetFiles(dir, "*_map.jsonl"))
            {
                var text = File.ReadAllText(map);
                // The last block_end marker splits the file: all the text before it is hashed.
                var end = text.LastIndexOf(Q("{'type':'block_end'"));
                // block_hash is Hash of every earlier line, newlines included, and the block_end
                // line must be the last one, ending with a newline.
                Assert.Equal(Q($$"""{'type':'block_end','block_hash':'{{Hash(text[..end])}}'}""") + "\n", text[end..]);
            }
        }
        finally { EndRun(); }
    }

    [Fact]
    public void CombatSummaryIsLoggedDuringAFightOnly()
    {
        try
        {
            var me = LocalContext.GetMe(Moves.StartRun("Warden", "SEEDA"))!;
            Go(0, 0);
            Moves.EndTurn();
            // Logged returns only the lines containing "Combat State" that were written during the
            // call; after EndTurn the fight is in round 2.
            var summary = Logged(StateReader.ReadAndLogCombatState);
            Assert.Contains("Round 2 | Player | PlayPhase: True", summary);
            Assert.Contains($"Player: {me.Creature.CurrentHp}/80 HP", summary);
            // The hand count and the card ids, in hand order, must match the live combat state.
            Assert.Contains($"Hand (5): {string.Join(", ", me.PlayerCombatState!.Hand.Cards.Select(c => c.Id.Entry))}", summary);
            var enemies = CombatManager.Instance.DebugOnlyGetState()!.Enemies.ToList();
            // The test expects two enemies in this fight, each with its HP and next move in the
            // summary.
            Assert.Equal(2, enemies.Count);
            foreach (var e in enemies)
                Assert.Contains($"Enemy: {e.Name} {e.CurrentHp}/{e.MaxHp} HP | Intent: {e.Monster!.NextMove!.Id}", summary);

            Moves.Win();
            // Once the fight is won, the call logs no "Combat State" line, so Logged returns an
            // empty string.
            Assert.Equal("", Logged(StateReader.ReadAndLogCombatState));
        }
        finally { EndRun(); }
    }

    [Fact]
    public void UnfinishedFightIsDroppedAndReplayAndLossAreMarked()
    {
        // The replay flags are set before the fight starts so the header picks them up; the
        // finally block clears them for later tests.
        TraceRecorder.IsReplay = true;
        TraceRecorder.ReplaySourceFile = "source.jsonl";
        try
        {
            // The lambda starts a run and enters the first node; only the fight's trace file is
            // new in TraceDir.
            var first = Made(ModHost.TraceDir, () => { Moves.StartRun("Warden", "SEEDA"); Go(0, 0); }).Single();
            Moves.PlayCard(0, 0);
            Assert.Contains(Q("'replaySource':'source.jsonl','isReplay':true"), File.ReadLines(first).First());
            // Abandoning the run mid-fight must delete the trace, because there is no combat_end.
            Moves.EndRun("abandoned"); // the fight never ends
            Assert.False(File.Exists(first));

            var second = Made(ModHost.TraceDir, () => { Moves.StartRun("Warden", "SEEDA"); Go(0, 0); }).Single();
            // By the time the second fight starts, the mod has cleared both replay flags itself.
            Assert.False(TraceRecorder.IsReplay);
            Assert.Null(TraceRecorder.ReplaySourceFile);
            Moves.PlayCard(0, 0);
            Moves.Lose();

            var lines = File.ReadAllLines(second);
            // The cleared flags appear in the header as an empty source and false.
            Assert.Contains(Q("'replaySource':'','isReplay':false"), lines[0]);
            Assert.Single(lines, l => l.Contains("combat_end"));
            // No select_cards line occurs in this trace, so the hash covers every line between
            // init and combat_end.
            Assert.Contains(Q($$"""'result':'lost','traceHash':'{{Hash(string.Concat(lines[2..^1]))}}'"""), lines[^1]);
        }
        finally
        {
            TraceRecorder.IsReplay = false;
            TraceRecorder.ReplaySourceFile = null;
            EndRun();
        }
    }

    [Fact]
    public void SnapshotsKeepPotionSlotsAndRelicFields()
    {
        // Two players, each with a relic that has a counter, a stack count and a saved property;
        // the local player is the second, with 7 gold and the potions [TONIC_FLASK, empty,
        // IRON_FLASK] when the run launches.
        var players = new[] { 1UL, 2UL }.Select(id => Player.CreateForNewRun(ModelDb.Character("Warden")!, UnlockState.all, id)).ToList();
        // Each player gets the same relic with a counter, a stack count and a saved property, so
        // the snapshot check below can compare both players to one expected string.
        foreach (var p in players) p.ObtainRelic(new BrassCompass { FightsWon = 2, StackCount = 2 });
        // NetId 2 makes the second player the local one, the one recorded under "player".
        LocalContext.NetId = 2;
        players[1].Gold = 7;
        players[1].AddPotion(new EmberFlask());
        players[1].AddPotion(new IronFlask());
        // Discarding slot 1 leaves a gap, so the iron flask stays in slot 2 and the slot numbers
        // must be kept rather than inferred from list order.
        players[1].PotionSlots[1]!.Discard();
        try
        {
            // The run is built by hand instead of through Moves.StartRun so that these prepared
            // players are used; it has one act and the seed "SLOTS".
            var run = RunState.CreateForNewRun(players, new List<ActModel> { new Overgrowth() }, Array.Empty<ModifierModel>(), GameMode.Standard, 0, "SLOTS");
            var runs = RunManager.Instance;
            // The same launch steps run inside Made: set up, launch, generate rooms, show the run
            // scene, then enter act 0 and wait for it; the run folder appears during these steps.
            var dir = Made(ModHost.RunsDir, () =>
            {
                runs.SetUpNewSinglePlayer(run, shouldSave: true);
                runs.Launch();
                runs.GenerateRooms();
                NGame.Instance!.RootSceneContainer.SetCurrentScene(NRun.Create(run));
                runs.EnterAct(0).Wait();
            }).Single();
            // The second line of start_run_block lists each potion with its slot and skips the
            // empty slot 1.
            Assert.Contains(Q("'potions':[{'id':'TONIC_FLASK','slot':0},{'id':'IRON_FLASK','slot':2}]"),
                File.ReadLines(Path.Combine(dir, "start_run_block.jsonl")).ElementAt(1));

            var trace = Made(ModHost.TraceDir, () => Go(0, 0)).Single();
            var before = JsonNode.Parse(File.ReadAllLines(trace)[1])!["init"]!;
            // A fresh capture, serialised the same way, is checked along with the trace's init
            // snapshot, so the live reader and the recorded one must agree.
            var live = JsonNode.Parse(SnapshotSerializer.ToJson(StateReader.CaptureCurrentState()))!;
            var relics = Q("[{'id':'BRASS_COMPASS','className':'BrassCompass','counter':2,'stackCount':2,'savedProperties':{'FightsWon':2}}]");
            foreach (var snapshot in new[] { before, live })
            {
                Assert.Equal(relics, snapshot["player"]!["relics"]!.ToJsonString());
                Assert.Equal(relics, snapshot["otherPlayers"]![0]!["relics"]!.ToJsonString());
            }
            // EndRun is called here so that end_run_block exists before it is read; the call in
            // finally then finds nothing in progress and does nothing.
            EndRun();
            // The end block keeps the local player's gold, 7.
            Assert.Contains(Q("'gold':7,"), File.ReadAllText(Path.Combine(dir, "end_run_block.jsonl")));
        }
        finally
        {
            EndRun();
            // Clearing NetId makes later tests pick the local player the default way again.
            LocalContext.NetId = null;
        }
    }

    /// <summary>
    /// Only swaps quote marks, so an expected fragment can't contain a literal apostrophe.
    /// </summary>
    private static string Q(string json) => json.Replace('\'', '"');

    /// <summary>
    /// SHA-256 of the UTF-8 bytes as lowercase hex, cut to the first 16 characters (8 bytes); it
    /// must match how the mod shortens its hashes.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..16];

    /// <summary>
    /// Opens the map first, because nodes can only be entered from it.
    /// </summary>
    private static void Go(int col, int row)
    {
        Moves.OpenMap();
        Moves.EnterNode(col, row);
    }

    /// <summary>Runs the moves and returns what they newly made in the folder.</summary>
    private static string[] Made(string dir, Action moves)
    {
        // CreateDirectory returns the folder even if it already exists, so the listing works
        // before the mod has made it; files and subfolders are both listed by full path.
        string[] Now() => Directory.CreateDirectory(dir).GetFileSystemInfos().Select(f => f.FullName).ToArray();
        var before = Now();
        moves();
        // Only entries that weren't there before count; a file that is deleted and made again
        // under the same name isn't reported.
        return Now().Except(before).ToArray();
    }

    /// <summary>The combat summaries logged while the action ran.</summary>
    private static string Logged(Action action)
    {
        int count;
        // The log is read under its lock because LogWriter adds to it from whatever thread prints.
        lock (ModHost.Log) count = ModHost.Log.Count;
        action();
        lock (ModHost.Log) return string.Join("\n", ModHost.Log.Skip(count).Where(l => l.Contains("Combat State")));
    }

    /// <summary>Ends any fight (so its trace closes) and any run, back to the main menu.</summary>
    private static void EndRun()
    {
        // The order matters: winning first gives the fight's trace its combat_end before the run
        // ends, then an open rewards screen is left, then the run is abandoned.
        if (CombatManager.Instance.IsInProgress) Moves.Win();
        if (NRewardsScreen.Current != null) Moves.LeaveRewards();
        if (RunManager.Instance.IsInProgress) Moves.EndRun("abandoned");
    }
}
