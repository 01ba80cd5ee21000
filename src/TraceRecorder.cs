/*
 * Records each combat as a JSON-lines trace file using Harmony patches on game methods, and
 * applies pending replay state before a fight is set up. A fight's file opens with a header line
 * that holds a hash of the init-state line below it. Action lines follow: card plays, potion uses
 * and discards, turn ends, card selections and lazily inserted turn_start markers. A final
 * combat_end line carries a hash of the action lines. The patches share static state (writer,
 * path, counters, round number, hasher), and all of them do nothing until StartRecording has run.
 * CloseFight then deletes the trace of an unfinished fight or uploads a finished one.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Debug;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace TraceCollector;

/// <summary>
/// Records Slay the Spire 2 combat traces via Harmony patches and prepares replay state.
/// </summary>
public static class TraceRecorder
{
    /// <summary>
    /// Gate checked by every patch; StartRecording sets it and nothing shown ever clears it.
    /// </summary>
    private static bool _isRecording;
    /// <summary>
    /// Non-null from the moment a fight's file is reopened for appending until CloseFight;
    /// IsInFight, WriteAction and GetStatusText all key off it.
    /// </summary>
    private static StreamWriter? _traceWriter;
    private static string? _currentTracePath;
    private static Harmony? _harmony;
    private static bool _patchesApplied;
    /// <summary>
    /// Counts fights in this recording session and is reset by StartRecording; it feeds the
    /// two-digit filename field and the header's FightNumber.
    /// </summary>
    private static int _fightCount;
    /// <summary>
    /// Per-fight count of lines written through WriteAction, including combat_end; _totalActions
    /// keeps counting across fights for the status text.
    /// </summary>
    private static int _actionCount;
    private static int _totalActions;
    /// <summary>
    /// Set just before combat_end is written; CloseFight keeps and uploads the file only when this
    /// is true.
    /// </summary>
    private static bool _fightCompleted;
    /// <summary>
    /// -1 differs from any real round number, so the first recorded action of a fight always writes
    /// a turn_start line first.
    /// </summary>
    private static int _lastRoundNumber = -1;
    /// <summary>
    /// SHA-256 over the UTF-8 JSON of each action line, without newlines, in write order; only the
    /// pre-combat start path creates it.
    /// </summary>
    private static System.Security.Cryptography.IncrementalHash? _traceHasher;
    /// <summary>
    /// Index returned by RunRecorder.StartCombatBlock, or -1 when the fight has no combat block to
    /// finish.
    /// </summary>
    private static int _currentCombatBlockIndex = -1;

    // Set by replay — consumed by PatchSetUpCombat to restore RNG before create_rng event
    internal static JsonElement? _pendingReplayRng;
    /// <summary>
    /// Expected to hold an "enemies" array whose entries carry "hp" and "maxHp"; the SetUpCombat
    /// prefix reads it once and then clears it.
    /// </summary>
    internal static JsonElement? _pendingReplayInitState;

    // Capture init state BEFORE CombatState constructor consumes RNG (create_rng)
    public static string? LastPreCombatInitJson { get; private set; }

    /// <summary>
    /// Starts a fight from the SetUpCombat prefix, before the combat constructor runs, and is the
    /// only start path that also opens a trace hash and a run combat block.
    /// </summary>
    private static void StartNewFightPreCombat(MegaCrit.Sts2.Core.Combat.CombatState combatState)
    {
        // Any fight still open is finalized first (deleted if unfinished) before the counters are
        // reset for the new one.
        CloseFight();
        RecordingConfig.OnFightStart();
        _fightCount++;
        _actionCount = 0;
        _fightCompleted = false;
        _lastRoundNumber = -1;

        var player = LocalContext.GetMe(combatState);
        // An early return leaves _traceWriter null, so every later patch writes nothing for this
        // fight, although _fightCount has already advanced.
        if (player == null) return;

        var initState = StateReader.CapturePreCombatState(combatState, player);
        if (initState == null) return;

        // Cache for later use (replay saves this as _init_XXX file)
        LastPreCombatInitJson = SnapshotSerializer.ToJson(initState);

        // Create trace file with init state
        Directory.CreateDirectory(RecordingConfig.TraceDir);
        // Next's upper bound is exclusive, so the suffix is 1000–9998; it separates files that
        // share the same second and fight number (for example fight 3 gives "_03_").
        int suffix = System.Random.Shared.Next(1000, 9999);
        _currentTracePath = Path.Combine(RecordingConfig.TraceDir,
            $"{GetSteamId()}__fight_{DateTime.Now:yyyyMMdd_HHmmss}_{_fightCount:D2}_{suffix}.jsonl");

        // The file is first written in overwrite mode and then closed, because the header needs a
        // hash of the init line that is only known after serialization.
        _traceWriter = new StreamWriter(_currentTracePath, false);

        var header = BuildHeader(initState, player, combatState);
        var initWrapper = JsonSerializer.Serialize(new { init = initState }, SnapshotSerializer.Compact);

        _traceWriter.WriteLine("{}"); // placeholder for header
        _traceWriter.WriteLine(initWrapper);
        _traceWriter.Flush();
        _traceWriter.Close();

        // Write header with computed hash
        var lines = File.ReadAllLines(_currentTracePath);
        // The hash covers the init line as read back, without its newline: the first 16 lowercase
        // hex characters of its SHA-256.
        header.FightHash = ComputeHash(lines[1]);
        lines[0] = JsonSerializer.Serialize(header, SnapshotSerializer.Compact);
        File.WriteAllLines(_currentTracePath, lines);

        // Reopen for appending
        _traceWriter = new StreamWriter(_currentTracePath, true);
        // Start incremental hash for actions (computed once, incrementally)
        _traceHasher = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The index is kept so CloseFight can hand this fight's file to RunRecorder once the fight
        // completes.
        _currentCombatBlockIndex = RunRecorder.StartCombatBlock();
    }

    /// <summary>
    /// Start path for recording that begins while a combat is already running: it captures the
    /// current state, not the pre-combat one. It creates no hasher and no combat block, so its
    /// combat_end line has a null TraceHash and RunRecorder never receives the file.
    /// </summary>
    private static void StartNewFight()
    {
        CloseFight();
        RecordingConfig.OnFightStart();
        _fightCount++;
        _actionCount = 0;
        _fightCompleted = false;
        _lastRoundNumber = -1;

        var state = StateReader.CaptureCurrentState(null);
        if (state == null) return;

        Directory.CreateDirectory(RecordingConfig.TraceDir);
        int suffix = System.Random.Shared.Next(1000, 9999);
        string filename =
            $"{GetSteamId()}__fight_{DateTime.Now:yyyyMMdd_HHmmss}_{_fightCount:D2}_{suffix}.jsonl";
        _currentTracePath = Path.Combine(RecordingConfig.TraceDir, filename);

        _traceWriter = new StreamWriter(_currentTracePath, false);

        // Get player for header info
        Player? player = null;
        MegaCrit.Sts2.Core.Combat.CombatState? combatState = null;
        try
        {
            var cm = CombatManager.Instance;
            // Reads CombatManager's private _state field by reflection; any failure leaves player
            // and combatState null, and the header then lacks run and encounter fields.
            var stateField = cm.GetType().GetField("_state",
                BindingFlags.Instance | BindingFlags.NonPublic);
            combatState = stateField?.GetValue(cm) as MegaCrit.Sts2.Core.Combat.CombatState;
            if (combatState != null)
                player = LocalContext.GetMe(combatState);
        }
        catch { }

        // Build the trace header
        var header = BuildHeader(state, player, combatState);

        // Write combat init state
        string initLine = JsonSerializer.Serialize(new { init = state }, SnapshotSerializer.Compact);

        _traceWriter.WriteLine("{}"); // Placeholder for header — overwrite with real one
        _traceWriter.WriteLine(initLine);
        _traceWriter.Flush();
        _traceWriter.Close();

        // Compute hash from init line and write actual header
        var lines = File.ReadAllLines(_currentTracePath);
        header.FightHash = ComputeHash(lines[1]);
        lines[0] = JsonSerializer.Serialize(header, SnapshotSerializer.Compact);
        File.WriteAllLines(_currentTracePath, lines);

        // Reopen for appending actions
        _traceWriter = new StreamWriter(_currentTracePath, true);
    }

    /// <summary>
    /// Builds the header from the snapshot's player and enemies, then fills each optional field
    /// inside its own try block, so one failing getter costs only that field.
    /// </summary>
    private static TraceHeader BuildHeader(CombatSnapshot state, Player? player,
        MegaCrit.Sts2.Core.Combat.CombatState? combatState)
    {
        string gameVersion = "";
        try { gameVersion = ReleaseInfoManager.Instance.ReleaseInfo?.Version ?? ""; } catch { }

        var header = new TraceHeader
        {
            GameVersion = gameVersion,
            ModVersion = RecordingConfig.ModVersion,
            Character = state.Player.Character,
            Enemies = state.Enemies.Select(e => e.ClassName).ToList(),
            FightNumber = _fightCount,
            Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            PlayerHp = state.Player.Hp,
            PlayerMaxHp = state.Player.MaxHp
        };

        if (player != null)
        {
            // Run fields are read only when a local player was found; each failure leaves that
            // property at its default.
            try { header.Floor = player.RunState.TotalFloor; } catch { }
            try { header.ActIndex = player.RunState.CurrentActIndex; } catch { }
            try { header.RunSeed = player.RunState.Rng.StringSeed; } catch { }
            try { header.Ascension = player.RunState.AscensionLevel; } catch { }
            try
            {
                var coord = player.RunState.CurrentMapCoord;
                if (coord != null)
                {
                    // CurrentMapCoord is nullable; the map column and row are set only when a
                    // coordinate exists.
                    header.MapCol = coord.Value.col;
                    header.MapRow = coord.Value.row;
                }
            }
            catch { }
        }

        try { header.SteamId = RecordingConfig.GetSteamId(); } catch { }

        try { header.EncounterId = combatState?.Encounter?.Id.Entry ?? ""; } catch { }
        // IsReplay and ReplaySourceFile are read here and cleared in CloseFight, so they describe
        // only the fight that is being opened.
        header.IsReplay = IsReplay;
        if (IsReplay && ReplaySourceFile != null)
            header.ReplaySource = Path.GetFileName(ReplaySourceFile);

        if (RecordingConfig.IsLadderRun)
        {
            header.Source = "ladder";
            header.LadderCode = RecordingConfig.LadderCode;
        }

        // Multiplayer detection
        try
        {
            // PlayerCount is set for any known combat state, but the per-player list is built only
            // when there is more than one player.
            if (combatState != null)
            {
                var players = combatState.Players;
                header.PlayerCount = players.Count;
                if (players.Count > 1)
                {
                    // Source changes only from "singleplayer", so a ladder run keeps "ladder" even
                    // in multiplayer.
                    if (header.Source == "singleplayer") header.Source = "multiplayer";
                    header.Players = players.Select(p => new MultiplayerPlayerInfo
                    {
                        Character = p.Character?.GetType().Name ?? "",
                        Hp = p.Creature.CurrentHp,
                        MaxHp = p.Creature.MaxHp,
                        NetId = p.NetId
                    }).ToList();
                }
            }
        }
        catch { }

        return header;
    }

    /// <summary>
    /// Flushes and releases the writer, then chooses the file's fate: deleted if the fight never
    /// completed or wrote no action, otherwise uploaded through the same call in both branches. A
    /// completed fight with a combat block is then passed to RunRecorder. A null writer means no
    /// fight is open, and the call does nothing.
    /// </summary>
    private static void CloseFight()
    {
        if (_traceWriter == null) return;

        _traceWriter.Flush();
        _traceWriter.Dispose();
        _traceWriter = null;

        if (_currentTracePath != null)
        {
            if (!_fightCompleted || _actionCount == 0)
            {
                // Incomplete fight — discard trace
                try { File.Delete(_currentTracePath); } catch { }
            }
            else if (IsReplay)
            {
                RecordingConfig.Upload(_currentTracePath, false);
            }
            else
            {
                RecordingConfig.Upload(_currentTracePath, false);
            }

            // Populate Combat block with this fight's data
            if (_fightCompleted && _currentCombatBlockIndex >= 0)
            {
                RunRecorder.FinishCombatBlock(_currentCombatBlockIndex, _currentTracePath);
            }
        }

        // Per-fight state and the replay flags are reset in every case, so the next fight starts
        // clean.
        _currentTracePath = null;
        _currentCombatBlockIndex = -1;
        // The hasher of a fight that never reached its combat end is released here.
        _traceHasher?.Dispose();
        _traceHasher = null;
        IsReplay = false;
        ReplaySourceFile = null;
    }
    /// <summary>
    /// Returns the first 16 lowercase hex characters of the action hash and disposes the hasher. A
    /// second call, or a fight begun through StartNewFight, therefore yields null.
    /// </summary>
    private static string? FinalizeTraceHash()
    {
        if (_traceHasher == null) return null;
        var hashBytes = _traceHasher.GetHashAndReset();
        _traceHasher.Dispose();
        _traceHasher = null;
        return Convert.ToHexString(hashBytes).ToLowerInvariant()[..16];
    }

    public static bool IsReplay { get; set; }
    public static string? ReplaySourceFile { get; set; }


    /// <summary>
    /// Ensures Harmony patches are applied.
    /// </summary>
    public static Harmony EnsurePatchesApplied()
    {
        // Idempotent: after one full pass the same Harmony instance is returned without patching
        // again.
        if (_patchesApplied) return _harmony!;

        _harmony = new Harmony("com.slaytheladder");
        // GetNestedTypes() with no flags returns public nested types only; each patch class is
        // processed on its own, so one failure is logged and the others still apply.
        foreach (var patchClass in typeof(TraceRecorder).GetNestedTypes())
        {
            try { _harmony.CreateClassProcessor(patchClass).Patch(); }
            catch (Exception ex) { RecordingConfig.Log($"[PATCH WARN] TraceRecorder.{patchClass.Name}: {ex.Message}"); }
        }
        foreach (var patchClass in typeof(RunRecorder).GetNestedTypes())
        {
            try { _harmony.CreateClassProcessor(patchClass).Patch(); }
            catch (Exception ex) { RecordingConfig.Log($"[PATCH WARN] RunRecorder.{patchClass.Name}: {ex.Message}"); }
        }

        // Treasure patches (private nested classes — must use explicit method refs)
        RunRecorder.ApplyTreasurePatches(_harmony);

        RecordingConfig.Log("Harmony patches applied.");

        // Card selection patch — fires once per selection before game UI.
        // Uses static patch so it works even if other patches failed.
        var cardSelectMethod = typeof(CardSelectCmd).GetMethod("LogChoice",
            BindingFlags.Static | BindingFlags.NonPublic);
        if (cardSelectMethod != null)
        {
            var postfix = typeof(TraceRecorder).GetMethod(nameof(OnCardSelected),
                BindingFlags.Static | BindingFlags.Public);
            _harmony.Patch(cardSelectMethod, postfix: new HarmonyMethod(postfix));
        }

        _patchesApplied = true;
        return _harmony;
    }

    public static void StartRecording()
    {
        if (_isRecording) return;

        // A patching failure is only logged; recording is still enabled, and any patches that
        // failed simply never fire.
        try { EnsurePatchesApplied(); }
        catch (Exception ex) { RecordingConfig.Log($"Harmony patch error: {ex.Message}"); }

        _isRecording = true;
        _fightCount = 0;
        _totalActions = 0;

        // Check if combat already in progress (started before recording)
        if (CombatManager.Instance.IsInProgress)
            StartNewFight();
    }

    // ── Properties ───────────────────────────────────────────
    public static bool IsRecording => _isRecording;
    /// <summary>
    /// True from file creation until combat_end is written, even though the writer stays open until
    /// CloseFight.
    /// </summary>
    public static bool IsInFight => _traceWriter != null && !_fightCompleted;

    // ── Action recording ─────────────────────────────────────

    /// <summary>
    /// Public entry point for external action writers (e.g. RunRecorder).
    /// </summary>
    public static void RecordAction(object action)
    {
        // Lines written here are not counted in _actionCount and are not fed to the trace hash;
        // writes stop once combat_end is reached.
        if (_traceWriter == null || _fightCompleted) return;
        _traceWriter.WriteLine(JsonSerializer.Serialize(action, SnapshotSerializer.Compact));
        _traceWriter.Flush();
    }

    // ── Patches: Pre-Combat Init State ──────────────────────
    //
    // CRITICAL: SetUpCombat constructs CombatState, which consumes RNG
    // (create_rng event). At that point all pre-combat RNG is already
    // consumed. We capture init state BEFORE the CombatState constructor
    // so all RNG counters are at their pre-combat values.
    [HarmonyPatch(typeof(CombatManager))]
    [HarmonyPatch(nameof(CombatManager.SetUpCombat))]
    public static class PatchSetUpCombat
    {
        /// <summary>
        /// Order matters: RNG is restored first and enemy HP patched second, so that
        /// StartNewFightPreCombat captures the init state with both replay changes already in
        /// place.
        /// </summary>
        public static void Prefix(CombatState state)
        {
            // Restore ALL pre-combat RNG state BEFORE CombatState constructor
            // consumes a create_rng value.
            if (_pendingReplayRng != null)
            {
                try
                {
                    var player = LocalContext.GetMe(state);
                    if (player != null)
                    {
                        RecordingConfig.RestoreRng?.Invoke(_pendingReplayRng.Value, player, player.RunState);
                        // When the combat state holds a different RunState object from the
                        // player's, it is restored too, so both carry the recorded RNG.
                        if (state.RunState != null && state.RunState != player.RunState)
                        {
                            RecordingConfig.RestoreRng?.Invoke(_pendingReplayRng.Value, player, state.RunState);
                            RecordingConfig.Log("[REPLAY] CombatState.RunState differs from player.RunState — restored both");
                        }
                    }
                }
                catch (Exception ex)
                { RecordingConfig.Log($"Replay RNG restore: {ex.Message}"); }
                // Cleared even after a failed restore, so pending replay data applies to one
                // combat setup only.
                _pendingReplayRng = null;
            }

            // Patch enemy HP from trace init state so the replayed fight
            // starts with the recorded values instead of the game's defaults.
            if (_pendingReplayInitState != null)
            {
                try
                {
                    var enemies = state.Enemies.ToList();
                    var traceEnemies = _pendingReplayInitState.Value.GetProperty("enemies");
                    // Enemies are paired by index up to the shorter list: with 3 live enemies and
                    // 2 trace entries, only the first two are changed. Max HP is written before
                    // current HP.
                    for (int i = 0; i < Math.Min(enemies.Count, traceEnemies.GetArrayLength()); i++)
                    {
                        var traceEnemy = traceEnemies[i];
                        if (traceEnemy.TryGetProperty("hp", out var hpEl) &&
                            traceEnemy.TryGetProperty("maxHp", out var maxEl))
                        {
                            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                            typeof(Creature).GetField("_maxHp", flags)?.SetValue(enemies[i], maxEl.GetInt32());
                            typeof(Creature).GetField("_currentHp", flags)?.SetValue(enemies[i], hpEl.GetInt32());
                        }
                    }
                    RecordingConfig.Log($"[REPLAY] Patched {enemies.Count} enemy HP from trace");
                }
                catch (Exception ex)
                { RecordingConfig.Log($"[REPLAY] Enemy HP patch failed: {ex.Message}"); }
                _pendingReplayInitState = null;
            }

            // The replay restores above run even when not recording; only trace capture depends on
            // this gate.
            if (!_isRecording) return;

            // Exceptions are swallowed so a trace failure never interrupts the game's combat
            // setup.
            try { StartNewFightPreCombat(state); }
            catch { }
        }
    }

    // ── Patches: Player Actions ──────────────────────────────

    [HarmonyPatch(typeof(CardModel))]
    [HarmonyPatch(nameof(CardModel.OnPlayWrapper))]
    public static class PatchOnPlayWrapper
    {
        /// <summary>
        /// As a prefix this runs before the play resolves, so the card is still in the hand and its
        /// position can be found; if it is not found, HandIndex stays null.
        /// </summary>
        public static void Prefix(CardModel __instance, Creature? target, bool isAutoPlay)
        {
            if (!_isRecording) return;

            try
            {
                int handIdx = -1;

                var hand = __instance.Owner?.PlayerCombatState?.Hand?.Cards;
                if (hand != null)
                {
                    for (int i = 0; i < hand.Count; i++)
                    {
                        if (hand[i] == __instance) { handIdx = i; break; }
                    }
                }

                // Add turn_start if round changed since last card play
                var combatState = __instance.Owner?.Creature?.CombatState;
                // A turn_start line is written lazily before the first recorded action of each new
                // round; for example, the first card of round 1 compares 1 with -1 and writes
                // turn_start.
                if (combatState != null && combatState.RoundNumber != _lastRoundNumber)
                {
                    _lastRoundNumber = combatState.RoundNumber;
                    WriteAction(new ActionSnapshot { Type = "turn_start" });
                }

                WriteAction(new ActionSnapshot
                {
                    Type = "play_card",
                    CardId = __instance.Id.Entry,
                    CardClassName = __instance.GetType().Name,
                    HandIndex = handIdx < 0 ? null : handIdx,
                    TargetId = target?.CombatId,
                    IsAutoPlay = isAutoPlay ? true : null,
                    PlayerNetId = __instance.Owner?.NetId
                });
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Hook))]
    [HarmonyPatch(nameof(Hook.BeforePotionUsed))]
    public static class PatchBeforePotionUsed
    {
        private static int _pendingPotionSlot = -1;
        // The potion just used: the game's discard of it afterwards is part of the use.
        internal static PotionModel? UsedPotion;

        /// <summary>
        /// Runs after the BeforePotionUsed hook, and skips potions whose usage is Automatic.
        /// </summary>
        public static void Postfix(IRunState runState, MegaCrit.Sts2.Core.Combat.CombatState combatState,
            PotionModel potion, Creature? target)
        {
            if (!_isRecording || combatState == null) return;
            // Automatic potions are not player actions
            if (potion.Usage == PotionUsage.Automatic) return;

            try
            {
                if (combatState.RoundNumber != _lastRoundNumber)
                {
                    _lastRoundNumber = combatState.RoundNumber;
                    WriteAction(new ActionSnapshot { Type = "turn_start" });
                }
                // Capture slot NOW — Discard() later sets owner to null
                _pendingPotionSlot = potion.Owner?.GetPotionSlotIndex(potion) ?? -1;
                // Marks this potion so the Discard prefix can recognize the game's own discard of
                // it and skip it.
                UsedPotion = potion;
                WriteAction(new ActionSnapshot
                {
                    Type = "use_potion",
                    PotionId = potion.Id.Entry,
                    PotionClassName = potion.GetType().Name,
                    PotionSlotIndex = _pendingPotionSlot < 0 ? null : _pendingPotionSlot,
                    TargetId = target?.CombatId,
                    PlayerNetId = potion.Owner?.NetId
                });
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PotionModel))]
    [HarmonyPatch(nameof(PotionModel.Discard))]
    public static class PatchCombatPotionDiscard
    {
        /// <summary>
        /// Records only manual discards made during an open fight in a combat in progress. The
        /// discard that follows a use clears the marker once, so any further discard of the same
        /// potion object would be recorded.
        /// </summary>
        public static void Prefix(PotionModel __instance)
        {
            if (!_isRecording || !IsInFight) return;
            if (!CombatManager.Instance.IsInProgress) return;
            if (__instance == PatchBeforePotionUsed.UsedPotion) { PatchBeforePotionUsed.UsedPotion = null; return; }

            try
            {
                var combatState = __instance.Owner?.Creature?.CombatState;
                if (combatState == null) return;
                if (combatState.RoundNumber != _lastRoundNumber)
                {
                    _lastRoundNumber = combatState.RoundNumber;
                    WriteAction(new ActionSnapshot { Type = "turn_start" });
                }
                int slot = __instance.Owner?.GetPotionSlotIndex(__instance) ?? -1;
                WriteAction(new ActionSnapshot
                {
                    Type = "discard_potion",
                    PotionId = __instance.Id.Entry,
                    PotionClassName = __instance.GetType().Name,
                    PotionSlotIndex = slot < 0 ? null : slot,
                    PlayerNetId = __instance.Owner?.NetId
                });
            }
            catch { }
        }
    }

    // PlayerCmd.EndTurn fires exactly once per turn button press, for the 'me' player.
    [HarmonyPatch(typeof(PlayerCmd))]
    [HarmonyPatch(nameof(PlayerCmd.EndTurn))]
    public static class PatchPlayerCmdEndTurn
    {
        public static void Prefix(Player player, bool canBackOut)
        {
            // Calls with canBackOut false are not recorded as end_turn actions.
            if (!_isRecording || !canBackOut) return;
            try
            {
                WriteAction(new ActionSnapshot { Type = "end_turn" });
            }
            catch { }
        }
    }

    // ── Patches: Combat Lifecycle ────────────────────────────

    [HarmonyPatch(typeof(Hook))]
    [HarmonyPatch(nameof(Hook.AfterCombatVictory))]
    public static class PatchCombatVictory
    {
        /// <summary>
        /// Writes the winning combat_end line with final HP, gold, non-empty potion slots and relic
        /// counters, then closes the fight so the file is uploaded.
        /// </summary>
        public static void Postfix(IRunState runState,
            MegaCrit.Sts2.Core.Combat.CombatState combatState, CombatRoom room)
        {
            if (!_isRecording) return;

            try
            {
                _fightCompleted = true;

                // The hash is finalized before combat_end is written, so that line is not part of
                // its own TraceHash.
                var hash = FinalizeTraceHash();
                var player = combatState != null ? LocalContext.GetMe(combatState) : null;
                WriteAction(new ActionSnapshot
                {
                    Type = "combat_end",
                    Result = "won",
                    TraceHash = hash,
                    FinalHp = player?.Creature.CurrentHp,
                    FinalMaxHp = player?.Creature.MaxHp,
                    FinalGold = player?.Gold,
                    FinalPotions = player?.PotionSlots?.Where(p => p != null).Select(p => p.Id.Entry).ToList(),
                    FinalRelics = player?.Relics?.Select(r => new FinalRelicSnapshot
                    {
                        Id = r.Id.Entry,
                        Counter = r.DisplayAmount
                    }).ToList()
                });

                CloseFight();
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Hook))]
    [HarmonyPatch(nameof(Hook.AfterCombatEnd))]
    public static class PatchCombatEnd
    {
        // Catches combat endings that don't produce a victory (player loses).
        public static void Postfix(IRunState runState,
            MegaCrit.Sts2.Core.Combat.CombatState combatState, CombatRoom room)
        {
            // This hook also fires after a victory, so it is separated from a loss by looking at
            // the enemies.
            if (!_isRecording) return;
            // Don't guard with IsInFight — PatchCombatVictory may have already
            // closed the fight if the player won this combat.

            // Skip if a victory was already recorded for this fight.
            var enemies = combatState?.Enemies.ToList();
            // An empty enemy list counts as a victory because All is true on it; a null
            // combatState yields null, which is not true, so it is handled as a loss.
            bool isVictory = enemies?.All(e => e.IsDead) == true;
            if (isVictory) return; // already handled by PatchCombatVictory

            try
            {
                _fightCompleted = true;
                var hash = FinalizeTraceHash();
                WriteAction(new ActionSnapshot
                {
                    Type = "combat_end",
                    Result = "lost",
                    TraceHash = hash
                });
                CloseFight();
            }
            catch (Exception ex)
            {
                RecordingConfig.Log($"[Trace] Error on combat loss: {ex.Message}");
                // The fight is closed even after a failure, so the file is not left open into the
                // next combat.
                try { CloseFight(); } catch { }
            }
        }
    }

    // Custom flow uses CombatManager.LoseCombat() instead of Hook.AfterCombatEnd().
    [HarmonyPatch(typeof(CombatManager))]
    [HarmonyPatch(nameof(CombatManager.LoseCombat))]
    public static class PatchLoseCombat
    {
        public static void Postfix()
        {
            // Requires an open writer; if AfterCombatEnd fires afterwards, the fight is already
            // closed, and its WriteAction and CloseFight calls do nothing.
            if (!_isRecording || _traceWriter == null) return;
            try
            {
                _fightCompleted = true;
                var hash = FinalizeTraceHash();
                WriteAction(new ActionSnapshot
                {
                    Type = "combat_end",
                    Result = "lost",
                    TraceHash = hash
                });
                CloseFight();
            }
            catch (Exception ex)
            {
                RecordingConfig.Log($"[Trace] Error on LoseCombat: {ex.Message}");
                try { CloseFight(); } catch { }
            }
        }
    }

    // ── Patches: Run Lifecycle ───────────────────────────────

    [HarmonyPatch(typeof(RunManager))]
    [HarmonyPatch(nameof(RunManager.CleanUp))]
    public static class PatchRunCleanUp
    {
        /// <summary>A fight still open when the run is cleaned up never ended: its file is dropped.</summary>
        public static void Prefix()
        {
            // A completed fight was already closed by its combat_end patch, so this only deletes
            // the file of a fight that never ended.
            if (_isRecording) CloseFight();
        }
    }

    // ── Helpers & Status ─────────────────────────────────────

    private static string GetSteamId()
    {
        return RecordingConfig.GetSteamId();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the string with SHA-256 and keeps the first 16 lowercase hex
    /// characters, that is 64 bits.
    /// </summary>
    private static string ComputeHash(string data)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(data);
        var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hashBytes).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Each line is flushed at once and appended to the hash in write order, so the final TraceHash
    /// depends on both the content and the order of the actions.
    /// </summary>
    private static void WriteAction(ActionSnapshot action)
    {
        if (!_isRecording || _traceWriter == null) return;
        _actionCount++;
        _totalActions++;
        var json = JsonSerializer.Serialize(action, SnapshotSerializer.Compact);
        _traceWriter.WriteLine(json);
        _traceWriter.Flush();
        _traceHasher?.AppendData(System.Text.Encoding.UTF8.GetBytes(json));
    }

    public static string GetStatusText()
    {
        // Empty when not recording; otherwise it shows the current fight's action count while a
        // file is open, and session totals between fights.
        if (!_isRecording) return "";
        if (_traceWriter != null)
            return $"REC  Fight {_fightCount} | {_actionCount} actions";
        return $"REC  Waiting... ({_fightCount} fights, {_totalActions} total)";
    }

    // ── Card Selection ──────────────────────────────────────

    /// <summary>
    /// Static postfix on the private CardSelectCmd.LogChoice method.
    /// Fires once per card selection, before the game's UI close callback.
    /// Wired in EnsurePatchesApplied.
    /// </summary>
    public static void OnCardSelected(
        MegaCrit.Sts2.Core.Entities.Players.Player? player,
        IEnumerable<MegaCrit.Sts2.Core.Models.CardModel?>? cards)
    {
        if (!_isRecording) return;
        try
        {
            // Null entries are dropped before the list is used.
            var cardList = cards?.Where(c => c != null).ToList();

            if (IsInFight)
            {
                // Combat card select — record the chosen card ids.
                if (CardSelectCmd.Selector != null)
                {
                    WriteAction(new ActionSnapshot
                    {
                        Type = "select_card",
                        Subchoices = cardList?.Select(c => c!.Id.Entry).ToList() ?? new(),
                    });
                }
            }
            else
            {
                // Non-combat card selection — delegate to generic recorder.
                if (cardList != null)
                    RunRecorder.RecordGenericCardSelection(player!, cardList);
            }
        }
        catch { }
    }
}
