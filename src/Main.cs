using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Runs;

namespace TraceCollector;

public static class TraceUploader
{
    // True while any upload task runs; overlapping uploads are counted.
    public static bool IsUploading => Volatile.Read(ref _activeUploads) > 0;
    private static int _activeUploads;

    /// <summary>
    /// Returns at once; reading, posting and the update check all run on a thread-pool task.
    /// </summary>
    public static void UploadAsync(string filePath, bool validate = false)
    {
        // A missing file is skipped before IsUploading is set, so the flag never turns true for a
        // skipped upload.
        if (!File.Exists(filePath)) return;
        // Set before the task starts, so a caller polling IsUploading right after this call sees
        // true.
        Interlocked.Increment(ref _activeUploads);
        // The task is not awaited or stored, so callers cannot observe its result and must rely on
        // IsUploading.
        _ = Task.Run(async () =>
        {
            try
            {
                // Upload
                byte[] bytes = File.ReadAllBytes(filePath);
                var content = new ByteArrayContent(bytes);
                content.Headers.Add("X-Filename", Path.GetFileName(filePath));
                // The response status is not inspected, so a rejected upload still goes on to the
                // update check.
                await _client.PostAsync($"{BackendConfig.ApiBase}/upload", content);

                // Check for mod updates after upload
                await AutoUpdater.CheckForUpdateAsync();
                // The update check runs only after the POST has completed. If reading or posting
                // throws, control jumps to the catch and the update check is skipped.
                if (AutoUpdater.UpdateAvailable)
                    await AutoUpdater.ApplyUpdateAsync();
            }
            catch (Exception ex) { ModEntry.Log($"Upload error: {ex.Message}"); }
            finally { Interlocked.Decrement(ref _activeUploads); }
        });
    }

    /// <summary>
    /// Shared by every upload. A POST that runs longer than 60 seconds is cancelled, which raises
    /// an exception and skips the update check.
    /// </summary>
    private static readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(60) };
}

public static class RecordingConfig
{
    /// <summary>
    /// Invokes the current delegate synchronously on the caller's thread. Its default is a no-op,
    /// so publishing with no subscriber is harmless; if the property is set to null, this call
    /// throws.
    /// </summary>
    public static void PublishLadderStatus(string message)
    {
        OnLadderStatusChanged.Invoke(message);
    }

    public static string TraceDir { get; set; } = ".";
    public static string RunsDir { get; set; } = ".";
    public static string ModVersion { get; set; } = "unknown";
    public static bool Enabled { get; set; } = false;
    public static Action<string> Log { get; set; } = msg => Console.Error.WriteLine(msg);
    /// <summary>
    /// Default is a no-op, so traces are never sent until the host assigns a real uploader.
    /// </summary>
    public static Action<string, bool> Upload { get; set; } = (path, validate) => { };
    public static Action OnRunStarted { get; set; } = () => { };
    public static Action<string> OnRunBlockWritten { get; set; } = (path) => { };
    public static Action<string> OnRunCompleted { get; set; } = (path) => { };
    /// <summary>
    /// Reports "headless" until the host assigns a real lookup.
    /// </summary>
    public static Func<string> GetSteamId { get; set; } = () => "headless";
    /// <summary>True while a replay is being recorded.</summary>
    public static bool IsReplay { get; set; } = false;

    // === Ladder Run State ===
    public static bool IsLadderRun { get; set; } = false;
    public static string? LadderCode { get; set; } = null;
    public static bool LadderRanked { get; set; } = false;
    public static int LadderOpponentFloor { get; set; } = 0;
    public static int LadderOpponentHp { get; set; } = 0;
    public static int LadderOpponentMaxHp { get; set; } = 0;
    /// <summary>
    /// The opponent's visited map nodes as map coordinates, e.g. (3, 7) is column 3, row 7.
    /// </summary>
    public static List<(int col, int row)> LadderOpponentNodes { get; set; } = new();
    public static string? LadderOpponentResult { get; set; } = null;
    public static int LadderMatchTimeoutSeconds { get; set; } = 0;
    /// <summary>
    /// Both timers are in seconds; 0 is the default before a ladder match sets them.
    /// </summary>
    public static int LadderMatchRemainingSeconds { get; set; } = 0;
    public static List<(string level, string message)> LadderNotices { get; set; } = new();
    /// <summary>
    /// Starts as a no-op so PublishLadderStatus can be called before any listener is attached.
    /// </summary>
    public static Action<string> OnLadderStatusChanged { get; set; } = _ => { };
    /// <summary>Called when a fight starts.</summary>
    public static Action OnFightStart { get; set; } = () => { };
    /// <summary>Restore player + run RNG from ladder bootstrap before fight starts.</summary>
    public static Action<JsonElement, Player, IRunState>? RestoreRng { get; set; } = null;
}

