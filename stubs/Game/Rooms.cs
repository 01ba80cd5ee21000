// Part of the game stand-in (stubs/Game): rooms (combat, event, shop, rest site, treasure),
// rewards, events with the crystal-sphere minigame, shop entries and rest-site options.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Merchant;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Encounters;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Rooms
{
    public abstract class AbstractRoom
    {
        public abstract void Enter(RunState state);
        // Events: the crystal sphere in column 2, the shrine elsewhere.
        public static AbstractRoom Create(MapPoint point, RunState state) => point.PointType switch
        {
            MapPointType.Monster => new CombatRoom(point.PointType,
                state.Rng.Get(RunRngType.Encounters).NextInt(2) == 0 ? new BeetlePair() : new LoneCrab()),
            MapPointType.Elite => new CombatRoom(point.PointType, new GolemElite()),
            MapPointType.Boss => new CombatRoom(point.PointType, new ThornQueenBoss()),
            MapPointType.Event => new EventRoom(point.Coord.col == 2 ? new Events.Custom.CrystalSphereEvent.CrystalSphere() : new MossyShrine()),
            MapPointType.Shop => new MerchantRoom(),
            MapPointType.RestSite => new RestSiteRoom(),
            _ => new TreasureRoom(),
        };
        internal static T Pick<T>(Rng rng, IReadOnlyList<Func<T>> pool) => pool[rng.NextInt(pool.Count)]();
        internal static List<T> PickDistinct<T>(Rng rng, IReadOnlyList<Func<T>> pool, int count)
        {
            var order = pool.ToList();
            rng.Shuffle(order);
            return order.Take(count).Select(make => make()).ToList();
        }
    }

    public class CombatRoom(MapPointType pointType, EncounterModel encounter) : AbstractRoom
    {
        public MapPointType PointType { get; } = pointType;
        public EncounterModel Encounter { get; } = encounter;
        public bool IsBoss => PointType == MapPointType.Boss;
        public int CombatsFought { get; internal set; }
        public List<Reward> Rewards { get; } = new();
        public override void Enter(RunState state) => CombatManager.Instance.SetUpCombat(new CombatState(Encounter, state, state.Players, this));
        // After a won fight: gold, maybe a potion, a relic from elites and bosses, a card choice.
        // The boss's rewards screen is terminal (leaving it moves on); the others reopen the map.
        public void OnCombatWon()
        {
            var state = RunManager.Instance.State!;
            var player = state.Players[0];
            var rng = state.Rng.Get(RunRngType.Rewards);
            Rewards.Clear();
            Rewards.Add(new GoldReward(player, PointType switch { MapPointType.Boss => 50, MapPointType.Elite => 30, _ => rng.NextInt(10, 20) }));
            if (rng.NextInt(2) == 0) Rewards.Add(new PotionReward(player, Pick(rng, ModelDb.PotionPool)));
            if (PointType != MapPointType.Monster) Rewards.Add(new RelicReward(player, Pick(rng, ModelDb.RelicPool)));
            Rewards.Add(new CardReward(player, PickDistinct(player.PlayerRng.Get(PlayerRngType.CardRewards), ModelDb.CardPool, 3)));
            NRewardsScreen.ShowScreen(Rewards, isTerminal: IsBoss, onClosed: IsBoss ? null : () => NRun.Instance?.MapScreen.Open());
        }
    }

    public class EventRoom(EventModel eventModel) : AbstractRoom
    {
        public EventModel Event { get; } = eventModel;
        public override void Enter(RunState state) => Event.Begin(state.Players[0], state);
    }

    public class MerchantRoom : AbstractRoom
    {
        public MerchantInventory? Inventory { get; private set; }
        public override void Enter(RunState state) => Inventory = new MerchantInventory(state.Players[0], state.Rng.Get(RunRngType.Shops));
    }

    public class RestSiteRoom : AbstractRoom
    {
        public IReadOnlyList<RestSiteOption> Options { get; } = new RestSiteOption[] { new HealRestSiteOption(), new SmithRestSiteOption() };
        public bool HasChosen { get; private set; }
        public override void Enter(RunState state) => HasChosen = false;
        public void Choose(Player player, int index)
        {
            if (HasChosen || index < 0 || index >= Options.Count) return;
            HasChosen = true;
            Options[index].OnSelect(player);
        }
    }

    public class TreasureRoom : AbstractRoom
    {
        private RunState? _state;
        public bool IsOpened { get; private set; }
        public bool HasPicked { get; private set; }
        public List<RelicModel> RelicOptions { get; } = new();
        public override void Enter(RunState state) => _state = state;
        // Opens the chest: its relic is offered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoNormalRewards() { if (IsOpened) return; IsOpened = true; RelicOptions.Add(Pick(_state!.Rng.Get(RunRngType.Treasure), ModelDb.RelicPool)); }
        public void PickRelic(Player player, int? index)
        {
            if (!IsOpened || HasPicked) return;
            HasPicked = true;
            if (index is { } i && i >= 0 && i < RelicOptions.Count) player.ObtainRelic(RelicOptions[i]);
        }
    }
}

