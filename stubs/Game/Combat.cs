// Part of the game stand-in (stubs/Game): combat state and flow, hooks, player commands, card
// choices and the synchronizers that carry the local player's choices.
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Combat
{
    public enum CombatSide { Player, Enemy }

    public class CombatState
    {
        private uint _nextCreatureId;
        private readonly List<Creature> _creatures = new();
        // The players' creatures, then the encounter's monsters (their rngs are taken from the run's).
        public CombatState(EncounterModel encounter, IRunState runState, IReadOnlyList<Player> players, CombatRoom? room)
        {
            (Encounter, RunState, Players, Room) = (encounter, runState, players, room);
            foreach (var player in players) AddCreature(player.Creature);
            var rng = runState.Rng.Get(RunRngType.Encounters);
            foreach (var (monster, slot) in encounter.CreateMonsters().Select((m, i) => (m, i)))
                AddCreature(monster.CreateCreature(rng, $"slot{slot}"));
        }
        public EncounterModel? Encounter { get; }
        public IRunState RunState { get; }
        public IReadOnlyList<Player> Players { get; }
        public CombatRoom? Room { get; }
        public IEnumerable<Creature> Enemies => _creatures.Where(c => c.Monster != null);
        public IEnumerable<Creature> Allies => _creatures.Where(c => c.Player != null);
        public int RoundNumber { get; internal set; }
        public CombatSide CurrentSide { get; internal set; }
        private void AddCreature(Creature creature) { creature.CombatId = _nextCreatureId++; creature.CombatState = this; _creatures.Add(creature); }
    }

    public class CombatManager
    {
        private CombatState? _state;
        public static CombatManager Instance { get; } = new();
        public bool IsInProgress { get; private set; }
        public bool IsPlayPhase { get; set; }
        public CombatState? DebugOnlyGetState() => _state;
        // Starts the fight: combat copies of the deck shuffled into the draw pile, then round 1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUpCombat(CombatState state)
        {
            _state = state;
            IsInProgress = true;
            foreach (var player in state.Players)
            {
                var pcs = new PlayerCombatState(player);
                foreach (var card in player.Deck.Cards) pcs.DrawPile.Add(card.CreateCombatCopy());
                pcs.DrawPile.Shuffle(player.PlayerRng.Get(PlayerRngType.Shuffle));
                player.PlayerCombatState = pcs;
            }
            StartPlayerTurn(state);
        }
        private void StartPlayerTurn(CombatState state)
        {
            state.RoundNumber++;
            state.CurrentSide = CombatSide.Player;
            foreach (var player in state.Players)
            {
                player.Creature.Block = 0;
                player.PlayerCombatState!.Energy = player.PlayerCombatState.MaxEnergy;
                player.PlayerCombatState.Draw(5);
            }
            IsPlayPhase = true;
        }
        // The players' turn ends: hands are discarded, the enemies act, the next round starts.
        public void EndPlayerTurn()
        {
            if (_state is not { } state || !IsInProgress) return;
            IsPlayPhase = false;
            foreach (var player in state.Players) player.PlayerCombatState?.DiscardHand();
            state.CurrentSide = CombatSide.Enemy;
            foreach (var enemy in state.Enemies.Where(e => e.IsAlive).ToList()) { enemy.Block = 0; enemy.Monster!.TakeTurn(state); }
            if (CheckForCombatEnd()) return;
            foreach (var enemy in state.Enemies.Where(e => e.IsAlive)) enemy.Monster!.RollMove();
            StartPlayerTurn(state);
        }
        // Ends the fight when all enemies or all players are dead; true when it ended.
        public bool CheckForCombatEnd()
        {
            if (_state is not { } state || !IsInProgress) return false;
            if (state.Allies.All(a => a.IsDead)) { LoseCombat(); return true; }
            if (!state.Enemies.All(e => e.IsDead)) return false;
            IsPlayPhase = false;
            Hooks.Hook.AfterCombatVictory(state.RunState, state, state.Room!);
            Hooks.Hook.AfterCombatEnd(state.RunState, state, state.Room!);
            Finish(state);
            state.Room?.OnCombatWon();
            return true;
        }
        // The players lost: the fight ends and the run is over.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoseCombat()
        {
            if (_state is not { } state) return;
            IsPlayPhase = false;
            Hooks.Hook.AfterCombatEnd(state.RunState, state, state.Room!);
            Finish(state);
            RunManager.Instance.OnPlayersDied();
        }
        private void Finish(CombatState state)
        {
            CardSelectCmd.CancelOpenChoice();
            foreach (var player in state.Players) { player.PlayerCombatState = null; player.Creature.LeaveCombat(); }
            _state = null;
            IsInProgress = IsPlayPhase = false;
        }
        internal void Reset() { if (_state != null) Finish(_state); }
    }
}

