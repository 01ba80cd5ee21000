// Part of the game stand-in (stubs/Game): the player's moves. Each checks that the screen allows
// it, then calls what the game calls at that moment. Used by the Program's commands and by
// in-process tests; a refused move throws MoveException and changes nothing.
using System.Text;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Merchant;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Screens.RunHistoryScreen;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Unlocks;
using ToolType = MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent.CrystalSphereMinigame.CrystalSphereToolType;

namespace MegaCrit.Sts2.Host;
public sealed class MoveException(string message) : Exception(message);

public static class Moves
{
    private static RunManager Runs => RunManager.Instance;
    private static RunState Run => Runs.State ?? throw new MoveException("no run in progress");
    private static Player Me => LocalContext.GetMe(Run) ?? throw new MoveException("no local player");
    private static CombatState Combat => CombatManager.Instance.DebugOnlyGetState() ?? throw new MoveException("not in combat");
    private static NRewardsScreen Rewards => NRewardsScreen.Current ?? throw new MoveException("the rewards screen is not open");
    public static EventModel Event => Room<EventRoom>("event").Event;
    private static void Require(bool condition, string message) { if (!condition) throw new MoveException(message); }
    private static void NoOpenChoice() => Require(CardSelectCmd.Selector == null, "a card choice is open (choose first)");
    private static T Room<T>(string what) where T : AbstractRoom => Run.CurrentRoom as T ?? throw new MoveException($"not in a {what}");

    private static T At<T>(IReadOnlyList<T> items, int? index, string what)
    {
        Require(index >= 0 && index < items.Count, $"no {what} {index}");
        return items[index!.Value];
    }

    // On the map, with nothing else open.
    private static void OnMap()
    {
        Require(!Runs.IsGameOver && !Runs.IsVictory, "the run is over (endrun)");
        Require(!CombatManager.Instance.IsInProgress, "in combat");
        Require(NRewardsScreen.Current == null, "the rewards screen is open (leave it first)");
        NoOpenChoice();
    }

    // ── Run start and map ──

    // A new run from the main menu, launched the way the game launches one; act 0 is entered.
    public static RunState StartRun(string character, string? seed = null, int ascension = 0)
    {
        Require(!Runs.IsInProgress, "a run is already in progress");
        var model = ModelDb.Character(character)
                    ?? throw new MoveException($"unknown character '{character}' ({string.Join(", ", ModelDb.AllCharacters.Select(c => c.GetType().Name))})");
        var canonicalSeed = SeedHelper.CanonicalizeSeed(seed ?? "") is { Length: > 0 } s ? s : SeedHelper.RandomSeed();
        var player = Player.CreateForNewRun(model, UnlockState.all, LocalContext.NetId ?? 1UL);
        var acts = ActModel.GetRandomList(new Rng((uint)StringHelper.GetDeterministicHashCode(canonicalSeed)), UnlockState.all)
            .Select(a => a.ToMutable()).ToList();
        var state = RunState.CreateForNewRun(new List<Player> { player }, acts, Array.Empty<ModifierModel>(), GameMode.Standard, ascension, canonicalSeed);
        SaveManager.Instance.DeleteCurrentRun();
        Runs.SetUpNewSinglePlayer(state, shouldSave: true);
        Core.Assets.PreloadManager.LoadRunAssets(state.Players.Select(p => p.Character)).Wait();
        Core.Assets.PreloadManager.LoadActAssets(state.Act).Wait();
        Runs.FinalizeStartingRelics().Wait();
        Runs.Launch();
        Runs.GenerateRooms();
        NGame.Instance?.RootSceneContainer.SetCurrentScene(NRun.Create(state));
        Runs.EnterAct(0).Wait();
        return state;
    }

    // Opens the map screen; returns the points that can be travelled to.
    public static IReadOnlyList<MapPoint> OpenMap() { OnMap(); NRun.Instance?.MapScreen.Open(); return Run.Map!.GetTravelablePoints(Run.CurrentMapCoord).ToList(); }