namespace MegaCrit.Sts2.Core.Rewards
{
    public abstract class Reward(Player player)
    {
        public Player Player { get; } = player;
        public bool IsClaimed { get; protected set; }
        public abstract string Description { get; }
        // The player takes the reward (a card reward opens its card choice first).
        public abstract void OnSelect();
    }

    public class GoldReward(Player player, int amount) : Reward(player)
    {
        public int Amount { get; } = amount;
        public override string Description => $"{Amount} Gold";
        public override void OnSelect() { Player.Gold += Amount; IsClaimed = true; }
    }

    public class PotionReward(Player player, PotionModel potion) : Reward(player)
    {
        public PotionModel Potion { get; } = potion;
        public override string Description => $"Potion: {Potion.Id.Entry}";
        public override void OnSelect() => IsClaimed = Player.AddPotion(Potion);
    }

    public class RelicReward(Player player, RelicModel relic) : Reward(player)
    {
        public RelicModel Relic { get; } = relic;
        public override string Description => $"Relic: {Relic.Id.Entry}";
        public override void OnSelect() { Player.ObtainRelic(Relic); IsClaimed = true; }
    }

    public class CardReward(Player player, IReadOnlyList<CardModel> cards) : Reward(player)
    {
        public IReadOnlyList<CardModel> Cards { get; } = cards;
        public override string Description => "Add a card to your deck";
        public override void OnSelect() => NCardRewardSelectionScreen.ShowScreen(this);
        public void TakeCard(CardModel card) { Player.AddCardToDeck(card); IsClaimed = true; }
    }
}

namespace MegaCrit.Sts2.Core.Events
{
    public class EventOption(string textKey, Action onChosen, bool isProceed = false)
    {
        public string TextKey { get; } = textKey;
        public bool IsProceed { get; } = isProceed;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Chosen() => onChosen();
    }

    public abstract class EventModel : AbstractModel
    {
        private List<EventOption> _options = new();
        protected override string Category => "EVENT";
        public IReadOnlyList<EventOption> CurrentOptions => _options;
        public Player Owner { get; private set; } = null!;
        protected RunState State { get; private set; } = null!;
        public bool IsFinished { get; private set; }
        public void Begin(Player owner, RunState state) { (Owner, State) = (owner, state); OnBegin(); }
        protected abstract void OnBegin();
        protected void SetOptions(params EventOption[] options) => _options = options.ToList();
        protected EventOption LeaveOption() => new($"{Id.Entry}.LEAVE", Finish, isProceed: true);
        // The event is over; the map opens.
        private void Finish() { IsFinished = true; _options = new List<EventOption>(); NRun.Instance?.MapScreen.Open(); }
    }