namespace MegaCrit.Sts2.Core.Hooks
{
    // Moments that relics (and mods) react to.
    public static class Hook
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeforePotionUsed(IRunState runState, CombatState combatState, PotionModel potion, Creature? target)
        {
            foreach (var relic in combatState.Players.SelectMany(p => p.Relics).ToList()) relic.BeforePotionUsed(potion);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterCombatVictory(IRunState runState, CombatState combatState, CombatRoom room)
        {
            foreach (var relic in combatState.Players.SelectMany(p => p.Relics).ToList()) relic.AfterCombatVictory(combatState);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterCombatEnd(IRunState runState, CombatState combatState, CombatRoom room) { if (room != null) room.CombatsFought++; }
    }
}

namespace MegaCrit.Sts2.Core.Commands
{
    using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;

    public static class PlayerCmd
    {
        // The end-turn button: the player's turn ends and the enemies act.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndTurn(Player player, bool canBackOut) => CombatManager.Instance.EndPlayerTurn();
    }

    // Card choices: opens the choice (and its screen); when the player has chosen, the choice is
    // synced and logged, the screen closes and the effect runs.
    public static class CardSelectCmd
    {
        // The card choice open now, or null.
        public static CardChoice? Selector { get; private set; }
        public static CardChoice FromHand(Player player, Func<CardModel, bool> filter, Action<IReadOnlyList<CardModel>> then, int count = 1)
        {
            var hand = NRun.Instance?.Hand;
            hand?.Bind(player.PlayerCombatState!.Hand);
            hand?.SelectCards(filter);
            return Open(new CardChoice(player, PlayerChoiceType.CombatCardSelection, player.PlayerCombatState!.Hand.Cards.Where(filter).ToList(), count, then));
        }
        public static CardChoice FromDeck(Player player, IReadOnlyList<CardModel> cards, Action<IReadOnlyList<CardModel>> then, int count = 1)
        {
            var screen = NDeckCardSelectScreen.Create(cards);
            NRun.Instance?.ShowOverlay(screen);
            return Open(new CardChoice(player, PlayerChoiceType.DeckCardSelection, cards, count, then) { Screen = screen });
        }
        // Among cards in no pile yet (e.g. an event's offer).
        public static CardChoice FromCards(Player player, IReadOnlyList<CardModel> cards, Action<IReadOnlyList<CardModel>> then, int count = 1) =>
            Open(new CardChoice(player, PlayerChoiceType.CanonicalCardSelection, cards, count, then));
        private static CardChoice Open(CardChoice choice) => Selector = choice;
        internal static void Resolve(CardChoice choice, IReadOnlyList<int> indices)
        {
            var cards = indices.Select(i => choice.Options[i]).ToList();
            var sync = RunManager.Instance.PlayerChoiceSynchronizer;
            sync.SyncLocalChoice(choice.Player, sync.ReserveChoiceId(), PlayerChoiceResult.FromCards(choice.Kind, cards, indices));
            LogChoice(choice.Player, cards);
            Close(choice);
            choice.Then(cards);
        }
        internal static void CancelOpenChoice() { if (Selector != null) Close(Selector); }
        private static void Close(CardChoice choice)
        {
            if (Selector == choice) Selector = null;
            NRun.Instance?.Hand.EndSelection();
            if (choice.Screen is not { } screen || !GodotObject.IsInstanceValid(screen)) return;
            screen.GetParent()?.RemoveChild(screen);
            screen.QueueFree();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogChoice(Player player, IEnumerable<CardModel> cards) =>
            GD.Print($"[CardSelect] player {player.NetId} chose [{string.Join(", ", cards.Select(c => c.Id.Entry))}]");
    }
}

namespace MegaCrit.Sts2.Core.GameActions
{
    // An open card choice: the options, how many to choose, and what happens after.
    public class CardChoice(Player player, PlayerChoiceType kind, IReadOnlyList<CardModel> options, int count, Action<IReadOnlyList<CardModel>> then)
    {
        public Player Player { get; } = player;
        public PlayerChoiceType Kind { get; } = kind;
        public IReadOnlyList<CardModel> Options { get; } = options;
        public int Count { get; } = Math.Min(count, options.Count);
        internal Action<IReadOnlyList<CardModel>> Then { get; } = then;
        public Node? Screen { get; init; }
        // Chooses the options at these indices; false (and nothing happens) when they are not valid.
        public bool Choose(params int[] indices)
        {
            if (CardSelectCmd.Selector != this || indices.Length != Count || indices.Distinct().Count() != Count
                || indices.Any(i => i < 0 || i >= Options.Count)) return false;
            CardSelectCmd.Resolve(this, indices);
            return true;
        }
    }
}

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
    public enum PlayerChoiceType { CardSelection, CanonicalCardSelection, CombatCardSelection, DeckCardSelection, MutableCardSelection }