    // Travels to a point linked to the current one (row 0 at an act's start) and enters its room.
    public static AbstractRoom EnterNode(int col, int row)
    {
        OnMap();
        Require(NRun.Instance?.MapScreen.IsOpen != false, "the map is not open (map)");
        Require(Run.Map!.GetTravelablePoints(Run.CurrentMapCoord).Any(p => p.Coord == new MapCoord(col, row)), $"({col},{row}) cannot be travelled to from here");
        Runs.EnterMapCoord(new MapCoord(col, row));
        return Run.CurrentRoom!;
    }

    // ── Combat (targets are indices among living enemies) ──

    private static Creature Enemy(int? index) =>
        index == null ? Combat.Enemies.First(e => e.IsAlive) : At(Combat.Enemies.Where(e => e.IsAlive).ToList(), index, "living enemy");
    private static void PlayPhase() { _ = Combat; Require(CombatManager.Instance.IsPlayPhase, "not the play phase"); NoOpenChoice(); }

    public static void PlayCard(int handIndex, int? target = null)
    {
        PlayPhase();
        var card = At(Me.PlayerCombatState!.Hand.Cards, handIndex, "card in hand");
        Require(card.CanPlay(out var reason), reason);
        card.OnPlayWrapper(card.TargetType == TargetType.AnyEnemy ? Enemy(target) : null, false);
    }

    public static void EndTurn() { PlayPhase(); PlayerCmd.EndTurn(Me, canBackOut: true); }

    public static void UsePotion(int slot, int? target = null)
    {
        var potion = At(Me.PotionSlots, slot, "potion slot") ?? throw new MoveException($"no potion in slot {slot}");
        Require(potion.CanUseNow(out var reason), reason);
        if (potion.TargetType == TargetType.AnyEnemy) potion.Target = Enemy(target);
        potion.EnqueueManualUse();
    }

    public static void DiscardPotion(int slot)
    {
        NoOpenChoice();
        (At(Me.PotionSlots, slot, "potion slot") ?? throw new MoveException($"no potion in slot {slot}")).Discard();
    }

    // Answers the open card choice (hand, deck or generic) with these option indices.
    public static void Choose(params int[] indices)
    {
        var choice = CardSelectCmd.Selector ?? throw new MoveException("no card choice is open");
        Require(choice.Choose(indices), $"choose {choice.Count} of 0..{choice.Options.Count - 1}, each once");
    }

    // All enemies die: the game's victory follows.
    public static void Win()
    {
        foreach (var enemy in Combat.Enemies.Where(e => e.IsAlive).ToList()) enemy.LoseHp(enemy.CurrentHp);
        CombatManager.Instance.CheckForCombatEnd();
    }

    // The player dies: the fight is lost and the run is over.
    public static void Lose() { _ = Combat; Me.Creature.LoseHp(Me.Creature.CurrentHp); CombatManager.Instance.CheckForCombatEnd(); }

    // ── Rewards, events ──

    public static void ClaimReward(int index)
    {
        Require(NCardRewardSelectionScreen.Current == null, "the card reward is open (pick a card or leave)");
        At(Rewards.Buttons, index, "reward").OnRelease();
    }

    // Picks an offered card; null skips the choice, leaving the reward on the screen.
    public static void PickRewardCard(int? index)
    {
        var screen = NCardRewardSelectionScreen.Current ?? throw new MoveException("no card reward is open");
        if (index == null) { screen.Close(); return; }
        screen.SelectCard(At(screen.Holders, index, "card"));
    }

    // The rewards screen's proceed button (after a boss it moves to the next act).
    public static void LeaveRewards() { NoOpenChoice(); Rewards.OnProceedButtonPressed(); }

    public static void ChooseEventOption(int index)
    {
        NoOpenChoice();
        Require(NRewardsScreen.Current == null, "the rewards screen is open");
        At(Event.CurrentOptions, index, "option").Chosen();
    }

    private static CrystalSphereMinigame Sphere =>
        (Event as CrystalSphere)?.Minigame is { IsFinished: false } game ? game : throw new MoveException("no crystal sphere is being played");