    // Pray (heal), study (choose one of three cards), offer 15 gold (a relic), or leave.
    public sealed class MossyShrine : EventModel
    {
        protected override void OnBegin() => SetOptions(
            new EventOption("MOSSY_SHRINE.PRAY", () =>
            {
                Owner.Creature.Heal(10);
                SetOptions(LeaveOption());
            }),
            new EventOption("MOSSY_SHRINE.STUDY", () =>
            {
                SetOptions();
                var offer = Rooms.AbstractRoom.PickDistinct(Owner.PlayerRng.Get(PlayerRngType.CardRewards), ModelDb.CardPool, 3);
                CardSelectCmd.FromCards(Owner, offer, chosen =>
                {
                    foreach (var card in chosen) Owner.AddCardToDeck(card);
                    SetOptions(LeaveOption());
                });
            }),
            new EventOption("MOSSY_SHRINE.OFFER", () =>
            {
                Owner.Gold = Math.Max(0, Owner.Gold - 15);
                SetOptions(LeaveOption());
                var relic = Rooms.AbstractRoom.Pick(State.Rng.Get(RunRngType.Events), ModelDb.RelicPool);
                NRewardsScreen.ShowScreen(new List<Reward> { new RelicReward(Owner, relic) }, false, null);
            }),
            LeaveOption());
    }
}

namespace MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent
{
    // Gaze into the sphere (the minigame, then the gold found) or leave.
    public sealed class CrystalSphere : EventModel
    {
        public CrystalSphereMinigame? Minigame { get; private set; }
        protected override void OnBegin() => SetOptions(
            new EventOption("CRYSTAL_SPHERE.GAZE", () =>
            {
                SetOptions();
                Minigame = new CrystalSphereMinigame(State.Rng.Get(RunRngType.Events), gold =>
                {
                    SetOptions(LeaveOption());
                    NRewardsScreen.ShowScreen(new List<Reward> { new GoldReward(Owner, gold) }, false, null);
                });
            }),
            LeaveOption());
    }

    public class CrystalSphereCell(int x, int y, int gold)
    {
        public int X { get; } = x;
        public int Y { get; } = y;
        public int Gold { get; } = gold;
        public bool IsRevealed { get; internal set; }
    }