/// <summary>
/// Full combat state carried by each trace entry. Property names come from the JsonPropertyName
/// attributes, so renaming a C# property does not change the JSON, but changing an attribute does.
/// </summary>
public class CombatSnapshot
{
    [JsonPropertyName("currentSide")]
    public string CurrentSide { get; set; } = "";

    [JsonPropertyName("roundNumber")]
    public int RoundNumber { get; set; }

    [JsonPropertyName("isPlayPhase")]
    public bool IsPlayPhase { get; set; }

    [JsonPropertyName("player")]
    public PlayerSnapshot Player { get; set; } = new();

    /// <summary>Other players in multiplayer</summary>
    [JsonPropertyName("otherPlayers")]
    public List<PlayerSnapshot> OtherPlayers { get; set; }

    [JsonPropertyName("enemies")]
    public List<EnemySnapshot> Enemies { get; set; } = new();

    /// <summary>Next creature ID from CombatState counter</summary>
    [JsonPropertyName("nextCreatureId")]
    public uint NextCreatureId { get; set; }

    /// <summary>Act index (0-based)</summary>
    [JsonPropertyName("actIndex")]
    public int ActIndex { get; set; }

    /// <summary>Map position: column</summary>
    [JsonPropertyName("mapCol")]
    public int? MapCol { get; set; }

    /// <summary>Map position: row</summary>
    [JsonPropertyName("mapRow")]
    public int? MapRow { get; set; }

    /// <summary>Run seed — deterministic seed for the entire run</summary>
    [JsonPropertyName("runSeed")]
    public string RunSeed { get; set; } = "";

    /// <summary>Named run RNGs, keyed by name</summary>
    [JsonPropertyName("runRng")]
    public Dictionary<string, RngSnapshot> RunRng { get; set; } = new();

    /// <summary>Ascension level</summary>
    [JsonPropertyName("ascension")]
    public int Ascension { get; set; }
}

public class PlayerSnapshot
{
    [JsonPropertyName("character")]
    public string Character { get; set; } = "";

    [JsonPropertyName("hp")]
    public int Hp { get; set; }

    [JsonPropertyName("maxHp")]
    public int MaxHp { get; set; }

    [JsonPropertyName("block")]
    public int Block { get; set; }

    [JsonPropertyName("energy")]
    public int Energy { get; set; }

    [JsonPropertyName("maxEnergy")]
    public int MaxEnergy { get; set; }

    [JsonPropertyName("baseMaxEnergy")]
    public int BaseMaxEnergy { get; set; }

    [JsonPropertyName("maxPotionSlots")]
    public int MaxPotionSlots { get; set; }

    [JsonPropertyName("orbCapacity")]
    public int OrbCapacity { get; set; }

    [JsonPropertyName("baseOrbSlotCount")]
    public int BaseOrbSlotCount { get; set; }

    [JsonPropertyName("stars")]
    public int Stars { get; set; }

    [JsonPropertyName("combatId")]
    public uint CombatId { get; set; }

    [JsonPropertyName("netId")]
    public ulong NetId { get; set; }

    [JsonPropertyName("gold")]
    public int Gold { get; set; }

    [JsonPropertyName("hand")]
    public List<CardSnapshot> Hand { get; set; } = new();

    [JsonPropertyName("drawPile")]
    public List<CardSnapshot> DrawPile { get; set; } = new();

    [JsonPropertyName("discardPile")]
    public List<CardSnapshot> DiscardPile { get; set; } = new();

    [JsonPropertyName("exhaustPile")]
    public List<CardSnapshot> ExhaustPile { get; set; } = new();