    public static void SetSphereTool(string tool)
    {
        Require(Enum.TryParse<ToolType>(tool, true, out var type), $"tools: {string.Join(", ", Enum.GetNames<ToolType>())}");
        Sphere.SetTool(type);
    }

    public static void ClickSphereCell(int x, int y)
    {
        var cell = Sphere.GetCell(x, y) ?? throw new MoveException($"no cell ({x},{y})");
        Require(!cell.IsRevealed, "cell already revealed");
        Sphere.CellClicked(cell);
    }

    // ── Shop, rest site, treasure ──

    // Clicks a shop entry: section card (character cards, then colorless), potion, relic, or remove.
    public static void Buy(string section, int index = 0)
    {
        var inv = Room<MerchantRoom>("shop").Inventory!;
        NoOpenChoice();
        MerchantEntry entry = section.ToLowerInvariant() switch
        {
            "card" => At(inv.CharacterCardEntries.Concat(inv.ColorlessCardEntries).ToList(), index, "card"),
            "potion" => At(inv.PotionEntries, index, "potion"),
            "relic" => At(inv.RelicEntries, index, "relic"),
            "remove" => inv.CardRemovalEntry,
            _ => throw new MoveException("sections: card, potion, relic, remove"),
        };
        Require(entry.IsStocked, "sold out");
        Require(entry.CanPurchase, "cannot buy (gold or potion slots)");
        entry.OnTryPurchaseWrapper();
    }

    public static void Rest(int index)
    {
        var room = Room<RestSiteRoom>("rest site");
        Require(!room.HasChosen, "already rested here");
        At(room.Options, index, "option");
        Runs.RestSiteSynchronizer.ChooseLocalOption(index);
    }

    public static void OpenChest()
    {
        Require(!Room<TreasureRoom>("treasure room").IsOpened, "the chest is open");
        Room<TreasureRoom>("treasure room").DoNormalRewards();
    }

    // Takes the chest relic at the index, or skips it (null).
    public static void PickChestRelic(int? index)
    {
        var room = Room<TreasureRoom>("treasure room");
        Require(room.IsOpened && !room.HasPicked, room.IsOpened ? "already picked" : "the chest is closed");
        if (index != null) At(room.RelicOptions, index, "relic");
        Runs.TreasureRoomRelicSynchronizer.PickRelicLocally(index);
    }

    // ── Console, run end, history ──

    public static string ConsoleCommand(string text) => (NGame.Instance ?? throw new MoveException("the game is not set up")).DevConsole.Submit(text);

    // Ends the run as won, died or abandoned (a saved run can be abandoned from the main menu).
    public static void EndRun(string how)
    {
        if (!Runs.IsInProgress && how == "abandoned" && SaveManager.Instance.HasRunSave) { Runs.AbandonSavedRun(); return; }
        _ = Run;
        switch (how)
        {
            case "won":
                Require(!Runs.IsGameOver, "the player died");
                Runs.EndRun(victory: true);
                break;
            case "died":
                if (CombatManager.Instance.IsInProgress) Lose();
                else Me.Creature.LoseHp(Me.Creature.CurrentHp);
                Runs.EndRun(victory: false);
                break;
            case "abandoned":
                Runs.AbandonRun();
                break;
            default:
                throw new MoveException("endrun won|died|abandoned");
        }
    }

    public static NRunHistory OpenRunHistory() =>
        (NGame.Instance?.MainMenu ?? throw new MoveException("not on the main menu")).SubmenuStack.PushSubmenuType<NRunHistory>();

    // ── What is on screen ──

    private static string List<T>(IEnumerable<T> items, Func<T, string> show) => string.Join(", ", items.Select((x, i) => $"{i} {show(x)}"));