    // A player's answer to a choice, in the form it is synced in (plain indexes only for CardSelection).
    public class PlayerChoiceResult
    {
        private IReadOnlyList<CardModel> _cards = Array.Empty<CardModel>();
        private IReadOnlyList<int>? _indexes;
        public PlayerChoiceType ChoiceType { get; private init; }
        public static PlayerChoiceResult FromCards(PlayerChoiceType type, IReadOnlyList<CardModel> cards, IReadOnlyList<int> indexes) =>
            new() { ChoiceType = type, _cards = cards, _indexes = type == PlayerChoiceType.CardSelection ? indexes : null };
        public IReadOnlyList<int>? AsIndexes() => _indexes;
        public IEnumerable<CardModel> AsCanonicalCards() => _cards;
        public IEnumerable<CardModel> AsCombatCards() => _cards;
        public IEnumerable<CardModel> AsDeckCards() => _cards;
        public IEnumerable<CardModel> AsMutableCards() => _cards;
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Game
{
    // Keeps each local choice by id, as sent to the other players.
    public class PlayerChoiceSynchronizer
    {
        private uint _nextChoiceId;
        public Dictionary<uint, (ulong PlayerNetId, PlayerChoiceResult Result)> SentChoices { get; } = new();
        public uint ReserveChoiceId() => _nextChoiceId++;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncLocalChoice(Player player, uint choiceId, PlayerChoiceResult result) => SentChoices[choiceId] = (player.NetId, result);
    }

    public class EventSynchronizer
    {
        // The local player's current event, or null outside an event room.
        public Events.EventModel? GetLocalEvent() => (RunManager.Instance.State?.CurrentRoom as EventRoom)?.Event;
    }

    public class RestSiteSynchronizer
    {
        // The local player picks the rest-site option at this index.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChooseLocalOption(int index)
        {
            if (RunManager.Instance.State is { CurrentRoom: RestSiteRoom room } state) room.Choose(state.Players[0], index);
        }
    }

    public class TreasureRoomRelicSynchronizer
    {
        // The local player takes the chest relic at this index, or skips it (null).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickRelicLocally(int? index)
        {
            if (RunManager.Instance.State is { CurrentRoom: TreasureRoom room } state) room.PickRelic(state.Players[0], index);
        }
    }
}