    [JsonPropertyName("powers")]
    public List<PowerSnapshot> Powers { get; set; } = new();

    [JsonPropertyName("relics")]
    public List<RelicSnapshot> Relics { get; set; } = new();

    [JsonPropertyName("potions")]
    public List<PotionSnapshot> Potions { get; set; } = new();

    [JsonPropertyName("orbs")]
    public List<OrbSnapshot> Orbs { get; set; } = new();

    /// <summary>Named player RNGs, keyed by name</summary>
    [JsonPropertyName("playerRng")]
    public Dictionary<string, RngSnapshot> PlayerRng { get; set; } = new();

    /// <summary>Unlocked epochs at snapshot time</summary>
    [JsonPropertyName("unlockedEpochs")]
    public List<string> UnlockedEpochs { get; set; } = new();
}

public class CardSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Whether this card is upgraded.</summary>
    [JsonPropertyName("upgraded")]
    public bool Upgraded { get; set; }

    /// <summary>Card's current upgrade level.</summary>
    [JsonPropertyName("upgradeLevel")]
    public int UpgradeLevel { get; set; }

    /// <summary>Card cost of the specific card instance being serialized.</summary>
    [JsonPropertyName("cost")]
    public int Cost { get; set; }

    /// <summary>Whether the specific card instance costs X.</summary>
    [JsonPropertyName("costsX")]
    public bool CostsX { get; set; }

    /// <summary>Card type: Attack, Skill, Power, Status, Curse</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>Targeting: AnyEnemy, RandomEnemy, Self, None, etc.</summary>
    [JsonPropertyName("targetType")]
    public string TargetType { get; set; } = "";

    [JsonPropertyName("exhaustOnNextPlay")]
    public bool ExhaustOnNextPlay { get; set; }

    [JsonPropertyName("baseReplayCount")]
    public int BaseReplayCount { get; set; }

    /// <summary>Card class name — for mod identification.</summary>
    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    /// <summary>Base damage. Null for cards without damage.</summary>
    [JsonPropertyName("baseDamage")]
    public decimal? BaseDamage { get; set; }

    /// <summary>Base block. Null for cards without block.</summary>
    [JsonPropertyName("baseBlock")]
    public decimal? BaseBlock { get; set; }

    /// <summary>Card enchantment state.</summary>
    [JsonPropertyName("enchantment")]
    public EnchantmentSnapshot Enchantment { get; set; }

    /// <summary>Card affliction state.</summary>
    [JsonPropertyName("affliction")]
    public AfflictionSnapshot Affliction { get; set; }

    /// <summary>Card keywords such as Exhaust, Ethereal, Retain, Unplayable.</summary>
    [JsonPropertyName("keywords")]
    public List<string> Keywords { get; set; } = new();
}

public class EnemySnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("hp")]
    public int Hp { get; set; }

    [JsonPropertyName("maxHp")]
    public int MaxHp { get; set; }

    [JsonPropertyName("block")]
    public int Block { get; set; }

    /// <summary>CombatId assigned at combat setup.</summary>
    [JsonPropertyName("combatId")]
    public uint CombatId { get; set; }

    /// <summary>Encounter slot name</summary>
    [JsonPropertyName("slotName")]
    public string SlotName { get; set; }

    [JsonPropertyName("powers")]
    public List<PowerSnapshot> Powers { get; set; } = new();

    [JsonPropertyName("intents")]
    public List<IntentSnapshot> Intents { get; set; } = new();

    [JsonPropertyName("nextMoveId")]
    public string NextMoveId { get; set; }

    /// <summary>Monster RNG seed. Null if none.</summary>
    [JsonPropertyName("rngSeed")]
    public uint? RngSeed { get; set; }

    /// <summary>Monster RNG counter. Null if none.</summary>
    [JsonPropertyName("rngCounter")]
    public int? RngCounter { get; set; }

    /// <summary>Monster class name</summary>
    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    /// <summary>Per-instance saved properties. Null when not captured.</summary>
    [JsonPropertyName("savedProperties")]
    public Dictionary<string, object> SavedProperties { get; set; }
}

