// Part of the game stand-in (stubs/Game): creatures, players, card piles, orbs and the network
// form of a deck card.
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Orbs;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Unlocks;

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public class Creature(string name, int maxHp, Player? player, MonsterModel? monster)
    {
        private int _maxHp = maxHp;
        private int _currentHp = maxHp;
        private readonly List<PowerModel> _powers = new();
        public string Name { get; } = name;
        public int MaxHp => _maxHp;
        public int CurrentHp => _currentHp;
        public int Block { get; internal set; }
        public IReadOnlyList<PowerModel> Powers => _powers;
        public uint? CombatId { get; internal set; }
        public string? SlotName { get; init; }
        public CombatState? CombatState { get; internal set; }
        public Player? Player { get; } = player;
        public MonsterModel? Monster { get; } = monster;
        public bool IsDead => _currentHp <= 0;
        public bool IsAlive => !IsDead;
        // Damage goes to block first, the rest to HP.
        public void Damage(int amount) { var blocked = Math.Min(Block, Math.Max(0, amount)); Block -= blocked; LoseHp(amount - blocked); }
        public void LoseHp(int amount) => _currentHp = Math.Clamp(_currentHp - Math.Max(0, amount), 0, _maxHp);
        public void Heal(int amount) => _currentHp = IsDead ? 0 : Math.Min(_maxHp, _currentHp + Math.Max(0, amount));
        public void GainBlock(int amount) => Block += Math.Max(0, amount);
        public int GetPowerAmount<T>() where T : PowerModel => _powers.OfType<T>().Sum(p => p.Amount);
        public void GainMaxHp(int amount) { _maxHp += amount; _currentHp += amount; }
        public void ApplyPower<T>(int amount) where T : PowerModel, new()
        {
            var power = _powers.OfType<T>().FirstOrDefault();
            if (power == null) _powers.Add(power = new T());
            power.Amount += amount;
        }
        // After a fight: block and powers go, the creature leaves the combat.
        internal void LeaveCombat()
        {
            Block = 0;
            _powers.Clear();
            CombatState = null;
            CombatId = null;
        }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    // An ordered pile of cards (deck, hand, draw, discard, exhaust); the top is index 0.
    public class CardPile
    {
        private readonly List<CardModel> _cards = new();
        public IReadOnlyList<CardModel> Cards => _cards;
        public event Action<CardModel>? CardAdded;
        public event Action? ContentsChanged;
        public void Add(CardModel card) { _cards.Add(card); CardAdded?.Invoke(card); ContentsChanged?.Invoke(); }
        public bool Remove(CardModel card) { if (!_cards.Remove(card)) return false; ContentsChanged?.Invoke(); return true; }
        public void Clear() { _cards.Clear(); ContentsChanged?.Invoke(); }
        internal void Shuffle(Rng rng) { rng.Shuffle(_cards); ContentsChanged?.Invoke(); }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Orbs
{
    public abstract class OrbModel : AbstractModel
    {
        protected override string Category => "ORB";
        public decimal PassiveVal { get; set; }
        public decimal EvokeVal { get; set; }
    }

    public class OrbQueue(int capacity)
    {
        public int Capacity { get; set; } = capacity;
        public List<OrbModel> Orbs { get; } = new();
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    using MegaCrit.Sts2.Core.Entities.Potions;

    // A player's state within one fight: piles, energy, orbs.
    public class PlayerCombatState(Player player)
    {
        private readonly Player _player = player;
        public CardPile Hand { get; } = new();
        public CardPile DrawPile { get; } = new();
        public CardPile DiscardPile { get; } = new();
        public CardPile ExhaustPile { get; } = new();
        public int Energy { get; set; }
        public int MaxEnergy { get; set; } = player.MaxEnergy;
        public int Stars { get; set; }
        public OrbQueue? OrbQueue { get; } = new(player.BaseOrbSlotCount);
        // Draws cards; an empty draw pile first takes the shuffled discard pile.
        public void Draw(int count)
        {
            for (var i = 0; i < count; i++)
            {
                if (DrawPile.Cards.Count == 0) { MoveAll(DiscardPile, DrawPile); DrawPile.Shuffle(_player.PlayerRng.Get(PlayerRngType.Shuffle)); }
                if (DrawPile.Cards.Count == 0) return;
                var card = DrawPile.Cards[0];
                DrawPile.Remove(card);
                Hand.Add(card);
            }
        }
        public void DiscardHand() => MoveAll(Hand, DiscardPile);
        private static void MoveAll(CardPile from, CardPile to) { foreach (var card in from.Cards.ToList()) to.Add(card); from.Clear(); }
    }

    public class Player
    {
        private readonly List<RelicModel> _relics = new();
        private readonly PotionModel?[] _potionSlots;
        private Player(CharacterModel character, UnlockState unlockState, ulong netId)
        {
            Character = character;
            UnlockState = unlockState;
            NetId = netId;
            Creature = new Creature(character.Id.Entry, character.StartingHp, this, null);
            Gold = character.StartingGold;
            _potionSlots = new PotionModel?[character.PotionSlotCount];
            PlayerRng = new PlayerRngSet((uint)netId);
        }
        // A new player with the character's starting deck and potions.
        public static Player CreateForNewRun(CharacterModel character, UnlockState unlockState, ulong netId)
        {
            var player = new Player(character, unlockState, netId);
            foreach (var card in character.CreateStartingDeck()) player.AddCardToDeck(card);
            foreach (var potion in character.CreateStartingPotions()) player.AddPotion(potion);
            return player;
        }
        public CharacterModel Character { get; }
        public UnlockState UnlockState { get; }
        public ulong NetId { get; }
        public Creature Creature { get; }
        public int Gold { get; set; }
        public int MaxEnergy => Character.MaxEnergy;
        public int BaseOrbSlotCount => Character.BaseOrbSlotCount;
        public CardPile Deck { get; } = new();
        public IReadOnlyList<RelicModel> Relics => _relics;
        public IReadOnlyList<PotionModel?> PotionSlots => _potionSlots;
        public PlayerRngSet PlayerRng { get; private set; }
        public PlayerCombatState? PlayerCombatState { get; internal set; }
        public IRunState RunState { get; private set; } = null!;
        public bool CanRemovePotions => true;
        public bool HasOpenPotionSlot => _potionSlots.Contains(null);
        internal void JoinRun(IRunState runState, string seed)
        {
            RunState = runState;
            PlayerRng = new PlayerRngSet((uint)Helpers.StringHelper.GetDeterministicHashCode(seed + NetId));
        }
        public void AddCardToDeck(CardModel card) { card.Owner = this; Deck.Add(card); }
        public bool RemoveCardFromDeck(CardModel card) => Deck.Remove(card);
        public int GetPotionSlotIndex(PotionModel potion) => Array.IndexOf(_potionSlots, potion);
        // Puts the potion in the first empty slot; false when all are full.
        public bool AddPotion(PotionModel potion)
        {
            var slot = Array.IndexOf(_potionSlots, null);
            if (slot < 0) return false;
            _potionSlots[slot] = potion;
            potion.Owner = this;
            return true;
        }
        internal void RemovePotion(PotionModel potion) { if (GetPotionSlotIndex(potion) is var slot and >= 0) _potionSlots[slot] = null; potion.Owner = null; }
        public void ObtainRelic(RelicModel relic) { relic.Owner = this; _relics.Add(relic); relic.AfterObtained(); }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Multiplayer
{
    // A deck card as sent over the network: its index in the owner's deck.
    public readonly record struct NetDeckCard(uint DeckIndex)
    {
        public static NetDeckCard FromModel(CardModel card)
        {
            var deckCard = card.DeckVersion ?? card;
            var index = deckCard.Owner?.Deck.Cards.ToList().IndexOf(deckCard) ?? -1;
            return index >= 0 ? new NetDeckCard((uint)index) : throw new InvalidOperationException($"{card.Id} is not in its owner's deck.");
        }
    }
}
