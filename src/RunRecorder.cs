/*
 * Records one game run as a directory of JSONL files, using Harmony patches on game methods that
 * all feed shared static state. Launch writes a start block with the run fingerprint and the
 * starting loadout. Map selections and terminal proceeds write their block files at once, while
 * combat blocks only reserve an index and later copy in a trace file. Event, shop, rest, treasure,
 * potion, debug and reward actions collect in lists until another block begins or the run ends.
 * One counter numbers every block, and an event block and a reward block are never open together.
 * CleanUp writes the end block and clears all state, and the pending-offer fields tie reward
 * clicks, selection screens and deck additions together so a reward card picked on screen is not
 * recorded again when it reaches the deck.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

using HarmonyLib;

using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.DevConsole;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Debug;
using MegaCrit.Sts2.Core.Nodes.Rewards;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using System.Security.Cryptography;
using System.Text;
using MegaCrit.Sts2.Core.Debug;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Models;
using MegaCrit.Sts2.Core.Entities.Merchant;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Unlocks;

namespace TraceCollector;

/// <summary>
/// Tracks a full run from Launch to CleanUp.
/// Structure: init → map → [combat | event | rewards] → map → ... → rewards → end
/// Each block writes its own JSONL file on transition.
/// </summary>
public static class RunRecorder
{
    /// <summary>
    /// Gate that nearly every patch checks. It turns on only in StartRun, once a local player is
    /// found, and turns off in EndRun; replays never set it because the launch patch returns before
    /// calling StartRun.
    /// </summary>
    private static bool _isRecording = false;
    /// <summary>
    /// Sixteen lowercase hex characters taken from the first 8 bytes of the hash of character, seed
    /// and ascension; it goes into the directory name and into every header this class writes.
    /// </summary>
    private static string _runHash = "";  // SHA256 fingerprint
    /// <summary>
    /// Null before StartRun and after EndRun; most entry points check it together with _isRecording
    /// before touching any files.
    /// </summary>
    private static string _runDir;  // Current run directory
    /// <summary>
    /// Shared counter for every block kind. It is incremented before use, so the first block after
    /// the start block is 1, and an index is taken when a block opens, not when its file is
    /// written, so numbers follow the order in which blocks began.
    /// </summary>
    private static int _blockIndex = 0;

    // Current block state (accumulated, flushed on transition)
    private static int _currentEventBlockIndex = -1;
    /// <summary>
    /// Actions of the open event block, in order; the block counts as open while
    /// _currentEventBlockIndex is not negative. Besides option choices it receives bundle picks,
    /// crystal sphere actions and card selections, and FlushEventBlock writes and clears it.
    /// </summary>
    private static List<object> _eventChoices = new();

    // Reward block state
    private static int _rewardBlockIndex = -1;
    /// <summary>
    /// File-name suffix and header block_type of the open reward block. It is chosen only when
    /// EnsureRewardBlock opens a block, so later actions of another kind land under the first kind:
    /// for example, a debug command after a shop click stays in the shop file.
    /// </summary>
    private static string _rewardBlockType = "rewards";
    /// <summary>
    /// Actions of the open reward block; several patches append to it directly after
    /// EnsureRewardBlock has made sure a block is open.
    /// </summary>
    private static List<object> _rewardActions = new();

    public static bool IsRecording => _isRecording;

    // ── Run start/end ─────────────────────────────────────

    private static void StartRun(RunState runState)
    {
        // Recording starts only when a local player exists; without one nothing changes and the
        // other patches stay inactive.
        var player = LocalContext.GetMe(runState);
        if (player == null) return;
        _isRecording = true;
        // Clears any event, reward and pending-selection state left over from an earlier run
        // before a new action can be routed.
        ResetTransientSurfaceState();
        string character = player.Character?.GetType().Name ?? "Unknown";
        string seed = runState.Rng?.StringSeed ?? "unknown";

        // The same character, seed and ascension always give the same hash, so replaying a seed
        // reuses the name and AllocateRunDirectory adds a numbered suffix instead of overwriting
        // the earlier files.
        string hashInput = $"{character}_{seed}_{runState.AscensionLevel}";
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hashInput));
        // BitConverter gives dash-separated byte pairs for the first 8 of the 32 hash bytes;
        // removing the dashes and lowercasing leaves 16 hex characters.
        _runHash = BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();

        string dirName = $"run_{_runHash}";

        string baseDir = RecordingConfig.RunsDir;
        _runDir = AllocateRunDirectory(baseDir, dirName);
        Directory.CreateDirectory(_runDir);
        _blockIndex = 0;
        // The end-run cache is cleared here too, so an end block path cached from a previous run
        // is never returned for this one.
        _endRunWritten = false;
        _endRunBlockPath = null;
        RecordingConfig.OnRunStarted();

        // Write first block: init only containing header, init, and first cards & relics for visualization
        string firstBlockPath = Path.Combine(_runDir, "start_run_block.jsonl");
        // The start block holds only a header line and an init line. The snapshots in later blocks
        // come from CapturePlayerState instead, which adds upgrade flags, relic amounts, the
        // potion slot count and the map position.
        using (var writer = new StreamWriter(firstBlockPath))
        {
            var header = new
            {
                type = "header",
                run_hash = _runHash,
                character,
                seed,
                ascension = runState.AscensionLevel,
                start_time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                game_version = GetGameVersion(),
                recorder_version = RecordingConfig.ModVersion,
            };
            writer.WriteLine(JsonSerializer.Serialize(header, SnapshotSerializer.Compact));

            // Init state
            var init = new
            {
                type = "init",
                character,
                seed,
                ascension = runState.AscensionLevel,
                hp = player.Creature?.CurrentHp ?? 0,
                max_hp = player.Creature?.MaxHp ?? 0,
                gold = player.Gold,
                cards = player.Deck?.Cards?.Select(c => new
                {
                    id = c.Id.Entry, type = c.Type.ToString(),
                    name = c.GetType().Name
                })?.ToArray(),
                relics = player.Relics.Select(r => new
                {
                    id = r.Id.Entry, name = r.GetType().Name
                }).ToArray(),
                potions = player.PotionSlots
                    .Select((p, i) => p != null ? new
                    {
                        id = p.Id.Entry, slot = i,
                    } : null)
                    .Where(p => p != null)
                    .ToArray(),
                unlocked_epochs = GetUnlockedEpochs(runState),
                acts = runState.Acts.Select(a => a.Id.ToString()).ToArray(),
            };
            writer.WriteLine(JsonSerializer.Serialize(init, SnapshotSerializer.Compact));
            // The writer is closed explicitly so the file is complete on disk before
            // OnRunBlockWritten hears of it, rather than when the using block ends.
            writer.Flush(); writer.Close();

            RecordingConfig.Log($"[RunRecorder] Started recording run: {Path.GetFileName(_runDir)} hash={_runHash}");
            RecordingConfig.OnRunBlockWritten(firstBlockPath);

            // Subscribe to deck card additions for robust selection-card capture.
            try
            {
                // Deck additions drive OnDeckCardAdded, which records reward card picks; if
                // subscribing fails, the run is still recorded without that path.
                player.Deck.CardAdded += OnDeckCardAdded;
            }
            catch { }
        }
    }

    /// <summary>
    /// Picks the first free directory. The plain name is used if it does not exist or is empty;
    /// otherwise name_001 up to name_999 are tried in turn, so run_x and run_x_001 both holding
    /// files gives run_x_002. When all of them are taken it throws, and the launch patch logs the
    /// error.
    /// </summary>
    private static string AllocateRunDirectory(string baseDir, string dirName)
    {
        var primary = Path.Combine(baseDir, dirName);
        if (!Directory.Exists(primary) || IsDirectoryEmpty(primary))
            return primary;

        for (int suffix = 1; suffix < 1000; suffix++)
        {
            var candidate = Path.Combine(baseDir, $"{dirName}_{suffix:D3}");
            if (!Directory.Exists(candidate) || IsDirectoryEmpty(candidate))
                return candidate;
        }

        throw new InvalidOperationException("Could not allocate run directory for " + dirName);
    }

    /// <summary>
    /// A directory that cannot be listed counts as not empty, so the allocator skips it instead of
    /// reusing it.
    /// </summary>
    private static bool IsDirectoryEmpty(string path)
    {
        try
        {
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns an empty list when the unlock state cannot be read, so the init line still
    /// serializes.
    /// </summary>
    private static List<string> GetUnlockedEpochs(RunState runState)
    {
        try
        {
            var state = runState.UnlockState.ToSerializable();
            return state.UnlockedEpochs;
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Writes a complete map block at once rather than accumulating one. Pending event and reward
    /// blocks are flushed first, keeping their earlier indices, so their files exist before this
    /// one. The block holds a header, a player snapshot, the chosen node and a block_end line whose
    /// hash covers every line before it.
    /// </summary>
    private static void RecordMapSelection(MapCoord coord)
    {
        // Flush any pending blocks before starting new one
        FlushEventBlock();
        FlushRewardBlock();
        _blockIndex++;
        // D3 pads the index, so 7 becomes block_007_map.jsonl and file names sort in block order
        // up to 999.
        var path = Path.Combine(_runDir, $"block_{_blockIndex:D3}_map.jsonl");
        using var writer = new StreamWriter(path);
        var header = new { type = "header", run_hash = _runHash, block_index = _blockIndex, block_type = "map" };
        writer.WriteLine(JsonSerializer.Serialize(header, SnapshotSerializer.Compact));
        // Write player state snapshot (HP/Gold/Deck/Relics) at block start
        var player = GetCurrentPlayer();
        if (player != null)
        {
            var initSnapshot = new { type = "init", state = CapturePlayerState(player) };
            writer.WriteLine(JsonSerializer.Serialize(initSnapshot, SnapshotSerializer.Compact));
        }
        // The node type stays "unknown" when there is no map or the lookup throws; the selection
        // is still written.
        string nodeType = "unknown";
        try
        {
            var runState = GetRunState();
            var map = runState?.Map;
            if (map != null)
            {
                var point = map.GetPoint(coord);
                nodeType = point.PointType.ToString();
            }
        }
        catch { }
        var action = new { type = "select_map_node", col = coord.col, row = coord.row, map_node_type = nodeType };
        writer.WriteLine(JsonSerializer.Serialize(action, SnapshotSerializer.Compact));
        // Compute block_hash from the file content so far
        writer.Flush();
        var bytes = File.ReadAllBytes(path);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(bytes);
        // Same truncation as the run hash, 16 hex characters from the first 8 bytes; anyone
        // checking it must hash the file without its final block_end line.
        var blockHash = BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        // Write block end with hash
        var end = new { type = "block_end", block_hash = blockHash };
        writer.WriteLine(JsonSerializer.Serialize(end, SnapshotSerializer.Compact));
        writer.Flush(); writer.Close();
        RecordingConfig.Log($"[RunRecorder] Map block {_blockIndex}: ({coord.col},{coord.row}) {nodeType}");
        RecordingConfig.OnRunBlockWritten(path);
    }

    /// <summary>Starts a combat block. Returns block index for tracking.</summary>
    public static int StartCombatBlock()
    {
        // Only reserves the next index; no file is written until FinishCombatBlock runs. When no
        // run is recording it returns -1, which FinishCombatBlock rejects, so the pair then does
        // nothing.
        if (!_isRecording) return -1;
        _blockIndex++;
        return _blockIndex;
    }

    /// <summary>Links the combat trace file into the run directory.</summary>
    public static void FinishCombatBlock(int blockIndex, string tracePath)
    {
        if (!_isRecording || _runDir == null || blockIndex < 0) return;
        try
        {
            var filename = $"block_{blockIndex:D3}_combat.jsonl";
            var dest = Path.Combine(_runDir, filename);
            // Copy trace file content into run dir with standardized name
            File.Copy(tracePath, dest, overwrite: true);
            RecordingConfig.Log($"[RunRecorder] Combat block {blockIndex}: {Path.GetFileName(tracePath)}");
            RecordingConfig.OnRunBlockWritten(dest);
        }
        catch (Exception ex) { RecordingConfig.Log("[RunRecorder] FinishCombatBlock error: " + ex.Message); }
    }

    // ── Event block accumulation ──────────────────────────

    /// <summary>Record a proceed/continue action (shop exit, rest leave, etc.)</summary>
    public static void RecordProceed()
    {
        if (!_isRecording || _runDir == null) return;
        try
        {
            // An open reward block is flushed first, so its file and lower index come before this
            // proceed block.
            FlushRewardBlock();
            _blockIndex++;
            var path = Path.Combine(_runDir, $"block_{_blockIndex:D3}_proceed.jsonl");
            using (var writer = new StreamWriter(path))
            {
                var header = new { type = "header", run_hash = _runHash, block_index = _blockIndex, block_type = "proceed" };
                writer.WriteLine(JsonSerializer.Serialize(header, SnapshotSerializer.Compact));
                var player = GetCurrentPlayer();
                var runState = GetRunState();
                if (player != null)
                {
                    var initSnapshot = new { type = "init", state = CapturePlayerState(player) };
                    writer.WriteLine(JsonSerializer.Serialize(initSnapshot, SnapshotSerializer.Compact));
                }
                // next_act is one past the current act index; with no run state it is 1.
                var action = new { type = "proceed", next_act = (runState?.CurrentActIndex ?? 0) + 1 };
                writer.WriteLine(JsonSerializer.Serialize(action, SnapshotSerializer.Compact));
                writer.WriteLine(JsonSerializer.Serialize(new { type = "block_end" }, SnapshotSerializer.Compact));
                RecordingConfig.Log($"[RunRecorder] Proceed block {_blockIndex}");
            }
        }
        catch (Exception ex) { RecordingConfig.Log("[RunRecorder] Proceed error: " + ex.Message); }
    }

    private static void EndRun()
    {
        // The end block is written before _runDir is cleared, because writing it flushes pending
        // blocks into that directory. Afterwards every field returns to its idle value, so a later
        // Launch starts clean.
        var endPath = EnsureEndRunBlockWritten();
        RecordingConfig.OnRunCompleted(endPath);
        _isRecording = false;
        ResetTransientSurfaceState();
        _runDir = null;
        _blockIndex = 0;
        _endRunWritten = false;
        _endRunBlockPath = null;
    }

    /// <summary>
    /// Cache for the end block: EnsureEndRunBlockWritten writes it once per run, and later calls
    /// return the same path without rewriting it.
    /// </summary>
    private static bool _endRunWritten = false;
    private static string _endRunBlockPath;

    /// <summary>
    /// Drops all in-memory event, reward and pending-selection state without writing any of it, so
    /// callers that need the data flush first. The block type becomes "" here but "rewards" after a
    /// flush; EnsureRewardBlock overwrites either one when it opens a block.
    /// </summary>
    private static void ResetTransientSurfaceState()
    {
        _currentEventId = null;
        _currentEventBlockIndex = -1;
        _eventChoices.Clear();
        _rewardBlockIndex = -1;
        _rewardBlockType = "";
        _rewardActions.Clear();
        _currentRewardsList = null;
        _pendingCardOffer = null;
        _pendingCardOfferSelectionRecorded = false;
        _pendingSelectionOptions = null;
    }

    private static string EnsureEndRunBlockWritten()
    {
        if (_endRunWritten && !string.IsNullOrEmpty(_endRunBlockPath))
            return _endRunBlockPath;

        // Pending blocks are flushed first, so their files exist before the end block and their
        // indices fall within total_blocks.
        FlushEventBlock(); FlushRewardBlock();
        var player = GetCurrentPlayer();
        var runState = GetRunState();
        var path = Path.Combine(_runDir, "end_run_block.jsonl");
        using var writer = new StreamWriter(path);
        // An abandoned run is "abandoned"; otherwise "won" only means the local creature exists and
        // is alive at cleanup; a missing player is recorded as "lost".
        string result = RunManager.Instance.IsAbandoned ? "abandoned" : player?.Creature != null && !player.Creature.IsDead ? "won" : "lost";
        var end = new
        {
            type = "header",
            run_hash = _runHash,
            result,
            total_blocks = _blockIndex,
            hp = player?.Creature?.CurrentHp ?? 0,
            max_hp = player?.Creature?.MaxHp ?? 0,
            gold = player?.Gold ?? 0,
            floor = runState?.TotalFloor ?? 0,
            act = runState?.CurrentActIndex ?? 0,
        };
        writer.WriteLine(JsonSerializer.Serialize(end, SnapshotSerializer.Compact));
        writer.Flush(); writer.Close();
        _endRunWritten = true;
        _endRunBlockPath = path;
        RecordingConfig.Log($"[RunRecorder] Run ended: {result} floor={runState?.TotalFloor} blocks={_blockIndex}");
        return path;
    }

    // ── State helpers ─────────────────────────────────────

    private static MegaCrit.Sts2.Core.Entities.Players.Player GetCurrentPlayer()
    {
        // Returns null instead of throwing when the state or the player cannot be read; block
        // writers then leave out the init snapshot line.
        try
        {
            var state = GetRunState();
            if (state == null) return null;
            // The local player, as at StartRun.
            return LocalContext.GetMe(state);
        }
        catch { return null; }
    }

    private static RunState GetRunState()
    {
        try
        {
            // RunManager's State property is read through reflection, public or not. Any failure,
            // or a value that is not a RunState, yields null, which callers treat as no run.
            var prop = typeof(RunManager).GetProperty("State", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return prop?.GetValue(RunManager.Instance) as RunState;
        }
        catch { return null; }
    }

    private static string GetGameVersion()
    {
        // Empty string when the release info is missing or reading it throws.
        try { return ReleaseInfoManager.Instance.ReleaseInfo?.Version ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Card ids of the card reward clicked last. It is not null while that reward's pick is
    /// pending, and it is cleared when the deck path handles the pick or when the reward block is
    /// flushed.
    /// </summary>
    private static List<string> _pendingCardOffer;
    /// <summary>
    /// The clicked CardReward itself. It is compared by reference to suppress repeat clicks, and
    /// removed from _currentRewardsList once a card is picked.
    /// </summary>
    private static Reward _pendingCardReward;
    /// <summary>
    /// Set when the selection screen has recorded the pick; it tells the deck addition that follows
    /// to clear the offer without writing a second select_cards.
    /// </summary>
    private static bool _pendingCardOfferSelectionRecorded;
    /// <summary>
    /// Options of the latest deck selection screen or combat hand selection; they turn selected
    /// cards back into positions on that prompt.
    /// </summary>
    private static List<CardModel> _pendingSelectionOptions;
    /// <summary>
    /// Copy of the rewards on the current rewards screen. Clicks resolve to positions in it, and
    /// entries are removed as rewards leave the screen, so positions match what the player sees.
    /// </summary>
    private static System.Collections.IList _currentRewardsList;

    /// <summary>
    /// Builds the player snapshot used by every block after the start block. Run-level fields fall
    /// back to 0 or null when there is no run state, and position stays null when there is no
    /// current map coordinate or reading it throws.
    /// </summary>
    private static object CapturePlayerState(MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        var runState = GetRunState();
        object position = null;
        try
        {
            if (runState?.CurrentMapCoord is MapCoord coord)
                position = new { col = coord.col, row = coord.row };
        }
        catch { }

        return new
        {
            hp = player.Creature?.CurrentHp ?? 0,
            max_hp = player.Creature?.MaxHp ?? 0,
            gold = player.Gold,
            cards = player.Deck?.Cards?.Select(c => new
            {
                id = c.Id.Entry, type = c.Type.ToString(),
                name = c.GetType().Name, is_upgraded = c.IsUpgraded
            })?.ToArray(),
            relics = player.Relics.Select(r => new
            {
                id = r.Id.Entry, amount = r.DisplayAmount,
                name = r.GetType().Name
            }).ToArray(),
            potions = player.PotionSlots
                .Select((p, i) => p != null ? new
                {
                    id = p.Id.Entry, slot = i,
                    name = p.GetType().Name
                } : null)
                .Where(p => p != null)
                .ToArray(),
            potion_slots = player.PotionSlots.Count,
            floor = runState?.TotalFloor ?? 0,
            act = runState?.CurrentActIndex ?? 0,
            position,
            room_type = runState?.CurrentRoom?.GetType().Name,
        };
    }

    /// <summary>
    /// Reads the console's private field through reflection; returns null when the field is absent.
    /// </summary>
    private static DevConsole GetDevConsoleFromNode(NDevConsole node)
    {
        var field = typeof(NDevConsole).GetField("_devConsole", BindingFlags.Instance | BindingFlags.NonPublic);
        return field?.GetValue(node) as DevConsole;
    }

    /// <summary>
    /// Reads the text of the console's private input line; returns null when the field or the
    /// control is missing.
    /// </summary>
    private static string GetConsoleInputBufferText(NDevConsole node)
    {
        var field = typeof(NDevConsole).GetField("_inputBuffer", BindingFlags.Instance | BindingFlags.NonPublic);
        var inputBuffer = field?.GetValue(node) as Godot.LineEdit;
        return inputBuffer?.Text;
    }

    /// <summary>
    /// Decides whether a command typed locally is recorded from ProcessCommand. In single player
    /// every non-blank command is. In multiplayer a command is skipped only when the registry marks
    /// it as networked and a local player exists, leaving it to the ProcessNetCommand check; an
    /// unknown command, a missing console or registry, or no local player all record it here.
    /// </summary>
    private static bool ShouldRecordDirectConsoleCommand(DevConsole devConsole, string inputValue)
    {
        if (!_isRecording || string.IsNullOrWhiteSpace(inputValue))
            return false;

        if (RunManager.Instance.IsSinglePlayerOrFakeMultiplayer)
            return true;

        var args = inputValue.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
            return false;

        if (devConsole == null)
            return true;

        var commandsField = typeof(DevConsole).GetField("_commands", BindingFlags.Instance | BindingFlags.NonPublic);
        if (commandsField?.GetValue(devConsole) is not System.Collections.IDictionary commands)
            return true;

        // The lookup uses the lowercased first word; the non-generic dictionary indexer returns
        // null for a missing key, which counts as an unknown command.
        var commandName = args[0].ToLowerInvariant();
        var command = commands[commandName];
        if (command == null)
            return true;

        // A command type without an IsNetworked property reads as not networked, so it is recorded
        // here.
        bool? isNetworked = command.GetType().GetProperty("IsNetworked")?.GetValue(command) as bool?;
        var localPlayer = LocalContext.GetMe(RunManager.Instance.DebugOnlyGetState());
        return !isNetworked.GetValueOrDefault() || localPlayer == null;
    }

    /// <summary>
    /// Records a networked command only in real multiplayer, and only when it comes from the local
    /// player as matched by NetId; in single player the direct path already records it.
    /// </summary>
    private static bool ShouldRecordNetworkConsoleCommand(MegaCrit.Sts2.Core.Entities.Players.Player player, string inputValue)
    {
        if (!_isRecording || string.IsNullOrWhiteSpace(inputValue))
            return false;

        if (RunManager.Instance.IsSinglePlayerOrFakeMultiplayer)
            return false;

        var localPlayer = LocalContext.GetMe(RunManager.Instance.DebugOnlyGetState());
        return player != null && localPlayer != null && player.NetId == localPlayer.NetId;
    }

    [HarmonyPatch(typeof(RunManager), "Launch")]
    public static class PatchRunLaunch
    {
        /// <summary>
        /// A postfix, so the RunState returned by Launch is available; any error is logged and the
        /// game continues.
        /// </summary>
        public static void Postfix(RunState __result)
        {
            if (__result == null) return;
            // Replays are not recorded; recording them would produce nested recordings.
            if (RecordingConfig.IsReplay) return;
            try { StartRun(__result); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] Launch error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(RunManager), "EnterMapCoord")]
    public static class PatchEnterMapCoord
    {
        /// <summary>
        /// Runs before the game enters the node, so the map block and the flush of pending blocks
        /// happen before any action of the new room arrives.
        /// </summary>
        public static void Prefix(MapCoord coord)
        {
            if (!_isRecording || _runDir == null) return;
            try { RecordMapSelection(coord); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] MapCoord error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(RunManager), "ProceedFromTerminalRewardsScreen")]
    public static class PatchProceed
    {
        public static void Prefix()
        {
            RecordProceed();
        }
    }

    [HarmonyPatch(typeof(RunManager), "CleanUp")]
    public static class PatchRunEnd
    {
        /// <summary>
        /// Runs before CleanUp, so the player and run state are still readable when the end block
        /// is written.
        /// </summary>
        public static void Prefix()
        {
            if (!_isRecording || _runDir == null) return;
            try { EndRun(); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] EndRun error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(NDevConsole), nameof(NDevConsole.ProcessCommand))]
    public static class PatchNDevConsoleProcessCommand
    {
        public static void Prefix(NDevConsole __instance)
        {
            // The direct path trims the buffer text here; the net path trims the text it is
            // passed.
            var inputValue = GetConsoleInputBufferText(__instance)?.Trim();
            var devConsole = GetDevConsoleFromNode(__instance);
            if (!ShouldRecordDirectConsoleCommand(devConsole, inputValue))
                return;

            try { RecordDebugCommand(inputValue); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] NDevConsole.ProcessCommand error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(NDevConsole), nameof(NDevConsole.ProcessNetCommand))]
    public static class PatchNDevConsoleProcessNetCommand
    {
        public static void Prefix(MegaCrit.Sts2.Core.Entities.Players.Player player, string inputValue)
        {
            if (!ShouldRecordNetworkConsoleCommand(player, inputValue))
                return;

            try { RecordDebugCommand(inputValue.Trim()); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] NDevConsole.ProcessNetCommand error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(EventOption), "Chosen")]
    public static class PatchEventOptionChosen
    {
        public static void Prefix(EventOption __instance)
        {
            if (!_isRecording || _runDir == null) return;
            try { RecordEventChoice(__instance); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] EventOption error: " + ex.Message); }
        }
    }

    private static string _currentEventId;

    /// <summary>
    /// Appends an event choice, opening an event block when none is open, so consecutive choices of
    /// one event share a block; an open reward block is flushed first. The event and option are
    /// found through reflection on the event synchronizer. An option not found by reference in
    /// CurrentOptions gets index -1, and an unreadable event gets "unknown".
    /// </summary>
    private static void RecordEventChoice(EventOption option)
    {
        if (_rewardBlockIndex >= 0)
        {
            FlushRewardBlock();
        }
        string eventId = "unknown";
        int optionIndex = -1;
        try
        {
            var synchronizer = RunManager.Instance.GetType().GetProperty("EventSynchronizer", BindingFlags.Instance | BindingFlags.Public)?.GetValue(RunManager.Instance);
            var getLocal = synchronizer?.GetType().GetMethod("GetLocalEvent");
            var eventModel = getLocal?.Invoke(synchronizer, null);
            if (eventModel != null)
            {
                var idProp = eventModel.GetType().GetProperty("Id");
                var id = idProp?.GetValue(eventModel);
                // The id entry is preferred; when the Id is missing or of another type, the
                // model's class name is used.
                eventId = (id as MegaCrit.Sts2.Core.Models.ModelId)?.Entry ?? eventModel.GetType().Name;
                var optionsProp = eventModel.GetType().GetProperty("CurrentOptions");
                var options = optionsProp?.GetValue(eventModel) as System.Collections.IList;
                if (options != null)
                    for (int i = 0; i < options.Count; i++)
                        if (options[i] == option) { optionIndex = i; break; }
            }
        }
        catch { }

        if (_currentEventBlockIndex < 0)
        {
            _blockIndex++;
            _currentEventBlockIndex = _blockIndex;
            // The event id is fixed when the block opens, and later choices in the same block keep
            // it.
            _currentEventId = eventId;
            _eventChoices.Clear();
        }

        _eventChoices.Add(new { type = "choose_option",
            option_index = optionIndex, text_key = option.TextKey ?? "", is_proceed = option.IsProceed });
        RecordingConfig.Log($"[RunRecorder] Event {eventId} option {optionIndex}: {option.TextKey}");
    }

    /// <summary>
    /// A bundle pick goes to the open reward block if there is one, otherwise to the event choice
    /// list.
    /// </summary>
    public static void RecordBundleSelection(int bundleIndex, string[] cardIds)
    {
        if (!_isRecording) return;
        var action = new { type = "select_bundle", bundle_index = bundleIndex, card_ids = cardIds };
        if (_rewardBlockIndex >= 0)
            _rewardActions.Add(action);
        else
            _eventChoices.Add(action);
        RecordingConfig.Log($"[RunRecorder] Bundle selection: index={bundleIndex} cards=[{string.Join(",", cardIds)}]");
    }

    // ── CrystalSphere minigame recording ──────────────────

    public static void RecordCrystalSphereClick(int x, int y, string tool)
    {
        if (!_isRecording || _runDir == null) return;
        // Crystal sphere clicks count only inside an open event block; without one they are logged
        // and dropped, and tool changes below follow the same rule.
        if (_currentEventBlockIndex < 0)
        {
            RecordingConfig.Log("[RunRecorder] CrystalSphere click with no active event block");
            return;
        }
        _eventChoices.Add(new { type = "crystal_sphere_click", x, y, tool });
        RecordingConfig.Log($"[RunRecorder] CrystalSphere: click ({x},{y}) tool={tool}");
    }

    public static void RecordCrystalSphereTool(string tool)
    {
        if (!_isRecording || _runDir == null) return;
        if (_currentEventBlockIndex < 0)
        {
            RecordingConfig.Log("[RunRecorder] CrystalSphere tool change with no active event block");
            return;
        }
        _eventChoices.Add(new { type = "crystal_sphere_set_tool", tool });
        RecordingConfig.Log($"[RunRecorder] CrystalSphere: tool={tool}");
    }

    public static void RecordDebugCommand(string command)
    {
        if (!_isRecording) return;
        // During a fight the command goes to the combat trace; otherwise it goes to the open
        // reward block, or to a new "debug" block when none is open.
        if (TraceRecorder.IsRecording && TraceRecorder.IsInFight)
        {
            TraceRecorder.RecordAction(new { type = "debug_command", command });
            RecordingConfig.Log("[RunRecorder] DebugCommand (combat): " + command);
        }
        else
        {
            if (_runDir == null) return;
            EnsureRewardBlock("debug");
            _rewardActions.Add(new { type = "debug_command", command });
            RecordingConfig.Log("[RunRecorder] DebugCommand: " + command);
        }
    }

    /// <summary>
    /// These two hooks are applied by hand, each in its own try, so a missing or failing method
    /// skips only that hook. OnTreasureOpen and OnTreasurePickRelic must stay public and static for
    /// the reflection lookup to find them.
    /// </summary>
    public static void ApplyTreasurePatches(Harmony harmony)
    {
        try
        {
            var treasureDoNormalRewards = typeof(TreasureRoom).GetMethod("DoNormalRewards");
            if (treasureDoNormalRewards != null)
            {
                var prefix = typeof(RunRecorder).GetMethod(nameof(OnTreasureOpen), BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(treasureDoNormalRewards, prefix: new HarmonyMethod(prefix));
                RecordingConfig.Log("[RunRecorder] Patched TreasureRoom.DoNormalRewards");
            }
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[RunRecorder] TreasureOpen patch failed: " + ex.Message);
        }

        try
        {
            var pickRelic = typeof(TreasureRoomRelicSynchronizer).GetMethod("PickRelicLocally");
            if (pickRelic != null)
            {
                var prefix = typeof(RunRecorder).GetMethod(nameof(OnTreasurePickRelic), BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(pickRelic, prefix: new HarmonyMethod(prefix));
                RecordingConfig.Log("[RunRecorder] Patched TreasureRoomRelicSynchronizer.PickRelicLocally");
            }
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[RunRecorder] TreasurePickRelic patch failed: " + ex.Message);
        }
    }

    public static void OnTreasureOpen()
    {
        if (!_isRecording || _runDir == null) return;
        try
        {
            EnsureRewardBlock("treasure");
            _rewardActions.Add(new { type = "open_chest" });
            RecordingConfig.Log("[RunRecorder] Treasure: open_chest");
        }
        catch (Exception ex) { RecordingConfig.Log("[RunRecorder] TreasureOpen error: " + ex.Message); }
    }

    public static void OnTreasurePickRelic(int? index)
    {
        if (!_isRecording || _runDir == null) return;
        try
        {
            EnsureRewardBlock("treasure");
            // A null index means the relic was skipped, recorded as skip_relic.
            if (index.HasValue)
            {
                _rewardActions.Add(new { type = "take_relic", index = index.Value });
                RecordingConfig.Log($"[RunRecorder] Treasure: take_relic index={index.Value}");
            }
            else
            {
                _rewardActions.Add(new { type = "skip_relic" });
                RecordingConfig.Log("[RunRecorder] Treasure: skip_relic");
            }
        }
        catch (Exception ex) { RecordingConfig.Log("[RunRecorder] TreasurePickRelic error: " + ex.Message); }
    }

    /// <summary>
    /// Turns a synced player choice into a select_cards action. Plain CardSelection results give
    /// positions straight from AsIndexes, with negative ones dropped. The other kinds give card
    /// models, whose ids are kept along with deck indices for deck selections. When no positions
    /// arrive they are derived from the pending prompt options, and the action then goes to the
    /// combat trace, the open event block or a reward block typed by room.
    /// </summary>
    private static void RecordCardSelection(
        MegaCrit.Sts2.Core.Entities.Players.Player player,
        uint choiceId,
        PlayerChoiceResult result)
    {
        var cards = new List<CardModel>();
        var ids = new List<string>();
        var indices = new List<int>();
        var deckIndices = new List<int>();
        try
        {
            if (result.ChoiceType == PlayerChoiceType.CardSelection)
            {
                var rawIndexes = result.AsIndexes();
                indices = rawIndexes?.Where(index => index >= 0).ToList() ?? new List<int>();
            }

            // CardSelection itself and any unlisted type yield no cards, so such results carry no
            // card ids.
            cards = result.ChoiceType switch
            {
                PlayerChoiceType.CanonicalCardSelection => result.AsCanonicalCards().ToList(),
                PlayerChoiceType.CombatCardSelection => result.AsCombatCards().ToList(),
                PlayerChoiceType.DeckCardSelection => result.AsDeckCards().ToList(),
                PlayerChoiceType.MutableCardSelection => result.AsMutableCards().ToList(),
                _ => new List<CardModel>(),
            };

            if (result.ChoiceType != PlayerChoiceType.CardSelection)
            {
                foreach (var card in cards)
                {
                    var id = card.Id.Entry;
                    if (!string.IsNullOrEmpty(id))
                        ids.Add(id);

                    if (result.ChoiceType == PlayerChoiceType.DeckCardSelection)
                    {
                        try
                        {
                            // A card whose deck index cannot be read is logged and skipped, so
                            // deck_indices can be shorter than card_ids.
                            deckIndices.Add((int)NetDeckCard.FromModel(card).DeckIndex);
                        }
                        catch (Exception ex)
                        {
                            RecordingConfig.Log("[RunRecorder] Deck selection index error for " + id + ": " + ex.Message);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[RunRecorder] CardSelection decode error: " + ex.Message);
        }

        // When no indexes came with the choice, synthesize them
        // from the currently pending selection screen options. This keeps capture and replay local
        // to the same prompt/screen and avoids deck-global index mismatches.
        if (indices.Count == 0 && cards.Count > 0 && _pendingSelectionOptions != null)
        {
            // Positions are added only when every selected card resolves; a partial match adds
            // none.
            var selectedPromptIndices = ResolveSelectedPromptIndices(_pendingSelectionOptions, cards, deckIndices);
            if (selectedPromptIndices.Count > 0)
                indices.AddRange(selectedPromptIndices);
        }

        var choiceType = result.ChoiceType.ToString();
        object evt = new
        {
            type = "select_cards",
            choice_id = choiceId,
            choice_type = choiceType,
            card_ids = ids.ToArray(),
            indices = indices.ToArray(),
            deck_indices = deckIndices.ToArray(),
        };
        // Only combat selections made during a fight go to the trace. Any other selection goes to
        // the event list while an event block is open, and to a reward block otherwise.
        if (result.ChoiceType == PlayerChoiceType.CombatCardSelection && TraceRecorder.IsInFight)
        {
            TraceRecorder.RecordAction(evt);
        }
        else if (_currentEventBlockIndex >= 0 && _rewardBlockIndex < 0)
        {
            _eventChoices.Add(evt);
        }
        else
        {
            // The block type follows the room, combat_rewards in a combat room and event_rewards
            // elsewhere, and applies only when no reward block is open yet.
            var isCombatRewards = GetRunState()?.CurrentRoom is CombatRoom;
            var rewardBlockType = isCombatRewards ? "combat_rewards" : "event_rewards";
            EnsureRewardBlock(rewardBlockType);
            _rewardActions.Add(evt);
        }

        RecordingConfig.Log($"[RunRecorder] CardSelection: choiceId={choiceId} type={choiceType} " +
            $"indices=[{string.Join(",", indices)}] cards=[{string.Join(",", ids)}]");
        // Pending options are cleared only after a combat selection; other selections leave them
        // until the next prompt replaces them.
        if (result.ChoiceType == PlayerChoiceType.CombatCardSelection)
            _pendingSelectionOptions = null;
    }

    /// <summary>
    /// Maps each selected card to a position in options by trying, in order, reference equality,
    /// the deck index at the same position in selectedDeckIndices, then the card id. Each matched
    /// option is removed, so equal cards get distinct positions: options Strike, Strike, Defend
    /// with two Strikes matched by id give 0 and 1. If any card fails to match, the whole result is
    /// empty.
    /// </summary>
    private static List<int> ResolveSelectedPromptIndices(
        IReadOnlyList<CardModel> options,
        IReadOnlyList<CardModel> selectedCards,
        IReadOnlyList<int> selectedDeckIndices)
    {
        // Pairing each card with its original position keeps that position valid after earlier
        // matches are removed from the list.
        var remaining = options
            .Select((card, index) => new { card, index })
            .ToList();

        var resolved = new List<int>();
        for (int selectedIndex = 0; selectedIndex < selectedCards.Count; selectedIndex++)
        {
            var selected = selectedCards[selectedIndex];
            int match = remaining.FindIndex(x => ReferenceEquals(x.card, selected));
            if (match < 0 && selectedIndex < selectedDeckIndices.Count)
            {
                int wantedDeckIndex = selectedDeckIndices[selectedIndex];
                match = remaining.FindIndex(x =>
                {
                    try
                    {
                        var netCard = NetDeckCard.FromModel(x.card);
                        return (int)netCard.DeckIndex == wantedDeckIndex;
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            if (match < 0)
                match = remaining.FindIndex(x => x.card.Id.Entry == selected.Id.Entry);
            if (match < 0)
            {
                RecordingConfig.Log("[RunRecorder] Could not resolve prompt index for selected card " + selected.Id.Entry);
                return new List<int>();
            }
            resolved.Add(remaining[match].index);
            remaining.RemoveAt(match);
        }

        return resolved;
    }

    /// <summary>
    /// Records a selection from card models alone, without positions. Null cards and empty ids are
    /// dropped, and nothing is written when none remain; routing matches RecordCardSelection except
    /// that there is no combat trace branch.
    /// </summary>
    public static void RecordGenericCardSelection(MegaCrit.Sts2.Core.Entities.Players.Player player, IEnumerable<CardModel> cards)
    {
        if (!_isRecording || _runDir == null) return;
        try
        {
            var ids = cards
                .Where(c => c != null)
                .Select(c => c.Id.Entry)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToArray();
            if (ids.Length == 0) return;

            var evt = new { type = "select_card", card_ids = ids };
            if (_currentEventBlockIndex >= 0 && _rewardBlockIndex < 0)
            {
                _eventChoices.Add(evt);
            }
            else
            {
                var isCombatRewards = GetRunState()?.CurrentRoom is CombatRoom;
                var rewardBlockType = isCombatRewards ? "combat_rewards" : "event_rewards";
                EnsureRewardBlock(rewardBlockType);
                _rewardActions.Add(evt);
            }
            RecordingConfig.Log("[RunRecorder] GenericCardSelection: cards=[" + string.Join(",", ids) + "]");
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[RunRecorder] GenericCardSelection error: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the open event block and closes it, doing nothing when no block is open or there is
    /// no directory. The snapshot is taken when the flush runs, which is after the block's choices
    /// were made.
    /// </summary>
    private static void FlushEventBlock()
    {
        if (_currentEventBlockIndex < 0 || _runDir == null) return;
        var path = Path.Combine(_runDir, $"block_{_currentEventBlockIndex:D3}_event.jsonl");
        using var writer = new StreamWriter(path);
        var header = new { type = "header", run_hash = _runHash,
            block_index = _currentEventBlockIndex, block_type = "event", event_id = _currentEventId };
        writer.WriteLine(JsonSerializer.Serialize(header, SnapshotSerializer.Compact));
        // Write player state snapshot before events so full_play can reconstruct shop/rest state
        var player = GetCurrentPlayer();
        if (player != null)
        {
            var initSnapshot = new { type = "init", state = CapturePlayerState(player) };
            writer.WriteLine(JsonSerializer.Serialize(initSnapshot, SnapshotSerializer.Compact));
        }
        foreach (var choice in _eventChoices)
            writer.WriteLine(JsonSerializer.Serialize(choice, SnapshotSerializer.Compact));
        writer.WriteLine(JsonSerializer.Serialize(new { type = "block_end" }, SnapshotSerializer.Compact));
        writer.Flush(); writer.Close();
        RecordingConfig.Log($"[RunRecorder] Event block {_currentEventBlockIndex}: {_currentEventId} ({_eventChoices.Count} choices)");
        RecordingConfig.OnRunBlockWritten(path);
        // Reset last so that the log line and the file use the block's own values; the next choice
        // opens a new block.
        _currentEventBlockIndex = -1; _currentEventId = null; _eventChoices.Clear();
    }

    /// <summary>
    /// Writes the open reward block with the same layout as an event block, under the block's own
    /// type name. Closing it also drops a pending card offer, so a later deck addition records
    /// nothing for it.
    /// </summary>
    private static void FlushRewardBlock()
    {
        if (_rewardBlockIndex < 0 || _runDir == null) return;
        var path = Path.Combine(_runDir, $"block_{_rewardBlockIndex:D3}_{_rewardBlockType}.jsonl");
        using var writer = new StreamWriter(path);
        var header = new { type = "header", run_hash = _runHash, block_index = _rewardBlockIndex, block_type = _rewardBlockType };
        writer.WriteLine(JsonSerializer.Serialize(header, SnapshotSerializer.Compact));
        var player = GetCurrentPlayer();
        if (player != null)
        {
            var initSnapshot = new { type = "init", state = CapturePlayerState(player) };
            writer.WriteLine(JsonSerializer.Serialize(initSnapshot, SnapshotSerializer.Compact));
        }
        foreach (var action in _rewardActions)
            writer.WriteLine(JsonSerializer.Serialize(action, SnapshotSerializer.Compact));
        writer.WriteLine(JsonSerializer.Serialize(new { type = "block_end" }, SnapshotSerializer.Compact));
        writer.Flush(); writer.Close();
        RecordingConfig.Log($"[RunRecorder] {_rewardBlockType} block {_rewardBlockIndex}: {_rewardActions.Count} actions");
        RecordingConfig.OnRunBlockWritten(path);
        // The type falls back to "rewards" until EnsureRewardBlock sets the next one.
        _rewardBlockIndex = -1; _rewardBlockType = "rewards"; _rewardActions.Clear();
        _pendingCardOffer = null;
    }

    public static void SetPendingCardSelectionOptions(IEnumerable<CardModel> options)
    {
        try
        {
            // The options are copied, so later changes to the source collection do not alter them;
            // on failure, such as null options, the error is logged and the previous options stay.
            _pendingSelectionOptions = options.ToList();
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[RunRecorder] SetPendingCardSelectionOptions error: " + ex.Message);
        }
    }

    // ── Reward block accumulation ────────────────────────

    private static void EnsureRewardBlock(string blockType)
    {
        // Opening or reusing a reward block always closes an open event block first, so the two
        // are never open together; the block type is taken only when a new block opens.
        if (_currentEventBlockIndex >= 0) FlushEventBlock();
        if (_rewardBlockIndex < 0)
        {
            _blockIndex++;
            _rewardBlockIndex = _blockIndex;
            _rewardBlockType = blockType;
            _rewardActions.Clear();
        }
    }

    private static int ResolveRewardIndex(Reward reward)
    {
        // Finds the reward by reference in the tracked list. It returns -1 when there is no list
        // or the reward is not in it, and the button patch then skips the click.
        if (_currentRewardsList == null) return -1;
        for (int i = 0; i < _currentRewardsList.Count; i++)
        {
            if (_currentRewardsList[i] == reward) return i;
        }
        return -1;
    }

    private static string GetRewardBlockType()
    {
        var isCombatRewards = GetRunState()?.CurrentRoom is CombatRoom;
        return isCombatRewards ? "combat_rewards" : "event_rewards";
    }

    /// <summary>
    /// Records a click at rewardIndex, opening a reward block typed by room unless an override is
    /// given. A card reward becomes the pending offer, so its later card pick can be recorded with
    /// a position among the offered cards.
    /// </summary>
    public static void RecordRewardClick(Reward reward, int rewardIndex, string blockTypeOverride = null)
    {
        if (!_isRecording || _runDir == null) return;
        try
        {
            // While an offer is pending a second click on the same card reward is ignored, so
            // repeated clicks on it are not recorded twice.
            if (reward is CardReward && _pendingCardOffer != null && reward == _pendingCardReward)
            {
                RecordingConfig.Log("[RunRecorder] Reward: suppress duplicate CardReward click while card selection is pending");
                return;
            }

            EnsureRewardBlock(blockTypeOverride ?? GetRewardBlockType());
            var rewardType = reward.GetType().Name;
            _rewardActions.Add(new { type = "reward_click", index = rewardIndex, reward_type = rewardType });
            if (reward is CardReward cardReward)
            {
                // The offer keeps the order of the reward's cards, which later gives the pick's
                // index: with an offer of A, B, C, picking C yields index 2.
                _pendingCardOffer = cardReward.Cards.Select(c => c.Id.Entry).ToList();
                _pendingCardReward = cardReward;
                _pendingCardOfferSelectionRecorded = false;
                RecordingConfig.Log($"[RunRecorder] Reward: reward_click index={rewardIndex} type={rewardType} cards=[{string.Join(",", _pendingCardOffer)}]");
            }
            else
            {
                RecordingConfig.Log($"[RunRecorder] Reward: reward_click index={rewardIndex} type={rewardType}");
            }

            // The clicked reward is removed from the list so the indices of later clicks match the
            // shrunken screen, e.g. after clicking index 0 of three the old index 2 becomes 1. A card
            // reward stays on the screen until its card is picked, a potion reward while every slot
            // is full.
            var staysOnScreen = reward is CardReward || (reward is PotionReward && GetCurrentPlayer()?.PotionSlots.Contains(null) == false);
            if (!staysOnScreen && _currentRewardsList != null && rewardIndex >= 0 && rewardIndex < _currentRewardsList.Count)
                _currentRewardsList.RemoveAt(rewardIndex);
        }
        catch (Exception ex) { RecordingConfig.Log("[RunRecorder] RecordRewardClick error: " + ex.Message); }
    }

    /// <summary>
    /// Records leaving a non-terminal rewards screen, opening an event_rewards block when none is
    /// open; the tracked list is dropped because that screen is closing.
    /// </summary>
    public static void RecordLeaveRewards()
    {
        if (!_isRecording || _runDir == null) return;
        try
        {
            EnsureRewardBlock("event_rewards");
            _rewardActions.Add(new { type = "leave_rewards" });
            _currentRewardsList = null;
            RecordingConfig.Log("[RunRecorder] Reward: leave_rewards");
        }
        catch (Exception ex) { RecordingConfig.Log("[RunRecorder] RecordLeaveRewards error: " + ex.Message); }
    }

    /// <summary>
    /// Fires for every deck addition but acts only while a card offer is pending. If the screen
    /// already recorded the pick, the addition just clears the offer. Otherwise it records the pick
    /// itself, with index -1 when the card's id is not among the offered ids, and removes the card
    /// reward from the tracked list.
    /// </summary>
    private static void OnDeckCardAdded(CardModel card)
    {
        if (!_isRecording || _runDir == null || _pendingCardOffer == null) return;
        try
        {
            if (_pendingCardOfferSelectionRecorded)
            {
                _pendingCardOffer = null;
                _pendingCardOfferSelectionRecorded = false;
                return;
            }
            var cardId = card.Id.Entry;
            // IndexOf matches by id, so when two offered cards share an id the first position is
            // recorded.
            int choiceIdx = _pendingCardOffer.IndexOf(cardId);
            _rewardActions.Add(new {
                type = "select_cards", choice_type = "RewardCard",
                card_ids = new[] { cardId },
                indices = new[] { choiceIdx },
                deck_indices = Array.Empty<int>(),
                pile_options = _pendingCardOffer.ToArray()
            });
            RecordingConfig.Log($"[RunRecorder] Reward: select_cards {cardId} index={choiceIdx}");
            _currentRewardsList?.Remove(_pendingCardReward);
            _pendingCardOffer = null;
            _pendingCardOfferSelectionRecorded = false;
        }
        catch { }
    }

    /// <summary>
    /// Records a pick made on the card reward screen. Unlike the deck path it leaves the offer
    /// pending, so repeat clicks on the same reward are still suppressed, and it marks the pick as
    /// recorded so the deck addition that follows only clears the offer.
    /// </summary>
    private static void RecordPendingRewardCardSelection(CardModel card)
    {
        if (!_isRecording || _runDir == null || _pendingCardOffer == null || card == null) return;
        try
        {
            var cardId = card.Id.Entry;
            int choiceIdx = _pendingCardOffer.IndexOf(cardId);
            _rewardActions.Add(new {
                type = "select_cards", choice_type = "RewardCard",
                card_ids = new[] { cardId },
                indices = new[] { choiceIdx },
                deck_indices = Array.Empty<int>(),
                pile_options = _pendingCardOffer.ToArray()
            });
            _pendingCardOfferSelectionRecorded = true;
            _currentRewardsList?.Remove(_pendingCardReward);
            RecordingConfig.Log($"[RunRecorder] Reward(UI): select_cards {cardId} index={choiceIdx}");
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[RunRecorder] Reward(UI) selection error: " + ex.Message);
        }
    }

    [HarmonyPatch(typeof(NRewardsScreen), nameof(NRewardsScreen.SetRewards))]
    public static class PatchSetRewardsList
    {
        public static void Prefix(IEnumerable<Reward> rewards)
        {
            if (!_isRecording) return;
            try
            {
                // The rewards are copied when the screen receives them, so removals made by this
                // class never touch the game's own collection.
                _currentRewardsList = rewards.ToList();
            }
            catch (Exception ex)
            {
                RecordingConfig.Log("[RunRecorder] SetRewards list error: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(NRewardsScreen), nameof(NRewardsScreen.AfterOverlayClosed))]
    public static class PatchClearRewardsList
    {
        /// <summary>
        /// The list is dropped when the overlay closes, so clicks on a later screen are not
        /// resolved against stale rewards.
        /// </summary>
        public static void Prefix() => _currentRewardsList = null;
    }

    [HarmonyPatch(typeof(NRewardsScreen), nameof(NRewardsScreen.OnProceedButtonPressed))]
    public static class PatchLeaveRewardScreen
    {
        public static void Prefix(NRewardsScreen __instance)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                var isTerminalField = __instance.GetType().GetField("_isTerminal", BindingFlags.Instance | BindingFlags.NonPublic);
                // leave_rewards is written only when the private _isTerminal flag is false; a
                // missing field counts as non-terminal.
                bool isTerminal = isTerminalField != null && (bool)(isTerminalField.GetValue(__instance) ?? false);
                if (!isTerminal) RecordLeaveRewards();
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] LeaveRewards error: " + ex.Message); }
        }
    }

    // ── NDeckCardSelectScreen ─────────────────────────────

    [HarmonyPatch(typeof(NDeckCardSelectScreen), "Create")]
    public static class PatchDeckCardSelectScreenCreate
    {
        public static void Prefix(IReadOnlyList<CardModel> cards)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                // Stores the options before the screen is built, so a deck selection synced later
                // can be mapped to positions on this prompt.
                SetPendingCardSelectionOptions(cards);
                RecordingConfig.Log($"[RunRecorder] DeckCardSelectScreen.Create options={cards.Count}");
            }
            catch (Exception ex)
            {
                RecordingConfig.Log("[RunRecorder] DeckCardSelectScreen.Create error: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(NPlayerHand), nameof(NPlayerHand.SelectCards))]
    public static class PatchCombatHandSelectCards
    {
        public static void Prefix(NPlayerHand __instance, Func<CardModel, bool> filter)
        {
            // Collects, in holder order, the hand cards the selection accepts as the prompt
            // options, with a null filter accepting every card; outside a fight nothing is stored.
            if (!_isRecording || _runDir == null || !TraceRecorder.IsInFight)
                return;
            try
            {
                var options = new List<CardModel>();
                foreach (var child in __instance.CardHolderContainer.GetChildren())
                {
                    if (child is not NHandCardHolder holder)
                        continue;
                    var card = holder.CardNode?.Model;
                    if (card != null && (filter == null || filter(card)))
                        options.Add(card);
                }

                SetPendingCardSelectionOptions(options);
                RecordingConfig.Log($"[RunRecorder] Combat hand select options={options.Count}");
            }
            catch (Exception ex)
            {
                RecordingConfig.Log("[RunRecorder] Combat hand select options error: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(NRewardButton), nameof(NRewardButton.OnRelease))]
    public static class PatchRewardButtonRelease
    {
        public static void Prefix(NRewardButton __instance)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                var reward = __instance.Reward;
                if (reward == null) return;
                // Only rewards found in the tracked list are recorded, with their position in it;
                // the position is computed before RecordRewardClick shrinks the list.
                var rewardIdx = ResolveRewardIndex(reward);
                if (rewardIdx < 0) return;
                RecordRewardClick(reward, rewardIdx);
            }
            catch { }
        }
    }

    // ── CrystalSphere minigame patches ────────────────────

    [HarmonyPatch(typeof(CrystalSphereMinigame), nameof(CrystalSphereMinigame.SetTool))]
    public static class PatchCrystalSphereSetTool
    {
        public static void Prefix(CrystalSphereMinigame __instance, CrystalSphereMinigame.CrystalSphereToolType tool)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                // Setting the tool that is already in use records nothing.
                if (__instance.CrystalSphereTool == tool) return;
                RecordCrystalSphereTool(tool.ToString());
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] CrystalSphereTool error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(CrystalSphereMinigame), nameof(CrystalSphereMinigame.CellClicked))]
    public static class PatchCrystalSphereCellClicked
    {
        public static void Prefix(CrystalSphereMinigame __instance, CrystalSphereCell clickedCell)
        {
            if (!_isRecording || _runDir == null) return;
            // Each click stores the tool active at that moment along with the cell coordinates.
            try { RecordCrystalSphereClick(clickedCell.X, clickedCell.Y, __instance.CrystalSphereTool.ToString()); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] CrystalSphereClick error: " + ex.Message); }
        }
    }

    // ── NCardRewardSelectionScreen Patch ──────────────────

    [HarmonyPatch(typeof(NCardRewardSelectionScreen), nameof(NCardRewardSelectionScreen.SelectCard))]
    public static class PatchRewardCardScreenSelect
    {
        public static void Prefix(NCardHolder cardHolder)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                var card = cardHolder?.CardNode?.Model;
                // A null card or a missing pending offer makes the call a no-op.
                RecordPendingRewardCardSelection(card);
            }
            catch { }
        }
    }

    // ── Shop Patch ────────────────────────────────────────

    [HarmonyPatch(typeof(MegaCrit.Sts2.Core.Entities.Merchant.MerchantEntry), nameof(MegaCrit.Sts2.Core.Entities.Merchant.MerchantEntry.OnTryPurchaseWrapper))]
    public static class PatchShopPurchase
    {
        public static void Prefix(MegaCrit.Sts2.Core.Entities.Merchant.MerchantEntry __instance)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                // Records a shop click as a section plus a position. Card positions count
                // character cards first and then colorless ones, so with five character cards the
                // second colorless card is 6. An entry that is not found gets index -1, and
                // outside a merchant room the click is written as section "unknown".
                EnsureRewardBlock("shop");
                var room = GetRunState()?.CurrentRoom as MerchantRoom;
                var inventory = room?.Inventory;
                string section = "unknown";
                int index = -1;
                if (__instance is MerchantCardEntry cardEntry && inventory != null)
                {
                    section = "cards";
                    var allCards = inventory.CharacterCardEntries.Concat(inventory.ColorlessCardEntries).ToList();
                    index = allCards.IndexOf(cardEntry);
                }
                else if (__instance is MerchantPotionEntry potionEntry && inventory != null)
                {
                    section = "potions";
                    index = inventory.PotionEntries.ToList().IndexOf(potionEntry);
                }
                else if (__instance is MerchantRelicEntry relicEntry && inventory != null)
                {
                    section = "relics";
                    index = inventory.RelicEntries.ToList().IndexOf(relicEntry);
                }
                else if (__instance is MerchantCardRemovalEntry)
                {
                    // A removal click is recorded by PatchShopCardRemoval, whose override runs for
                    // every removal click, whether or not it calls this base method.
                    return;
                }
                RunRecorder._rewardActions.Add(new { type = "shop_click", section, index });
                RecordingConfig.Log($"[RunRecorder] Shop: shop_click section={section} index={index}");
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] Shop error: " + ex.Message); }
        }
    }

    // ── Shop Card Removal Patch ────────────────────────────

    [HarmonyPatch(typeof(MerchantCardRemovalEntry), nameof(MerchantCardRemovalEntry.OnTryPurchaseWrapper))]
    public static class PatchShopCardRemoval
    {
        public static void Prefix(MerchantCardRemovalEntry __instance)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                // Card removal clicks go into the same shop block as purchases, opening it if
                // needed.
                EnsureRewardBlock("shop");
                // Card removal has one slot, so its index is always 0; the base shop patch leaves
                // removal clicks to this one.
                RunRecorder._rewardActions.Add(new { type = "shop_click", section = "remove", index = 0 });
                RecordingConfig.Log("[RunRecorder] Shop: shop_click section=remove index=0");
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] Shop remove_card error: " + ex.Message); }
        }
    }

    // ── Rest Site Option Patch ──────────────────────────────

    [HarmonyPatch(typeof(RestSiteSynchronizer), "ChooseLocalOption")]
    public static class PatchRestSiteChoice
    {
        public static void Prefix(int index)
        {
            if (!_isRecording || _runDir == null) return;
            try
            {
                // The index is the one passed to the synchronizer. The option id is looked up in
                // the rest room and stays "unknown" when the index is out of range or the room
                // cannot be read.
                EnsureRewardBlock("rest");
                var optionId = "unknown";
                try
                {
                    var room = GetRunState()?.CurrentRoom as RestSiteRoom;
                    var options = room?.Options;
                    if (options != null && index >= 0 && index < options.Count)
                        optionId = options[index].OptionId;
                }
                catch { }
                RunRecorder._rewardActions.Add(new { type = "choose_rest_option", index, option_id = optionId });
                RecordingConfig.Log($"[RunRecorder] RestSite: option {index} ({optionId})");
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] RestSite error: " + ex.Message); }
        }
    }

    // ── Potion Use/Discard Patches ─────────────────────────

    [HarmonyPatch(typeof(PotionModel), nameof(PotionModel.EnqueueManualUse))]
    public static class PatchPotionUse
    {
        // The potion just used: the game's discard of it afterwards is part of the use.
        internal static PotionModel UsedPotion;

        public static void Prefix(PotionModel __instance)
        {
            // Potions used during combat are left to the combat trace; the slot is read before the
            // use is queued.
            if (!_isRecording || _runDir == null) return;
            // Combat usage is recorded by TraceRecorder
            if (CombatManager.Instance.IsInProgress) return;
            try
            {
                var potionIdx = __instance.Owner?.GetPotionSlotIndex(__instance) ?? -1;
                EnsureRewardBlock("potion_use");
                RunRecorder._rewardActions.Add(new { type = "use_potion", potion_id = __instance.Id.Entry, slot = potionIdx });
                // Marking the potion lets PatchPotionDiscard skip the discard that follows this
                // use, so one use is not also recorded as a discard.
                UsedPotion = __instance;
                RecordingConfig.Log($"[RunRecorder] Potion use (out of combat): {__instance.Id.Entry} slot={potionIdx}");
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] PotionUse error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(PotionModel), nameof(PotionModel.Discard))]
    public static class PatchPotionDiscard
    {
        public static void Prefix(PotionModel __instance)
        {
            if (!_isRecording || _runDir == null) return;
            if (CombatManager.Instance.IsInProgress) return;
            // The marker is cleared after a single match, so a later discard of a potion is
            // recorded normally.
            if (__instance == PatchPotionUse.UsedPotion) { PatchPotionUse.UsedPotion = null; return; }
            try
            {
                var owner = __instance.Owner;
                // When the owner cannot remove potions, the discard is not recorded.
                if (owner != null && !owner.CanRemovePotions) return;
                var potionIdx = __instance.Owner?.GetPotionSlotIndex(__instance) ?? -1;
                EnsureRewardBlock("potion_use");
                RunRecorder._rewardActions.Add(new { type = "discard_potion", potion_id = __instance.Id.Entry, slot = potionIdx });
                RecordingConfig.Log($"[RunRecorder] Potion discard: {__instance.Id.Entry} slot={potionIdx}");
            }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] PotionDiscard error: " + ex.Message); }
        }
    }

    // ── PlayerChoiceSynchronizer Patch ───────────────────

    [HarmonyPatch(typeof(PlayerChoiceSynchronizer), nameof(PlayerChoiceSynchronizer.SyncLocalChoice))]
    public static class PatchSyncLocalChoice
    {
        public static void Prefix(
            MegaCrit.Sts2.Core.Entities.Players.Player player,
            uint choiceId,
            PlayerChoiceResult result)
        {
            // A prefix, so the choice is recorded before it is synced; any error is logged and the
            // sync still runs.
            if (!_isRecording || _runDir == null) return;
            try { RecordCardSelection(player, choiceId, result); }
            catch (Exception ex) { RecordingConfig.Log("[RunRecorder] SyncLocalChoice error: " + ex.Message); }
        }
    }
}