public class IntentSnapshot
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("damage")]
    public int? Damage { get; set; }

    [JsonPropertyName("hits")]
    public int? Hits { get; set; }
}

public class PowerSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("amount")]
    public int Amount { get; set; }

    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    [JsonPropertyName("stackType")]
    public string StackType { get; set; } = "";
}

public class RelicSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    [JsonPropertyName("counter")]
    public int Counter { get; set; }

    [JsonPropertyName("stackCount")]
    public int StackCount { get; set; }

    /// <summary>Per-instance saved properties. Null when not captured.</summary>
    [JsonPropertyName("savedProperties")]
    public Dictionary<string, object> SavedProperties { get; set; }
}

/// <summary>A filled potion slot; Slot is the slot's index among all slots.</summary>
public class PotionSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("slot")]
    public int Slot { get; set; }

    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";
}

public class OrbSnapshot
{
    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    [JsonPropertyName("passiveVal")]
    public decimal PassiveVal { get; set; }

    [JsonPropertyName("evokeVal")]
    public decimal EvokeVal { get; set; }
}

public class EnchantmentSnapshot
{
    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    [JsonPropertyName("amount")]
    public int Amount { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
}

public class AfflictionSnapshot
{
    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    [JsonPropertyName("amount")]
    public int Amount { get; set; }
}

/// <summary>One player of a multiplayer fight, as listed in the trace header.</summary>
public class MultiplayerPlayerInfo
{
    [JsonPropertyName("character")]
    public string Character { get; set; } = "";

    [JsonPropertyName("hp")]
    public int Hp { get; set; }

    [JsonPropertyName("maxHp")]
    public int MaxHp { get; set; }

    [JsonPropertyName("netId")]
    public ulong NetId { get; set; }
}

/// <summary>Relic state at fight end.</summary>
public class FinalRelicSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("counter")]
    public int Counter { get; set; }
}

/// <summary>
/// A seed together with its counter. Capturing both lets an RNG be restored to the same position in
/// its sequence, not just to its starting point.
/// </summary>
public class RngSnapshot
{
    [JsonPropertyName("seed")]
    public uint Seed { get; set; }

    [JsonPropertyName("counter")]
    public int Counter { get; set; }
}

/// <summary>
/// First record of a fight's trace. The Type default of "header" tells it apart from the action and
/// state entries that follow.
/// </summary>
public class TraceHeader
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "header";

    [JsonPropertyName("fightNumber")]
    public int FightNumber { get; set; }

    [JsonPropertyName("floor")]
    public int Floor { get; set; }

    /// <summary>Act index (0-based)</summary>
    [JsonPropertyName("actIndex")]
    public int ActIndex { get; set; }

    [JsonPropertyName("gameVersion")]
    public string GameVersion { get; set; } = "";

    [JsonPropertyName("modVersion")]
    public string ModVersion { get; set; } = "";

    [JsonPropertyName("character")]
    public string Character { get; set; } = "";

    [JsonPropertyName("playerHp")]
    public int PlayerHp { get; set; }

    [JsonPropertyName("playerMaxHp")]
    public int PlayerMaxHp { get; set; }

    [JsonPropertyName("enemies")]
    public List<string> Enemies { get; set; } = new();

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";

    [JsonPropertyName("playerCount")]
    public int PlayerCount { get; set; } = 1;

    [JsonPropertyName("players")]
    public List<MultiplayerPlayerInfo> Players { get; set; }

    [JsonPropertyName("steamId")]
    public string SteamId { get; set; } = "";

    /// <summary>Run seed — same seed = same run, for cross-fight linking</summary>
    [JsonPropertyName("runSeed")]
    public string RunSeed { get; set; } = "";

    /// <summary>Ascension level</summary>
    [JsonPropertyName("ascension")]
    public int Ascension { get; set; }

    /// <summary>Map position: column</summary>
    [JsonPropertyName("mapCol")]
    public int? MapCol { get; set; }

    /// <summary>Map position: row</summary>
    [JsonPropertyName("mapRow")]
    public int? MapRow { get; set; }

    /// <summary>Encounter ID</summary>
    [JsonPropertyName("encounterId")]
    public string EncounterId { get; set; } = "";

    /// <summary>Fingerprint of this fight state</summary>
    [JsonPropertyName("fightHash")]
    public string FightHash { get; set; } = "";

    /// <summary>Original run's input source, e.g. "singleplayer"</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "singleplayer";

    /// <summary>Original source trace for replays</summary>
    [JsonPropertyName("replaySource")]
    public string ReplaySource { get; set; } = "";

    /// <summary>True if this trace was recorded during a replay</summary>
    [JsonPropertyName("isReplay")]
    public bool IsReplay { get; set; }

    /// <summary>Ladder code for opponent linking</summary>
    [JsonPropertyName("ladderCode")]
    public string? LadderCode { get; set; }
}