    // A 5x5 sphere of hidden cells; four divinations reveal cells (the big tool reveals a cross for two).
    public class CrystalSphereMinigame
    {
        public enum CrystalSphereToolType { Small, Big }
        public const int Size = 5;
        private readonly List<CrystalSphereCell> _cells;
        private readonly Action<int> _onFinished;
        public CrystalSphereMinigame(Rng rng, Action<int> onFinished)
        {
            _onFinished = onFinished;
            _cells = Enumerable.Range(0, Size * Size).Select(i => new CrystalSphereCell(i % Size, i / Size, rng.NextInt(4) == 0 ? 10 : 0)).ToList();
        }
        public CrystalSphereToolType CrystalSphereTool { get; private set; } = CrystalSphereToolType.Small;
        public int DivinationsLeft { get; private set; } = 4;
        public int GoldFound { get; private set; }
        public bool IsFinished { get; private set; }
        public CrystalSphereCell? GetCell(int x, int y) => _cells.FirstOrDefault(c => c.X == x && c.Y == y);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTool(CrystalSphereToolType tool) => CrystalSphereTool = tool;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CellClicked(CrystalSphereCell clickedCell)
        {
            if (IsFinished || clickedCell.IsRevealed) return;
            var big = CrystalSphereTool == CrystalSphereToolType.Big && DivinationsLeft >= 2;
            foreach (var cell in _cells.Where(c => !c.IsRevealed && (c == clickedCell || big && Math.Abs(c.X - clickedCell.X) + Math.Abs(c.Y - clickedCell.Y) == 1)))
            {
                cell.IsRevealed = true;
                GoldFound += cell.Gold;
            }
            DivinationsLeft -= big ? 2 : 1;
            if (DivinationsLeft > 0) return;
            IsFinished = true;
            _onFinished(GoldFound);
        }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Merchant
{
    public abstract class MerchantEntry(Player player, int cost)
    {
        public Player Player { get; } = player;
        public int Cost { get; } = cost;
        public bool IsStocked { get; private set; } = true;
        public abstract string Description { get; }
        public virtual bool CanPurchase => IsStocked && Player.Gold >= Cost;
        // The player clicks the entry: bought when affordable; false when not.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OnTryPurchaseWrapper() { if (!CanPurchase) return false; Buy(); return true; }
        protected void Buy() { Player.Gold -= Cost; Grant(); IsStocked = false; }
        protected abstract void Grant();
    }

    public class MerchantCardEntry(Player player, CardModel card, int cost) : MerchantEntry(player, cost)
    {
        public CardModel Card { get; } = card;
        public override string Description => $"Card {Card.Id.Entry}";
        protected override void Grant() => Player.AddCardToDeck(Card);
    }

    public class MerchantPotionEntry(Player player, PotionModel potion, int cost) : MerchantEntry(player, cost)
    {
        public PotionModel Potion { get; } = potion;
        public override string Description => $"Potion {Potion.Id.Entry}";
        public override bool CanPurchase => base.CanPurchase && Player.HasOpenPotionSlot;
        protected override void Grant() => Player.AddPotion(Potion);
    }

    public class MerchantRelicEntry(Player player, RelicModel relic, int cost) : MerchantEntry(player, cost)
    {
        public RelicModel Relic { get; } = relic;
        public override string Description => $"Relic {Relic.Id.Entry}";
        protected override void Grant() => Player.ObtainRelic(Relic);
    }

    public class MerchantCardRemovalEntry(Player player, int cost) : MerchantEntry(player, cost)
    {
        private CardModel? _chosen;
        public override string Description => "Remove a card";
        // Opens the deck choice; the chosen card is removed and paid for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnTryPurchaseWrapper()
        {
            if (!CanPurchase || Player.Deck.Cards.Count == 0) return false;
            CardSelectCmd.FromDeck(Player, Player.Deck.Cards.ToList(), chosen =>
            {
                _chosen = chosen[0];
                Buy();
            });
            return true;
        }
        protected override void Grant() => Player.RemoveCardFromDeck(_chosen!);
    }

    public class MerchantInventory(Player player, Rng rng)
    {
        public IReadOnlyList<MerchantCardEntry> CharacterCardEntries { get; } =
            Rooms.AbstractRoom.PickDistinct(rng, ModelDb.CardPool, 3).Select(card => new MerchantCardEntry(player, card, rng.NextInt(45, 60))).ToList();
        public IReadOnlyList<MerchantCardEntry> ColorlessCardEntries { get; } =
            new[] { new MerchantCardEntry(player, Rooms.AbstractRoom.Pick(rng, ModelDb.ColorlessPool), 80) };
        public IReadOnlyList<MerchantPotionEntry> PotionEntries { get; } =
            Enumerable.Range(0, 2).Select(_ => new MerchantPotionEntry(player, Rooms.AbstractRoom.Pick(rng, ModelDb.PotionPool), 40)).ToList();
        public IReadOnlyList<MerchantRelicEntry> RelicEntries { get; } =
            new[] { new MerchantRelicEntry(player, Rooms.AbstractRoom.Pick(rng, ModelDb.RelicPool), 120) };
        public MerchantCardRemovalEntry CardRemovalEntry { get; } = new(player, 50);
    }
}

namespace MegaCrit.Sts2.Core.Entities.RestSite
{
    public abstract class RestSiteOption
    {
        public abstract string OptionId { get; }
        public abstract void OnSelect(Player player);
    }

    // Rest: heal 30% of max HP.
    public sealed class HealRestSiteOption : RestSiteOption
    {
        public override string OptionId => "HEAL";
        public override void OnSelect(Player player) => player.Creature.Heal(player.Creature.MaxHp * 3 / 10);
    }

    // Smith: upgrade a card of the deck.
    public sealed class SmithRestSiteOption : RestSiteOption
    {
        public override string OptionId => "SMITH";
        public override void OnSelect(Player player) =>
            CardSelectCmd.FromDeck(player, player.Deck.Cards.Where(c => c.CanUpgrade).ToList(), chosen => chosen.ToList().ForEach(card => card.Upgrade()));
    }
}