    public static string Describe()
    {
        if (Runs.State is not { } run)
        {
            var history = NGame.Instance?.MainMenu?.SubmenuStack.Current as NRunHistory;
            return (SaveManager.Instance.HasRunSave ? "Main menu (a saved run exists: endrun abandoned)" : "Main menu")
                   + (history == null ? "" : $"\nRun history: {history.RunNames.Count} runs; {history.DetailsText}");
        }
        var me = LocalContext.GetMe(run)!;
        var sb = new StringBuilder($"Run {me.Character.GetType().Name} A{run.AscensionLevel} seed {run.Rng.StringSeed} | act {run.CurrentActIndex + 1}/{run.Acts.Count} "
            + $"{run.Act.Id.Entry} | floor {run.TotalFloor} | HP {me.Creature.CurrentHp}/{me.Creature.MaxHp} gold {me.Gold} | room {run.CurrentRoom?.GetType().Name ?? "-"}");
        sb.Append($"\n  potions: {List(me.PotionSlots, p => p?.Id.Entry ?? "-")}\n  relics: {string.Join(", ", me.Relics.Select(r => r.Id.Entry))}");
        if (Runs.IsGameOver) sb.Append("\nGame over (endrun died)");
        if (Runs.IsVictory) sb.Append("\nVictory (endrun won)");
        if (CombatManager.Instance.DebugOnlyGetState() is { } combat && me.PlayerCombatState is { } pcs)
            sb.Append($"\nCombat round {combat.RoundNumber} | energy {pcs.Energy}/{pcs.MaxEnergy} block {me.Creature.Block} | draw {pcs.DrawPile.Cards.Count} "
                      + $"discard {pcs.DiscardPile.Cards.Count} exhaust {pcs.ExhaustPile.Cards.Count}")
              .Append($"\n  hand: {List(pcs.Hand.Cards, c => $"{c.Id.Entry}({c.EnergyCost.GetWithModifiers(CostModifiers.All)})")}")
              .Append($"\n  enemies: {List(combat.Enemies.Where(e => e.IsAlive), e => $"{e.Name} {e.CurrentHp}/{e.MaxHp} block {e.Block} intent {e.Monster?.NextMove?.Id}")}");
        if (CardSelectCmd.Selector is { } choice) sb.Append($"\nCard choice ({choice.Kind}, choose {choice.Count}): {List(choice.Options, c => c.Id.Entry)}");
        if (NRewardsScreen.Current is { } rewards)
            sb.Append($"\nRewards{(rewards.IsTerminal ? " (terminal: proceed = next act)" : "")}: {List(rewards.Buttons, b => b.Text)}");
        if (NCardRewardSelectionScreen.Current is { } cards) sb.Append($"\nCard reward: {List(cards.Holders, h => h.CardNode?.Model?.Id.Entry ?? "")}");
        string Entry(MerchantEntry e) => $"{e.Description} {e.Cost}g{(e.IsStocked ? "" : " (sold)")}";
        sb.Append(run.CurrentRoom switch
        {
            EventRoom { Event: CrystalSphere { Minigame: { IsFinished: false } game } ev } =>
                $"\nEvent {ev.Id.Entry}: crystal sphere {CrystalSphereMinigame.Size}x{CrystalSphereMinigame.Size}, tool {game.CrystalSphereTool}, {game.DivinationsLeft} divinations left",
            EventRoom { Event: var ev } => $"\nEvent {ev.Id.Entry}: {List(ev.CurrentOptions, o => o.TextKey)}",
            MerchantRoom { Inventory: { } inv } => $"\nShop: card [{List(inv.CharacterCardEntries.Concat(inv.ColorlessCardEntries), Entry)}] "
                + $"potion [{List(inv.PotionEntries, Entry)}] relic [{List(inv.RelicEntries, Entry)}] remove {Entry(inv.CardRemovalEntry)}",
            RestSiteRoom rest => $"\nRest site{(rest.HasChosen ? " (done)" : "")}: {List(rest.Options, o => o.OptionId)}",
            TreasureRoom chest => chest.IsOpened ? $"\nChest open{(chest.HasPicked ? " (picked)" : "")}: {List(chest.RelicOptions, r => r.Id.Entry)}" : "\nChest closed",
            _ => "",
        });
        if (NRun.Instance?.MapScreen.IsOpen == true && run.Map is { } map)
            sb.Append($"\nMap open; can go to: {string.Join(", ", map.GetTravelablePoints(run.CurrentMapCoord).Select(p => $"({p.Coord.col},{p.Coord.row}) {p.PointType}"))}");
        return sb.ToString();
    }
}