/// <summary>
/// One line of a trace file. Action is null on bare state entries, and the state is the combat as
/// it stood when the entry was recorded.
/// </summary>
public class TraceEntry
{
    /// <summary>
    /// Present when this trace entry records an action. Absent on bare
    /// state entries.
    /// </summary>
    [JsonPropertyName("action")]
    public ActionSnapshot? Action { get; set; }

    /// <summary>
    /// State of the combat at the moment this entry was recorded.
    /// </summary>
    [JsonPropertyName("state")]
    public CombatSnapshot State { get; set; } = new();
}

/// <summary>
/// Action metadata carried by trace entries that represent actions,
/// including end-of-fight result fields.
/// </summary>
public class ActionSnapshot
{
    /// <summary>
    /// Action type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// NetId of the player who performed this action.
    /// </summary>
    [JsonPropertyName("playerNetId")]
    public ulong? PlayerNetId { get; set; }

    // --- card_play fields ---

    [JsonPropertyName("cardId")]
    public string? CardId { get; set; }

    [JsonPropertyName("cardClassName")]
    public string? CardClassName { get; set; }

    [JsonPropertyName("handIndex")]
    public int? HandIndex { get; set; }

    /// <summary>
    /// Target creature's CombatId. Null for targetless plays.
    /// </summary>
    [JsonPropertyName("targetId")]
    public uint? TargetId { get; set; }

    /// <summary>
    /// True when this play was triggered by the engine rather than by the player.
    /// </summary>
    [JsonPropertyName("isAutoPlay")]
    public bool? IsAutoPlay { get; set; }

    /// <summary>
    /// Pile the card landed in after this action.
    /// </summary>
    [JsonPropertyName("resultPile")]
    public string? ResultPile { get; set; }

    /// <summary>
    /// 0-based execution order when several plays come from one action.
    /// </summary>
    [JsonPropertyName("playIndex")]
    public int? PlayIndex { get; set; }

    /// <summary>
    /// Total number of plays that came from the same action.
    /// </summary>
    [JsonPropertyName("playCount")]
    public int? PlayCount { get; set; }

    // --- potion fields ---

    [JsonPropertyName("potionId")]
    public string? PotionId { get; set; }

    [JsonPropertyName("potionClassName")]
    public string? PotionClassName { get; set; }

    [JsonPropertyName("potionSlotIndex")]
    public int? PotionSlotIndex { get; set; }

    [JsonPropertyName("subchoices")]
    public List<string>? Subchoices { get; set; }

    [JsonPropertyName("result")]
    public string? Result { get; set; }

    // --- end_state fields ---

    [JsonPropertyName("traceHash")]
    public string? TraceHash { get; set; }

    /// <summary>Player HP at fight end.</summary>
    [JsonPropertyName("finalHp")]
    public int? FinalHp { get; set; }

    /// <summary>Player MaxHp at fight end.</summary>
    [JsonPropertyName("finalMaxHp")]
    public int? FinalMaxHp { get; set; }

    /// <summary>Player gold at fight end.</summary>
    [JsonPropertyName("finalGold")]
    public int? FinalGold { get; set; }

    /// <summary>Potion IDs in player's slots at fight end.</summary>
    [JsonPropertyName("finalPotions")]
    public List<string>? FinalPotions { get; set; }

    /// <summary>Relic state at fight end.</summary>
    [JsonPropertyName("finalRelics")]
    public List<FinalRelicSnapshot>? FinalRelics { get; set; }
}

public static class SnapshotSerializer
{
    /// <summary>
    /// Shared, single-line options. One serialized entry never contains a newline, so each trace
    /// entry takes exactly one line of the trace file.
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
    };

    private static readonly JsonSerializerOptions PrettyOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Pretty output is the default; pass compact to get a single line.
    /// </summary>
    public static string ToJson(CombatSnapshot snapshot, bool compact = false)
    {
        return JsonSerializer.Serialize(snapshot, compact ? Compact : PrettyOptions);
    }

    /// <summary>
    /// Always uses the compact options, because a trace file holds one JSON object per line and an
    /// indented entry would span several lines.
    /// </summary>
    public static string ToJsonLine(TraceEntry entry)
    {
        return JsonSerializer.Serialize(entry, Compact);
    }
}

/// <summary>
/// Compatibility wrapper for STS2 phase accessors.
/// The compiled assembly may expose either CombatManager.IsPlayPhase or
/// PlayerCombatState.Phase.
/// </summary>
public static class CombatPhaseCompat
{
    /// <summary>
    /// Looked up once when the type is first used. A null value means this engine build has no such
    /// property, and the per-player Phase fallback is used instead.
    /// </summary>
    private static readonly PropertyInfo? IsPlayPhaseProperty =
        typeof(CombatManager).GetProperty("IsPlayPhase");

    /// <summary>
    /// The optional player is only a shortcut for the fallback path and never changes the result
    /// when the engine flag exists.
    /// </summary>
    public static bool IsPlayPhase(CombatManager combatManager, Player? player = null)
    {
        // When the engine exposes CombatManager.IsPlayPhase, that flag alone decides the answer
        // and the per-player Phase lookup below is never consulted.
        if (IsPlayPhaseProperty is not null)
            return (bool)IsPlayPhaseProperty.GetValue(combatManager)!;
        // Without that property, a combat that is not in progress always reports false, even if a
        // player's Phase still reads "Play".
        if (!combatManager.IsInProgress)
            return false;
        // The given player is checked first so the common single-player case needs no state
        // lookup; a null player simply fails this check.
        if (IsPlayerPhase(player, "Play"))
            return true;

        // Otherwise any player in Play counts as the play phase. A null state, or one where no
        // player is in "Play", yields false.
        var state = combatManager.DebugOnlyGetState();
        return state?.Players.Any(p => IsPlayerPhase(p, "Play")) == true;
    }

    public static void SetPlayPhase(CombatManager combatManager, bool isPlayPhase)
    {
        // The engine flag takes priority here too, so a set never writes both the flag and the
        // per-player phases.
        if (IsPlayPhaseProperty is not null)
        {
            IsPlayPhaseProperty.SetValue(combatManager, isPlayPhase);
            return;
        }

        // These are the only two phase names this code writes; false maps to "None", not to any
        // other phase.
        var value = isPlayPhase ? "Play" : "None";
        var state = combatManager.DebugOnlyGetState();
        // With no combat state there are no players to update, so the call does nothing.
        if (state is null)
            return;

        // Every player gets the same phase, so multiplayer combats never end up with players in
        // mixed phases after this call.
        foreach (var player in state.Players)
            SetPlayerPhase(player, value);
    }

    private static bool IsPlayerPhase(Player? player, string expected)
    {
        // Phase is read by reflection because the PlayerCombatState type may not declare it. A
        // null player, null combat state or missing property all give null, which never equals the
        // expected name.
        var value = player?.PlayerCombatState?.GetType()
            .GetProperty("Phase")?
            .GetValue(player.PlayerCombatState);
        // ToString on an enum value gives its member name, so the expected value must match the
        // name exactly, e.g. "Play".
        return value?.ToString() == expected;
    }

    /// <summary>
    /// Players with no combat state, or whose state type has no Phase property, are skipped.
    /// </summary>
    private static void SetPlayerPhase(Player player, string value)
    {
        var state = player.PlayerCombatState;
        if (state is null)
            return;
        var property = state.GetType().GetProperty("Phase");
        if (property is null)
            return;
        // Enum.Parse throws ArgumentException if the Phase enum has no member with this name, and
        // the exception reaches the caller of SetPlayPhase.
        var enumValue = Enum.Parse(property.PropertyType, value);
        property.SetValue(state, enumValue);
    }
}
